/*
 * Sums signed kuruş balances of main accounts by code prefix into TL totals, then turns those
 * totals into liquidity, structure, profitability and activity ratios, followed by a block of raw
 * amounts. Compute builds one flat list whose order is the display order: a header row, then the
 * rows under that heading. Each ratio goes through Div or Pct, which yield null when the
 * denominator is zero. For a null value, Oran shows a dash and a fixed explanation instead of the
 * number.
 */
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// E-Defter Oranlarını Değerlendirme Kılavuzu'ndaki formüllere göre Bilanço/Gelir
/// Tablosu oranlarını hesaplar.
/// Tutarlar kuruş (int64); oranlar decimal — tam sayı bölme hatası oluşmaz.
/// </summary>
public static class RatioService
{
    /// <param name="balances">Ana hesap → (hesap adı, net bakiye kuruş)</param>
    public static List<RatioRow> Compute(Dictionary<string, (string Name, long Balance)> balances)
    {
        // Percentage thresholds for the leverage comment: up to 50 is low, above 50 up to 70 is
        // medium, above 70 is high.
        const int dusukBorcluluk = 50, ortaBorcluluk = 70;

        // Sums the balances of every main account whose code passes the filter and divides by 100
        // to turn kuruş into TL. Empty codes are skipped so filters that read c[0] cannot throw.
        // Example: balances 12550 and -2550 kuruş give 100.00.
        decimal L(Func<string, bool> match) =>
            balances.Where(b => b.Key.Length > 0 && match(b.Key)).Sum(b => b.Value.Balance) / 100m;

        var donenVarliklar = L(c => c[0] == '1');
        var duranVarliklar = L(c => c[0] == '2');
        var aktifToplam = donenVarliklar + duranVarliklar;
        var hazirdegerlerMenkul = L(c => c.StartsWith("10")) + L(c => c.StartsWith("11"));
        var stoklar = L(c => c.StartsWith("15"));
        // Liability and equity groups carry negative balances, so the sign is flipped: a 3-group
        // total of -500000 kuruş becomes kvyk 5000.
        var kvyk = -L(c => c[0] == '3'); // pasif bakiye → pozitife çevrilir
        var uvyk = -L(c => c[0] == '4');
        var yabanciKaynak = kvyk + uvyk;
        // Equity adds the negated 6 and 7 groups, so the period's result counts as equity even
        // before it is moved into group 5.
        var ozKaynaklar = -L(c => c[0] is '6' or '7') + -L(c => c[0] == '5');
        // Group 61 deductions offset group 60 gross sales inside the same sum, so negating the
        // total gives net sales.
        var netSatis = -L(c => c.StartsWith("60") || c.StartsWith("61"));
        // Adding group 62 (cost of sales) to the same sum leaves gross profit after negation.
        var brutKar = -L(c => c.StartsWith("60") || c.StartsWith("61") || c.StartsWith("62"));
        var netKar = -L(c => c[0] is '6' or '7');

        // Both helpers return null on a zero denominator rather than throwing. Div keeps 4
        // decimals; Pct scales to percent with 1 decimal. Example: Div(150, 100) = 1.5000 and
        // Pct(60, 200) = 30.0.
        decimal? Div(decimal pay, decimal payda) => payda == 0 ? null : Math.Round(pay / payda, 4);
        decimal? Pct(decimal pay, decimal payda) => payda == 0 ? null : Math.Round(pay / payda * 100, 1);

        var rows = new List<RatioRow>();
        Row("LİKİDİTE ORANLARI");
        {
            var v = Div(donenVarliklar, kvyk);
            Oran("Cari Oran", "Dönen Varlıklar / KVYK", v, false,
                $"{Durum(v, 2m, 1m)} (genel kabul: 2 ve üzeri)");
        }
        {
            var v = Div(donenVarliklar - stoklar, kvyk);
            Oran("Asit-Test (Likidite) Oranı", "(Dönen Varlıklar - Stoklar) / KVYK", v, false,
                $"{Durum(v, 1m, 0.7m)} (genel kabul: 1 ve üzeri)");
        }
        {
            var v = Div(hazirdegerlerMenkul, kvyk);
            Oran("Nakit Oranı", "(Hazır Değerler + Menkul Kıymetler) / KVYK", v, false,
                $"{Durum(v, 0.2m, 0.1m)} (genel kabul: 0,20 ve üzeri)");
        }
        Row("MALİ YAPI ORANLARI");
        {
            // A null value matches neither relational pattern and falls through to the
            // high-borrowing text, but Oran replaces the comment for null values anyway.
            var v = Pct(yabanciKaynak, aktifToplam);
            Oran("Finansal Kaldıraç", "Yabancı Kaynaklar / Aktif Toplamı", v, true,
                v is <= dusukBorcluluk ? "Düşük borçluluk" : v is <= ortaBorcluluk ? "Orta borçluluk" : "Yüksek borçluluk");
        }
        Oran("Özkaynak Oranı", "Özkaynaklar / Aktif Toplamı", Pct(ozKaynaklar, aktifToplam), true,
            "Özkaynakların varlıkları karşılama düzeyi");
        // The denominator is the whole passive side: total liabilities plus equity.
        Oran("KVYK / Toplam Kaynak", "KVYK / (Yabancı Kaynak + Özkaynak)", Pct(kvyk, yabanciKaynak + ozKaynaklar), true,
            "Kısa vadeli borç yoğunluğu");
        Row("KÂRLILIK ORANLARI");
        Oran("Brüt Kâr Marjı", "Brüt Satış Kârı / Net Satışlar", Pct(brutKar, netSatis), true,
            "Satışların maliyet sonrası kârlılığı");
        Oran("Net Kâr Marjı", "Dönem Net Kârı / Net Satışlar", Pct(netKar, netSatis), true,
            "Satışların nihai kârlılığı (6-7'li hesaplardan)");
        Oran("Özkaynak Kârlılığı (ROE)", "Dönem Net Kârı / Özkaynaklar", Pct(netKar, ozKaynaklar), true,
            "Ortakların yatırımının getirisi");
        Oran("Aktif Kârlılığı (ROA)", "Dönem Net Kârı / Aktif Toplamı", Pct(netKar, aktifToplam), true,
            "Varlıkların kâr üretme gücü");
        Row("FAALİYET ORANLARI");
        Oran("Aktif Devir Hızı", "Net Satışlar / Aktif Toplamı", Div(netSatis, aktifToplam), false,
            "Varlıkların satış üretme hızı");
        Oran("Stok / Dönen Varlık", "Stoklar / Dönen Varlıklar", Pct(stoklar, donenVarliklar), true,
            "Dönen varlıklar içinde stok payı");
        Row("TUTARLAR (TL)");
        Val("Dönen Varlıklar", donenVarliklar);
        Val("Duran Varlıklar", duranVarliklar);
        Val("Aktif Toplamı", aktifToplam);
        Val("Kısa Vadeli Yabancı Kaynaklar", kvyk);
        Val("Uzun Vadeli Yabancı Kaynaklar", uvyk);
        Val("Özkaynaklar (dönem kârı dahil)", ozKaynaklar);
        Val("Net Satışlar", netSatis);
        Val("Brüt Satış Kârı", brutKar);
        Val("Dönem Net Kârı / Zararı", netKar);
        return rows;

        // Null gives an empty status. Otherwise, at least iyi is sufficient, at least sinir is
        // borderline, and below that is weak. Example: a current ratio of 1.5 with limits 2 and 1
        // gives "Sınırda".
        static string Durum(decimal? v, decimal iyi, decimal sinir) =>
            v is null ? "" : v >= iyi ? "Yeterli" : v >= sinir ? "Sınırda" : "Zayıf";

        void Row(string name) => rows.Add(new RatioRow { Name = name, IsHeader = true });
        // Percent values print as "%" plus one decimal and plain ratios with two, both in the
        // current culture. A null value shows a dash.
        void Oran(string name, string formula, decimal? value, bool percent, string comment) => rows.Add(new RatioRow
        {
            Name = name, Formula = formula, Value = value,
            Display = value is null ? "—" : percent ? $"%{value:N1}" : $"{value:N2}",
            Comment = value is null ? "Payda sıfır olduğu için hesaplanamadı" : comment,
        });
        // Amount rows carry only Display text and leave Value unset, unlike ratio rows.
        void Val(string name, decimal value) => rows.Add(new RatioRow
        {
            Name = name, Display = $"{value:N2}", Comment = ""
        });
    }
}
