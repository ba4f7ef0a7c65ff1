/*
 * Switches the app between a dark and a light palette by replacing named brushes in the
 * application resources, and saves the choice. ApplySavedTheme reads the stored name at startup
 * and hands it to ApplyTheme, which writes it back in normalized form.
 */
using System.Windows;
using System.Windows.Media;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Koyu/açık tema anahtarı: DynamicResource ile kullanılan fırçaların
/// rengi tek noktadan değişir; seçim ayarlara kaydedilir.
/// </summary>
public static class ThemeService
{
    public static void ApplySavedTheme()
    {
        var theme = AppSettings.Load().Theme;
        ApplyTheme(string.IsNullOrWhiteSpace(theme) ? "Light" : theme);
    }

    public static void ApplyTheme(string theme)
    {
        // Any value other than "Dark", in any letter case, selects the light palette. "dark" is
        // saved as "Dark".
        var dark = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase);
        var app = Application.Current;
        // Without a running application, nothing is changed and nothing is saved.
        if (app?.Resources == null) return;

        if (dark)
        {
            Set("NavBackground", Color.FromRgb(18, 22, 28));
            Set("NavHover", Color.FromRgb(30, 41, 56));
            Set("NavSelected", Color.FromRgb(37, 99, 154));
            Set("NavText", Color.FromRgb(200, 210, 220));
            Set("AccentBrush", Color.FromRgb(59, 158, 224));

            Set("PageBackground", Color.FromRgb(26, 31, 38));
            Set("HeaderRowBrush", Color.FromRgb(36, 44, 56));
        }
        else
        {
            Set("NavBackground", Color.FromRgb(31, 42, 55));
            Set("NavHover", Color.FromRgb(44, 59, 78));
            Set("NavSelected", Color.FromRgb(59, 130, 196));
            Set("NavText", Color.FromRgb(215, 222, 231));
            Set("AccentBrush", Color.FromRgb(59, 130, 196));

            Set("PageBackground", Color.FromRgb(244, 246, 248));
            Set("HeaderRowBrush", Color.FromRgb(232, 238, 247));
        }

        // This save also runs on the startup path through ApplySavedTheme, so a blank stored theme
        // is written back as "Light".
        var s = AppSettings.Load();
        s.Theme = dark ? "Dark" : "Light";
        s.Save();
    }

    /// <summary>
    /// A new brush object is stored under the key, so only elements bound with DynamicResource pick
    /// up the change.
    /// </summary>
    private static void Set(string key, Color color) =>
        Application.Current.Resources[key] = new SolidColorBrush(color);
}
