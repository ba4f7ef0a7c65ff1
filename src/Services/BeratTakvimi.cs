using System.Globalization;
using System.IO;
using System.Text.Json;
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Resmi berat son günleri takvimi: ayar klasöründe berat-takvimi.json. GİB'den çekilen kayıtlar
/// buraya işlenir; dosya elle de düzenlenebilir ve çevrimdışı kullanılır.
/// </summary>
public static class BeratTakvimi
{
    public static string FilePath => Path.Combine(AppSettings.Folder, "berat-takvimi.json");

    /// <summary>Takvim kayıtları, son günlerine uzatmalar uygulanmış olarak; dosya yoksa boş liste.</summary>
    public static List<GibBeratKaydi> Load(IEnumerable<UzatmaKaydi> uzatmalar)
    {
        // A missing or unreadable file counts as an empty calendar, as the settings file does.
        var list = new List<GibBeratKaydi>();
        try
        {
            if (File.Exists(FilePath))
                list = JsonSerializer.Deserialize<List<GibBeratKaydi>>(File.ReadAllText(FilePath), DeadlineService.Json) ?? new();
        }
        catch (JsonException) { }
        foreach (var r in list)
        {
            // An unparseable deadline is left as it is; the callers then fall back to the computed one.
            if (DateTime.TryParse(r.Deadline, out var d))
                r.Deadline = DeadlineService.ApplyExtensions(d, uzatmalar, r.Month).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return list;
    }

    /// <summary>
    /// Gelen her kaydı aynı dönem, tercih ve mükellef sınıfındaki kaydın yerine koyar, dosyaya
    /// yazar ve birleşik listeyi verir.
    /// </summary>
    public static List<GibBeratKaydi> MergeGib(List<GibBeratKaydi> current, List<GibBeratKaydi> incoming)
    {
        var keys = incoming.Select(r => (r.Month, r.GeciciVergi, r.GelirVergisi)).ToHashSet();
        var merged = current.Where(r => !keys.Contains((r.Month, r.GeciciVergi, r.GelirVergisi)))
            .Concat(incoming)
            .OrderBy(r => r.Month, StringComparer.Ordinal).ThenBy(r => r.GeciciVergi).ThenBy(r => r.GelirVergisi)
            .ToList();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(merged, DeadlineService.Json));
        return merged;
    }
}
