/*
 * Exposes the application version and a command that turns an update check into a status text: a
 * progress message first, then the check's result, or the exception message if the check throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Hakkında: sürüm ve güncelleme denetimi.</summary>
public partial class AboutViewModel : ObservableObject
{
    [ObservableProperty] private string _status = "";

    public string Version => UpdateService.CurrentVersion;

    [RelayCommand]
    private async Task CheckUpdate()
    {
        Status = "Güncelleme denetleniyor…";
        try
        {
            Status = await UpdateService.CheckAsync();
        }
        catch (Exception ex)
        {
            Status = "Güncelleme denetlenemedi: " + ex.Message;
        }
    }
}
