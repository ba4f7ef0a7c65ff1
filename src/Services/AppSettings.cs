using System.IO;
using System.Text.Json;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Kullanıcı ayarları: uygulama verisi klasöründe EdefterGoruntuleyici/settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Ayar dosyasının klasörü; okunduğunda oluşturulur.</summary>
    public static string Folder
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EdefterGoruntuleyici");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Son açılan veritabanları, en yenisi başta.</summary>
    public List<string> RecentDatabases { get; set; } = new();
    public bool TelemetryEnabled { get; set; } = true;
    public string ClientId { get; set; } = "";
    public string Theme { get; set; } = "";

    /// <summary>GİB vergi takviminin adresi (berat son günleri).</summary>
    public string GibTakvimUrl { get; set; } = "https://www.gib.gov.tr/vergi-takvimi";

    public static AppSettings Load()
    {
        // A missing or unreadable file gives the defaults.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (JsonException) { }
        return new();
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    public void AddRecent(string path)
    {
        RecentDatabases.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentDatabases.Insert(0, path);
        Save();
    }

    public void RemoveRecent(string path)
    {
        RecentDatabases.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Save();
    }
}
