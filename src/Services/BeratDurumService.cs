using System.Globalization;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Defter Özeti'nin berat tablosu için geçerli son günler ve zamanında/geç değerlendirmesi; Berat
/// Kontrol ekranıyla aynı sonucu verir.
/// </summary>
public static class BeratDurumService
{
    /// <summary>Bir dönemin geçerli (takvimden ya da hesaplanmış + uzatılmış) son günü.</summary>
    public readonly record struct SonGun(DateTime Effective);

    /// <summary>Her YYYYAA dönemi için geçerli son gün; dönem biçimi tanınmayan aylar sonuçta yer almaz.</summary>
    public static Dictionary<string, SonGun> Hesapla(IEnumerable<string> months, bool gecici, bool kurumlar,
        List<UzatmaKaydi> uzatmalar)
    {
        var tercih = gecici ? BeratTercihi.GeciciVergi : BeratTercihi.Aylik;
        // The same choice as the Berat Kontrol page: this preference's and taxpayer class's calendar
        // entries, the latest deadline of a month winning.
        var resmi = BeratTakvimi.Load(uzatmalar)
            .Where(g => g.GeciciVergi == gecici && g.GelirVergisi == !kurumlar)
            .GroupBy(g => g.Month).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Deadline).First());

        var result = new Dictionary<string, SonGun>();
        foreach (var m in months.Distinct())
        {
            if (!DateTime.TryParseExact(m, "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) continue;
            // A calendar date that parses wins; otherwise the rule's date plus extensions.
            var effective = resmi.TryGetValue(m, out var g) && DateTime.TryParse(g.Deadline, out var d)
                ? d
                : DeadlineService.ApplyExtensions(DeadlineService.GetBaseDeadline(m, tercih, kurumlar), uzatmalar, m);
            result[m] = new SonGun(effective);
        }
        return result;
    }

    /// <summary>
    /// GİB onay zamanını son günle karşılaştırır: "ok" (Zamanında), "late" (GEÇ (N gün)) ya da
    /// zaman okunamazsa "missing".
    /// </summary>
    public static (string Text, string Kind) Degerlendir(string gibSigningTime, DateTime effective)
    {
        if (!DateTimeOffset.TryParse(gibSigningTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto))
            return ("İmza zamanı okunamadı", "missing");
        // Calendar dates in the timestamp's own offset are compared, as on the Berat Kontrol page.
        var gun = (dto.Date - effective.Date).Days;
        return gun <= 0 ? ("Zamanında", "ok") : ($"GEÇ ({gun} gün)", "late");
    }
}
