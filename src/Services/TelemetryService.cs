using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Kullanım İstatistiği (telemetri) — Ayarlar'dan kapatılabilir.
/// Uygulama her açılışında sunucuya şunlar gönderilir: rastgele kurulum kimliği
/// (ClientId), Windows bilgisayar adı, Windows kullanıcı adı, uygulama sürümü ve
/// Windows sürümü.
/// </summary>
public static class TelemetryService
{
    private const string Url = "https://www.vendor.example/edeftergoruntulemeguncelleme/kullanim-log.php";

    public static async Task SendStartupPingAsync()
    {
        try
        {
            // Settings are reloaded on every call, so a toggle made in Ayarlar takes effect at the
            // next startup ping.
            var settings = AppSettings.Load();
            if (!settings.TelemetryEnabled) return; // kullanıcı kapattıysa göndermiyoruz

            if (string.IsNullOrEmpty(settings.ClientId))
            {
                // Kurulum başına benzersiz, rastgele kimlik.
                settings.ClientId = Guid.NewGuid().ToString("N");
                // The new id is saved before sending, so the same id is reused even if the POST
                // fails.
                settings.Save();
            }

            var payload = JsonSerializer.Serialize(new
            {
                uid = settings.ClientId,
                pc = Environment.MachineName,
                user = Environment.UserName,
                app = UpdateService.CurrentVersion,
                os = Environment.OSVersion.VersionString
            });
            // The timeout bounds how long the background task can hang; a timeout throws and is
            // swallowed below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The response status is not checked; an HTTP error is neither retried nor reported.
            await http.PostAsync(Url, new StringContent(payload, Encoding.UTF8, "application/json"));
        }
        catch
        {
            // telemetri asla uygulamayı engellememeli — sessizce yut
        }
    }
}
