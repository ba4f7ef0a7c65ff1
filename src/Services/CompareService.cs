/*
 * Builds side-by-side comparisons of two accounting periods as lists of CompareRow, for the trial
 * balance, the balance sheet and the income statement. Inputs are amounts in kuruş (long) keyed by
 * account code, and each amount shown is divided by 100m to give TL. An account missing from one
 * period gets a null amount for that period and counts as zero in totals. The balance sheet runs
 * BuildSide twice, once per side, and injects the period result from HesaplaDonemNetKar into the
 * section whose FirstDigitFrom is '5'. The income statement carries one running total per period
 * across its groups.
 */
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.Services;

/// <summary>İki dönemin karşılaştırılması — TDHP yapısıyla (bilanço/gelir) veya ham toplamla (mizan).</summary>
public static class CompareService
{
    /// <summary>Mizan: iki dönemin net bakiyelerini aynı tabloda toplar; yalnız net bakiye sütunları gösterilir.
    /// Bakiyeler kuruş (long); satır değerleri TL (decimal) — 100'e bölünür.</summary>
    public static List<CompareRow> CompareMizan(
        Dictionary<string, (string Adi, long Bakiye)> bal1,
        Dictionary<string, (string Adi, long Bakiye)> bal2)
    {
        // The union gives a row to an account that exists in only one period, and the rows are
        // sorted by code.
        var kodlar = bal1.Keys.Union(bal2.Keys).OrderBy(c => c).ToList();
        var rows = new List<CompareRow>();
        foreach (var kod in kodlar)
        {
            bool v1 = bal1.TryGetValue(kod, out var a);
            bool v2 = bal2.TryGetValue(kod, out var b);
            // The name comes from the first period when the code exists there, otherwise from the
            // second.
            rows.Add(new CompareRow
            {
                Code = kod,
                Name = v1 ? a.Adi : b.Adi,
                Amount1 = v1 ? a.Bakiye / 100m : null,
                Amount2 = v2 ? b.Bakiye / 100m : null
            });
        }

        // The total adds every balance in each dictionary, zero balances included, so an empty
        // dictionary totals 0.
        rows.Add(new CompareRow
        {
            Name = "TOPLAM (net bakiye)",
            Amount1 = bal1.Sum(b => b.Value.Bakiye) / 100m, Amount2 = bal2.Sum(b => b.Value.Bakiye) / 100m,
            IsTotal = true
        });
        return rows;
    }
    /// <summary>Bilanço: TDHP bölümleri kullanılır, hesaplar iki haneli alt gruplar altında gösterilir.
    /// 590 (dönem net kârı) 6–7'li hesaplardan hesaplanır, ayrı bir satır olarak eklenir.</summary>
    public static List<CompareRow> CompareBilanco(
        Dictionary<string, (string Adi, long Bakiye)> bal1,
        Dictionary<string, (string Adi, long Bakiye)> bal2)
    {
        var rows = new List<CompareRow>();
        // The aktif side gets zero result amounts, so only the pasif side can add the computed 590
        // row.
        var (a1, a2) = BuildSide(rows, bal1, bal2, Tdhp.AktifSections, isAktif: true, plKurus1: 0, plKurus2: 0);
        rows.Add(new CompareRow { Name = "AKTİF (VARLIKLAR) TOPLAMI", Amount1 = a1, Amount2 = a2, IsTotal = true });
        rows.Add(new CompareRow { Name = "" });

        long pl1 = HesaplaDonemNetKar(bal1);
        long pl2 = HesaplaDonemNetKar(bal2);
        var (p1, p2) = BuildSide(rows, bal1, bal2, Tdhp.PasifSections, isAktif: false, plKurus1: pl1, plKurus2: pl2);
        rows.Add(new CompareRow { Name = "PASİF (KAYNAKLAR) TOPLAMI", Amount1 = p1, Amount2 = p2, IsTotal = true });
        return rows;
    }

