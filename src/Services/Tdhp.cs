/*
 * Provides the central lookup for uniform chart-of-accounts group names, keyed by the first two
 * digits of a main account code. It also defines the balance-sheet sections by first digit.
 * GroupName maps any main account code to its group title, falling back to "Diğer" when the code
 * is too short or its prefix is not listed.
 */
namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Tekdüzen Hesap Planı grup adları (tek kopya).
/// </summary>
public static class Tdhp
{
    /// <summary>
    /// Keys are two-digit prefixes. Several prefixes, including all of the 60s, have no entry and
    /// resolve to "Diğer". The same title can sit under two keys (12 and 22 are both "Ticari
    /// Alacaklar"), so titles are not unique.
    /// </summary>
    public static readonly Dictionary<string, string> GroupNames = new()
    {
        ["10"] = "Hazır Değerler", ["11"] = "Menkul Kıymetler", ["12"] = "Ticari Alacaklar",
        ["13"] = "Diğer Alacaklar", ["15"] = "Stoklar", ["17"] = "Yıllara Yaygın İnşaat ve Onarım Maliyetleri",
        ["18"] = "Gelecek Aylara Ait Giderler ve Gelir Tahakkukları", ["19"] = "Diğer Dönen Varlıklar",
        ["22"] = "Ticari Alacaklar", ["23"] = "Diğer Alacaklar", ["24"] = "Mali Duran Varlıklar",
        ["25"] = "Maddi Duran Varlıklar", ["26"] = "Maddi Olmayan Duran Varlıklar",
        ["27"] = "Özel Tükenmeye Tabi Varlıklar", ["28"] = "Gelecek Yıllara Ait Giderler ve Gelir Tahakkukları",
        ["29"] = "Diğer Duran Varlıklar", ["30"] = "Mali Borçlar", ["32"] = "Ticari Borçlar",
        ["33"] = "Diğer Borçlar", ["34"] = "Alınan Avanslar", ["35"] = "Yıllara Yaygın İnşaat ve Onarım Hakedişleri",
        ["36"] = "Ödenecek Vergi ve Diğer Yükümlülükler", ["37"] = "Borç ve Gider Karşılıkları",
        ["38"] = "Gelecek Aylara Ait Gelirler ve Gider Tahakkukları", ["39"] = "Diğer Kısa Vadeli Yabancı Kaynaklar",
        ["40"] = "Mali Borçlar", ["42"] = "Ticari Borçlar", ["43"] = "Diğer Borçlar", ["44"] = "Alınan Avanslar",
        ["47"] = "Borç ve Gider Karşılıkları", ["48"] = "Gelecek Yıllara Ait Gelirler ve Gider Tahakkukları",
        ["49"] = "Diğer Uzun Vadeli Yabancı Kaynaklar", ["50"] = "Ödenmiş Sermaye", ["52"] = "Sermaye Yedekleri",
        ["54"] = "Kâr Yedekleri", ["57"] = "Geçmiş Yıllar Kârları", ["58"] = "Geçmiş Yıllar Zararları (-)",
        ["59"] = "Dönem Net Kârı (Zararı)", ["70"] = "Maliyet Muhasebesi Bağlantı Hesapları",
        ["71"] = "Direkt İlk Madde ve Malzeme Giderleri (7/A)", ["72"] = "Direkt İşçilik Giderleri (7/A)",
        ["73"] = "Genel Üretim Giderleri (7/A)", ["74"] = "Hizmet Üretim Maliyeti (7/A)",
        ["75"] = "Araştırma ve Geliştirme Giderleri (7/A)", ["76"] = "Pazarlama, Satış ve Dağıtım Giderleri (7/A)",
        ["77"] = "Genel Yönetim Giderleri (7/A)", ["78"] = "Finansman Giderleri (7/A)",
        ["79"] = "Gider Çeşitleri (7/B)"
    };

    /// <summary>Bilanço bölümleri. FirstDigitFrom/FirstDigitTo ana hesabın ilk
    /// hanesinin aralığıdır.</summary>
    public record Section(string Title, char FirstDigitFrom, char FirstDigitTo);

    /// <summary>
    /// The asset side covers first digits 1 and 2. Groups 6 and 7 appear in no section.
    /// </summary>
    public static readonly Section[] AktifSections =
    [
        new("I. DÖNEN VARLIKLAR", '1', '1'),
        new("II. DURAN VARLIKLAR", '2', '2')
    ];

    /// <summary>
    /// The liability and equity side covers first digits 3, 4 and 5, one digit per section.
    /// </summary>
    public static readonly Section[] PasifSections =
    [
        new("III. KISA VADELİ YABANCI KAYNAKLAR", '3', '3'),
        new("IV. UZUN VADELİ YABANCI KAYNAKLAR", '4', '4'),
        new("V. ÖZKAYNAKLAR", '5', '5')
    ];

    /// <summary>
    /// Only the first two characters are looked up, so "320" and "32" both give "Ticari Borçlar". A
    /// one-character code or an unlisted prefix gives "Diğer".
    /// </summary>
    public static string GroupName(string mainAccountId) =>
        mainAccountId.Length >= 2 && GroupNames.TryGetValue(mainAccountId[..2], out var name) ? name : "Diğer";
}
