/*
 * Checks a Velopack update feed and downloads a newer release when one exists, then asks whether
 * to restart into it now. AutoCheckAsync runs CheckAsync at startup and discards both its message
 * and any exception. CheckAsync can also be called directly and returns a status text for the
 * user.
 */
using System.Reflection;
using System.Windows;
using Velopack;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Velopack güncelleme kontrolü. Güncelleme paketleri sunucudaki
/// "edeftergoruntulemeguncelleme" klasöründedir.
/// </summary>
public static class UpdateService
{
    private const string UpdateUrl = "https://www.vendor.example/edeftergoruntulemeguncelleme";

    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

    /// <summary>Açılışta arka planda denetler; yeni sürüm varsa indirir.</summary>
    public static async Task AutoCheckAsync()
    {
        try
        {
            await CheckAsync();
        }
        catch
        {
            // açılış denetimi sessiz kalır
        }
    }

    /// <summary>
    /// Güncelleme denetler. Sonuç mesajı döndürür;
    /// indirilen güncelleme yeniden başlatıldıktan sonra kurulur.
    /// </summary>
    public static async Task<string> CheckAsync()
    {
        var mgr = new UpdateManager(UpdateUrl);
        // Runs not installed through Velopack stop here with an explanation instead of contacting
        // the feed.
        if (!mgr.IsInstalled)
            return "Uygulama Velopack kurulumuyla yüklenmediği için güncelleme denetimi yapılamadı (geliştirme ortamında normaldir).";

        var info = await mgr.CheckForUpdatesAsync();
        // A null result means the feed has nothing newer than the installed release.
        if (info == null)
            return $"Uygulama güncel (sürüm {CurrentVersion}).";

        // The package is downloaded before the prompt, so declining still leaves it ready for the
        // next launch.
        await mgr.DownloadUpdatesAsync(info);

        var yeni = info.TargetFullRelease.Version;
        var cevap = MessageBox.Show(
            $"Yeni sürüm indirildi: {yeni} (mevcut: {CurrentVersion})\n\n" +
            "Uygulama şimdi yeniden başlatılarak güncellensin mi?\n" +
            "(Hayır derseniz güncelleme bir sonraki açılışta uygulanır.)",
            "Güncelleme Hazır", MessageBoxButton.YesNo, MessageBoxImage.Information);

        // On Yes, Velopack applies the downloaded package and restarts the process.
        if (cevap == MessageBoxResult.Yes)
            mgr.ApplyUpdatesAndRestart(info);

        return $"Yeni sürüm {yeni} indirildi; bir sonraki açılışta uygulanacak.";
    }
}
