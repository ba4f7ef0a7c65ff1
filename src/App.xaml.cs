using System.Windows;
using EdefterGoruntuleyici.Services;
using EdefterGoruntuleyici.ViewModels;

namespace EdefterGoruntuleyici;

/// <summary>Uygulama: tema, kullanım istatistiği, ana pencere ve güncelleme denetimi.</summary>
public sealed partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeService.ApplySavedTheme();
        // Not awaited, but it runs synchronously up to its first await, so a new ClientId is saved
        // before MainViewModel loads the settings and does not overwrite it later.
        _ = TelemetryService.SendStartupPingAsync();

        MainWindow = new MainWindow { DataContext = new MainViewModel() };
        MainWindow.Show();

        _ = UpdateService.AutoCheckAsync();
    }
}