    /// <summary>
    /// Appends section headers, two-digit subgroup headers, account rows and section totals to the
    /// shared list, and returns the sum of the section totals in TL. Pasif balances are negated, so
    /// a Bakiye of -500000 kuruş shows as 5000 TL.
    /// </summary>
    private static (decimal S1, decimal S2) BuildSide(
        List<CompareRow> rows,
        Dictionary<string, (string Adi, long Bakiye)> bal1,
        Dictionary<string, (string Adi, long Bakiye)> bal2,
        Tdhp.Section[] sections, bool isAktif,
        long plKurus1, long plKurus2)
    {
        decimal s1 = 0, s2 = 0;
        foreach (var sec in sections)
        {
            // A code belongs to a section when its first character falls between FirstDigitFrom
            // and FirstDigitTo, comparing chars.
            var kodlar = bal1.Keys.Union(bal2.Keys)
                .Where(c => c.Length > 0 && c[0] >= sec.FirstDigitFrom && c[0] <= sec.FirstDigitTo)
                .OrderBy(c => c).ToList();
            bool addNet = sec.FirstDigitFrom == '5';  // Öz Kaynaklar 590 satırı
            // A section is skipped only when it has no codes and, for the equity section, both
            // result amounts are zero. A section whose codes all have zero balances still gets a
            // header and a zero total.
            if (kodlar.Count == 0 && !(addNet && (plKurus1 != 0 || plKurus2 != 0))) continue;

            rows.Add(new CompareRow { Name = sec.Title, IsHeader = true });
            decimal g1 = 0, g2 = 0;
            string? alt = null;
            foreach (var kod in kodlar)
            {
                bool v1 = bal1.TryGetValue(kod, out var a);
                bool v2 = bal2.TryGetValue(kod, out var b);
                decimal? x1 = v1 ? (isAktif ? a.Bakiye : -a.Bakiye) / 100m : null;
                decimal? x2 = v2 ? (isAktif ? b.Bakiye : -b.Bakiye) / 100m : null;
                // Zero and missing balances are treated alike, so the row is left out only when
                // both periods are empty.
                if ((x1 ?? 0) == 0 && (x2 ?? 0) == 0) continue;
                // Tabloda boş hesaplar görünmesin; iki haneli alt grup değişince başlık eklenir
                string altKod = kod.Length >= 2 ? kod[..2] : kod;
                if (altKod != alt)
                {
                    alt = altKod;
                    rows.Add(new CompareRow { Code = altKod, Name = Tdhp.GroupName(kod), IsHeader = true, Indent = 1 });
                }
                rows.Add(new CompareRow
                {
                    Code = kod, Name = v1 ? a.Adi : bal2[kod].Adi,
                    Amount1 = x1, Amount2 = x2, Indent = 2
                });
                g1 += x1 ?? 0; g2 += x2 ?? 0;
            }
            if (addNet && (plKurus1 != 0 || plKurus2 != 0))
            {
                // The result has already been sign-flipped in HesaplaDonemNetKar, so it is added
                // as is, after the section's accounts.
                rows.Add(new CompareRow { Code = "590", Name = "Dönem Net Kârı / Zararı (6-7'li hesaplardan)",
                    Amount1 = plKurus1 / 100m, Amount2 = plKurus2 / 100m, Indent = 2 });
                g1 += plKurus1 / 100m; g2 += plKurus2 / 100m;
            }
            rows.Add(new CompareRow { Name = sec.Title + " TOPLAMI", Amount1 = g1, Amount2 = g2, IsTotal = true, Indent = 1 });
            s1 += g1; s2 += g2;
        }
        return (s1, s2);
    }

