/*
 * Mirrors the theme and telemetry settings from the shared _main.Settings and saves each change at
 * once. It also lets the user clear every closing flag in the database after confirming. A
 * _loading guard keeps Refresh from triggering those saves while it copies stored values in.
 * ClosingCount decides whether the clear command can run.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Ayarlar: tema, kullanım istatistiği ve kapanış fişi işaretleri.</summary>
public partial class SettingsViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;
    /// <summary>
    /// True only while Refresh copies stored values in, so the change handlers skip saving and
    /// applying the theme.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _isDark;
    [ObservableProperty] private bool _telemetryEnabled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearClosingCommand))]
    private int _closingCount;

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // Runs under the guard, so building the view model never saves settings or reapplies the
        // theme.
        Refresh();
    }

    /// <summary>Reads the values from main.Settings without applying or saving them again.</summary>
    public void Refresh()
    {
        _loading = true;
        try
        {
            IsDark = string.Equals(_main.Settings.Theme, "Dark", StringComparison.OrdinalIgnoreCase);
            TelemetryEnabled = _main.Settings.TelemetryEnabled;
        }
        finally
        {
            _loading = false;
        }
        // Kept outside the guard because no saving handler is attached; with no open database the
        // count is 0, which disables the clear command.
        ClosingCount = _main.Db.IsOpen ? _main.Query.GetClosingCount() : 0;
    }

    partial void OnIsDarkChanged(bool value)
    {
        if (_loading) return;
        var theme = value ? "Dark" : "Light";
        // ThemeService saves the theme through its own AppSettings instance; the shared instance
        // gets the same value so a later save of it does not restore the old theme.
        _main.Settings.Theme = theme;
        _main.Settings.Save();
        ThemeService.ApplyTheme(theme);
    }

    partial void OnTelemetryEnabledChanged(bool value)
    {
        if (_loading) return;
        _main.Settings.TelemetryEnabled = value;
        _main.Settings.Save();
    }

    private bool CanClearClosing() => ClosingCount > 0;

    [RelayCommand(CanExecute = nameof(CanClearClosing))]
    private void ClearClosing()
    {
        if (!_main.Db.IsOpen) return;
        // Anything other than an explicit Yes cancels, and No is the default result.
        if (MessageBox.Show(
                $"Kapanış olarak işaretli {ClosingCount:N0} fişin işareti kaldırılacak. Devam edilsin mi?",
                "Kapanış Fişleri", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            // The clear and the recount both run inside the try, so a failure in either one shows
            // a message box instead of propagating; the count is read back rather than assumed to
            // be zero.
            var cleared = _main.Query.ClearAllClosing();
            ClosingCount = _main.Query.GetClosingCount();
            MessageBox.Show($"{cleared:N0} fişin kapanış işareti kaldırıldı.", "Kapanış Fişleri",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kapanış işaretleri kaldırılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