    /// <summary>Gelir tablosu tek tabloda iki dönemi yan yana gösterir. Geleneksel grup başlıkları/toplamları
    /// (NET SATIŞLAR ara toplamı, BRÜT SATIŞ KÂRI, FAALİYET KÂRI…) devam toplam olarak izlenir;
    /// hesap satırları 60–69 önekine göre gruplanır.</summary>
    public static List<CompareRow> CompareGelir(
        List<(string Kod, string Adi, long Net)> nets1, List<(string Kod, string Adi, long Net)> nets2)
    {
        // ToDictionary throws ArgumentException if a Kod appears twice in a list.
        var d1 = nets1.ToDictionary(n => n.Kod, n => (n.Adi, n.Net));
        var d2 = nets2.ToDictionary(n => n.Kod, n => (n.Adi, n.Net));
        var rows = new List<CompareRow>();
        // run1 and run2 are never reset, so each subtotal is cumulative over all groups so far,
        // and the order of the Group calls matters. For example, 600 at 1000 TL and 610 at -50 TL
        // give NET SATIŞLAR of 950.
        decimal run1 = 0, run2 = 0;

        void Group(string title, string prefix, string? subtotalTitle = null)
        {
            // A code is kept when it has the prefix and a nonzero Net in at least one period.
            var kodlar = d1.Keys.Union(d2.Keys).Where(c => c.StartsWith(prefix))
                .Where(c => (d1.TryGetValue(c, out var a) && a.Net != 0) || (d2.TryGetValue(c, out var b) && b.Net != 0))
                .OrderBy(c => c).ToList();
            if (kodlar.Count > 0)
            {
                rows.Add(new CompareRow { Name = title, IsHeader = true });
                foreach (var kod in kodlar)
                {
                    decimal? x = d1.TryGetValue(kod, out var a) ? a.Net / 100m : null;
                    decimal? y = d2.TryGetValue(kod, out var b) ? b.Net / 100m : null;
                    rows.Add(new CompareRow { Code = kod, Name = d1.TryGetValue(kod, out var av) ? av.Adi : d2[kod].Adi, Amount1 = x, Amount2 = y, Indent = 1 });
                    run1 += x ?? 0; run2 += y ?? 0;
                }
            }
            // The subtotal row is added even when the group listed no accounts; it then repeats
            // the current running total.
            if (subtotalTitle != null)
                rows.Add(new CompareRow { Name = subtotalTitle, Amount1 = run1, Amount2 = run2, IsTotal = true });
        }

        // The "(-)" in titles is only a label, since every Net is added with its stored sign.
        Group("A. BRÜT SATIŞLAR", "60");
        Group("B. SATIŞ İNDİRİMLERİ (-)", "61", "NET SATIŞLAR");
        Group("C. SATIŞLARIN MALİYETİ (-)", "62", "BRÜT SATIŞ KÂRI VEYA ZARARI");
        Group("D. FAALİYET GİDERLERİ (-)", "63", "FAALİYET KÂRI VEYA ZARARI");
        Group("E. DİĞER FAALİYETLERDEN OLAĞAN GELİR VE KÂRLAR", "64");
        Group("F. DİĞER FAALİYETLERDEN OLAĞAN GİDER VE ZARARLAR (-)", "65");
        Group("G. FİNANSMAN GİDERLERİ (-)", "66", "OLAĞAN KÂR VEYA ZARAR");
        Group("H. OLAĞANDIŞI GELİR VE KÂRLAR", "67");
        Group("I. OLAĞANDIŞI GİDER VE ZARARLAR (-)", "68", "DÖNEM KÂRI VEYA ZARARI");
        Group("J. DÖNEM KÂRI VERGİ VE DİĞER YASAL YÜKÜMLÜLÜK KARŞILIKLARI (-)", "69", "DÖNEM NET KÂRI VEYA ZARARI");
        return rows;
    }

    /// <summary>590 (Dönem Net Kârı/Zararı), bakiye mantığıyla: −(Σ 7'li bakiye) − Σ 6'lı bakiye.</summary>
    internal static long HesaplaDonemNetKar(Dictionary<string, (string Adi, long Bakiye)> b)
        => b.Where(x => x.Key.StartsWith('6') || x.Key.StartsWith('7')).Sum(x => -x.Value.Bakiye);
}
