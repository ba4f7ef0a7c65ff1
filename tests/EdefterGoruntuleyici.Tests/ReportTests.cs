/*
 * The shared years are built lazily: each is imported once, the first time a test asks for its
 * path, and later tests reuse that database. Tests that change closing flags or need planted
 * faults import one-off ledgers of their own instead. Each test calls the QueryService,
 * AuditService, RatioService, CompareService or DbCatalog method a page uses and checks the
 * figures against numbers worked out by hand from the entries.
 */
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.Tests;

/// <summary>
/// Each report page's call, made as its view model makes it on a database the import wrote. The fiscal years
/// 2011–2015 are used by no other test class, so every ledger here has a database of its own.
/// </summary>
public sealed class ReportTests
{
    /// <summary>
    /// The first three characters are the main account, and a longer code is also the sub-account
    /// ID, so "102.01" gives main 102 and sub 102.01; codes shorter than three characters throw.
    /// </summary>
    private static Line D(string code, decimal amount, string subName = "") =>
        new(code[..3], "Hesap " + code[..3], code.Length > 3 ? code : "", subName, amount, true);

    /// <summary>
    /// The same line built by D, turned into a credit through a record copy.
    /// </summary>
    private static Line C(string code, decimal amount, string subName = "") => D(code, amount, subName) with { Debit = false };

    private static Entry S(string no, string date, string comment, string debit, string credit, decimal amount) =>
        EdefterXml.Simple(no, date, comment, debit, credit, amount);

    /// <summary>Writes one journal part a month, imports the folder and returns its one database.</summary>
    private static string Import(params (string Month, Entry[] Entries)[] parts)
    {
        var dir = EdefterXml.NewFolder();
        foreach (var (month, entries) in parts) EdefterXml.WriteJournal(dir, month, 1, entries);
        // Assert.Single fails if the parts land in two databases, so every month passed in must
        // belong to one fiscal year.
        return Assert.Single(new ImportService().ImportPath(dir, new Progress<string>()).DbPaths);
    }

    /// <summary>As MainViewModel.OpenDatabase does.</summary>
    private static Database Open(string path)
    {
        var db = new Database();
        db.Open(path);
        return db;
    }

    private static QueryService Q(string path) => new(Open(path));

    /// <summary>
    /// A clean year: sales with VAT, a purchase, a USD receipt and payment, cost of sales, a 7-series expense,
    /// the VAT offset, the 690 transfer and a closing entry. Without the closing entry: aktif 42,100 = pasif
    /// 6,600 + equity 30,000 + profit 5,500.
    /// </summary>
    private static readonly Lazy<string> Y2015 = new(() => Import(
        ("201501", [
            new("1", "2015-01-02", "Açılış kaydı", D("100", 10000), D("102.01", 20000, "Ziraat TL"), C("500", 30000)),
            new("2", "2015-01-05", "Mal satışı",
                D("120.01", 11800, "Alıcı A") with { Doc = "F-1", DocType = "invoice", DocDate = "2015-01-05", Comment = "Satış faturası" },
                C("600", 10000), C("391.01", 1800, "Hesaplanan KDV %18")),
            new("3", "2015-01-06", "Mal alışı", D("153", 6000), D("191.01", 1080, "İndirilecek KDV %18"), C("320.01", 7080, "Satıcı B")),
            new("4", "2015-01-07", "Döviz tahsilatı",
                D("102.02", 3000, "Ziraat USD") with { OrigAmount = 1000m, Currency = "USD", Rate = "3" }, C("120.01", 3000, "Alıcı A"))]),
        ("201502", [
            S("5", "2015-02-02", "Satılan malın maliyeti", "621", "153", 4000),
            S("6", "2015-02-03", "Genel gider", "770", "100", 500),
            new("7", "2015-02-04", "Döviz ödeme",
                D("320.01", 1200, "Satıcı B"), C("102.02", 1200, "Ziraat USD") with { OrigAmount = 400m, Currency = "USD", Rate = "3" }),
            new("8", "2015-02-05", "KDV mahsubu", D("391.01", 1800, "Hesaplanan KDV %18"), C("191.01", 1080, "İndirilecek KDV %18"), C("360", 720))]),
        ("201512", [
            new("9", "2015-12-31", "Gelir tablosu hesaplarının yansıtılması", D("600", 10000), C("621", 4000), C("690", 6000)),
            S("10", "2015-12-31", "Kapanış kaydı", "500", "100", 9500)])));

    /// <summary>The year compared with 2015: no liabilities, sales 2,000, rent 500.</summary>
    private static readonly Lazy<string> Y2014 = new(() => Import(
        ("201401", [S("1", "2014-01-02", "Açılış kaydı", "100", "500", 5000)]),
        ("201403", [S("2", "2014-03-03", "Peşin satış", "100", "600", 2000), S("3", "2014-03-04", "Kira gideri", "632", "100", 500)])));

    [Fact]
    public void DefterOzeti_CountsTotalsRangesAndSoftware()
    {
        var o = Q(Y2015.Value).GetDefterOzeti();

        // Ten entries with 3+3+3+2, 2+2+2+3 and 3+2 lines make 25; the 78,880 total debit includes
        // the closing entry's 9,500.
        Assert.Equal(("Örnek Ticaret A.Ş.", 10, 25, 3), (o.Company?.Title, o.EntryCount, o.LineCount, o.FileCount));
        Assert.Equal((78880m, 78880m, 0m), (o.TotalDebit, o.TotalCredit, o.Balance));
        // Entry numbers are ranged as numbers: "10" is the last, not "9".
        Assert.Equal(("1", "10", "2015-01-02", "2015-12-31"), (o.FirstEntryNo, o.LastEntryNo, o.FirstDate, o.LastDate));
        Assert.Equal(["Test Defter 1.0"], o.SoftwareList);
        Assert.Equal(["Örnek Muhasebe"], o.CreatorList);
    }

    [Fact]
    public void Muavin_CarriesOpeningAndRunningBalances_InTlAndUsd_OntoTheSecondPage()
    {
        var q = Q(Y2015.Value);
        var from = new DateTime(2015, 1, 3);

        // Offsets 0 and 1 with a page size of one split the two rows, and the second page must
        // carry on from the first page's 23,000 instead of starting again from the opening
        // balance.
        var (page1, total) = q.GetMuavinPage("102", null, from, null, null, 0, 1);
        var (page2, _) = q.GetMuavinPage("102", null, from, null, null, 1, 1);

        // 20,000 from the opening entry before the start date, then +3,000 (USD 1,000) and −1,200 (USD 400).
        Assert.Equal(2, total);
        var a = Assert.Single(page1);
        // The row shows the sub-account 102.02, and the USD balance is 1,000 because the 20,000 TL
        // opening has no original amount.
        Assert.Equal<(string, string, decimal?, decimal, decimal?)>(("4", "102.02", 3000m, 23000m, 1000m),
            (a.EntryNumber, a.AccountCode, a.Debit, a.Balance, a.BalanceDoviz));
        var b = Assert.Single(page2);
        Assert.Equal<(string, decimal?, decimal, string, decimal?)>(("7", 1200m, 21800m, "USD", 600m),
            (b.EntryNumber, b.Credit, b.Balance, b.OriginalCurrency, b.BalanceDoviz));

        // From February the USD receipt is in the opening balance too.
        var c = Assert.Single(q.GetMuavinPage("102", null, new DateTime(2015, 2, 1), null).Rows);
        // Here the opening alone is 23,000 and USD 1,000, so the single row gives 23,000 − 1,200 =
        // 21,800 and 1,000 − 400 = 600.
        Assert.Equal<(string, decimal, decimal?)>(("7", 21800m, 600m), (c.EntryNumber, c.Balance, c.BalanceDoviz));
    }

    [Fact]
    public void HesapPlani_ListsMainAccountsWithTheirSubAccountsAndSums()
    {
        var tree = Q(Y2015.Value).GetAccountTree();

        // Thirteen main accounts in code order.
        Assert.Equal(["100", "102", "120", "153", "191", "320", "360", "391", "500", "600", "621", "690", "770"], tree.Select(n => n.Code));
        var bank = tree.Single(n => n.Code == "102");
        // Account 102 sums its sub-accounts: 20,000 + 3,000 debit and 1,200 credit.
        Assert.Equal((23000m, 1200m), (bank.Debit, bank.Credit));
        Assert.Equal([("102.01", "Ziraat TL", 20000m, 0m), ("102.02", "Ziraat USD", 3000m, 1200m)],
            bank.Children.Select(c => (c.Code, c.Name, c.Debit, c.Credit)));
        // The closing entry's 9,500 is left out.
        var cash = tree.Single(n => n.Code == "100");
        Assert.Equal((10000m, 500m, 0), (cash.Debit, cash.Credit, cash.Children.Count));
    }

    [Fact]
    public void Mizan_AtBothLevelsAndByMonth_CountsTheClosingEntryOnlyWhenAsked()
    {
        var q = Q(Y2015.Value);

        var main = q.GetMizan(false, null, null);
        // 69,380 is the 78,880 total debit less the closing entry's 9,500.
        Assert.Equal(13, main.Count);
        Assert.Equal((69380m, 69380m), (main.Sum(r => r.Debit), main.Sum(r => r.Credit)));
        var cash = main.Single(r => r.Code == "100");
        Assert.Equal((10000m, 500m, 9500m, 0m), (cash.Debit, cash.Credit, cash.DebitBalance, cash.CreditBalance));

        var closing = q.GetMizan(false, null, null, includeClosing: true);
        cash = closing.Single(r => r.Code == "100");
        var capital = closing.Single(r => r.Code == "500");
        // With the closing entry, cash is credited 500 + 9,500 = 10,000 and closes at zero, and
        // capital is left with 30,000 − 9,500 = 20,500 on the credit side.
        Assert.Equal((10000m, 0m), (cash.Credit, cash.DebitBalance));
        Assert.Equal((9500m, 30000m, 20500m), (capital.Debit, capital.Credit, capital.CreditBalance));

        var sub = q.GetMizan(true, null, null);
        // At sub level, an account with sub-accounts is listed by them and one without by its main
        // code, so 102 becomes 102.01 and 102.02.
        Assert.Equal(["100", "102.01", "102.02", "120.01", "153", "191.01", "320.01", "360", "391.01", "500", "600", "621", "690", "770"],
            sub.Select(r => r.Code));
        var usd = sub.Single(r => r.Code == "102.02");
        Assert.Equal(("Ziraat USD", 3000m, 1200m, 1800m), (usd.Name, usd.Debit, usd.Credit, usd.DebitBalance));

        var months = q.GetMizanByMonth(false, null, null);
        Assert.Equal(["2015-01", "2015-02", "2015-12"], months.Select(r => r.Month).Distinct());
        Assert.Equal(1200m, months.Single(r => r.Month == "2015-02" && r.Code == "102").Credit);
        // Cash's only December line is the closing entry, so without the flag December has no cash
        // row; passing true brings in its 9,500 credit.
        Assert.DoesNotContain(months, r => r.Month == "2015-12" && r.Code == "100");
        Assert.Equal(9500m, q.GetMizanByMonth(false, null, null, true).Single(r => r.Month == "2015-12" && r.Code == "100").Credit);
    }

    [Fact]
    public void Bilanco_Computes590FromThe6And7Accounts_AndAktifEqualsPasif()
    {
        var (rows, aktif, pasif) = Q(Y2015.Value).GetBilanco(null);

        // Aktif is 9,500 + 21,800 + 8,800 + 2,000 = 42,100, and pasif is 5,880 + 720 + 30,000 +
        // 5,500 = 42,100. Cash is 9,500, not 0, so the closing entry is left out, and 191 and 391
        // net to zero after the offset, so neither is listed.
        Assert.Equal((42100m, 42100m), (aktif, pasif));
        // 590 is 600's 10,000 less 621's 4,000 and 770's 500; the 6,000 in 690 is not added on
        // top.
        Assert.Equal(5500m, rows.Single(r => r.Code == "590").Amount);
        Assert.Equal([("100", 9500m), ("102", 21800m), ("120", 8800m), ("153", 2000m), ("320", 5880m), ("360", 720m), ("500", 30000m), ("590", 5500m)],
            rows.Where(r => r.Code.Length == 3).Select(r => (r.Code, r.Amount ?? 0)));
        Assert.Equal(35500m, rows.Single(r => r.Name == "V. ÖZKAYNAKLAR TOPLAMI").Amount);
        Assert.DoesNotContain(rows, r => r.Name.StartsWith("FARK"));
    }

    [Fact]
    public void GelirTablosu_CumulativeSubtotals_WithoutTheTransferEntry_AndThe7Block()
    {
        var q = Q(Y2015.Value);

        var rows = q.GetGelirTablosu(null, null);
        // Cost of sales shows as a negative amount, and 770 is not part of the statement by
        // default.
        Assert.Equal([("600", 10000m), ("621", -4000m)], rows.Where(r => r.Code != "").Select(r => (r.Code, r.Amount ?? 0)));
        Assert.Equal([("NET SATIŞLAR", 10000m), ("BRÜT SATIŞ KÂRI VEYA ZARARI", 6000m), ("FAALİYET KÂRI VEYA ZARARI", 6000m),
                      ("OLAĞAN KÂR VEYA ZARAR", 6000m), ("DÖNEM KÂRI VEYA ZARARI", 6000m), ("DÖNEM NET KÂRI VEYA ZARARI", 6000m)],
            rows.Where(r => r.IsTotal).Select(r => (r.Name, r.Amount ?? 0)));

        // With the transfer entry the 600 and 621 lines net to zero and only 690 is left.
        var withTransfer = q.GetGelirTablosu(null, null, excludeResultTransfers: false);
        Assert.Equal([("690", 6000m)], withTransfer.Where(r => r.Code != "").Select(r => (r.Code, r.Amount ?? 0)));
        Assert.Equal(0m, withTransfer.Single(r => r.Name == "NET SATIŞLAR").Amount);

        // includeSeven adds 770 as −500, and the last row gives 6,000 − 500 = 5,500.
        var seven = q.GetGelirTablosu(null, null, includeSeven: true);
        Assert.Equal(-500m, seven.Single(r => r.Code == "770").Amount);
        Assert.Equal(("DÖNEM SONUCU (6 VE 7'Lİ HESAPLAR BİRLİKTE)", 5500m), (seven[^1].Name, seven[^1].Amount ?? 0));
    }

    [Fact]
    public void Kdv_MonthlySummaryAndBreakdown()
    {
        var q = Q(Y2015.Value);

        // January: 1,080 deductible, 1,800 charged; February: the offset moves both out and 720 to 360.
        Assert.Equal([("2015-01", 1080m, 1800m, 720m, 0m), ("2015-02", -1080m, -1800m, -720m, 720m)],
            q.GetKdvAylikOzet(null, null).Select(r => (r.Month, r.Indirilecek, r.Hesaplanan, r.Fark, r.Odenecek)));

        // Only January is asked for, so the February offset is left out and 391.01 keeps its 1,800
        // credit balance.
        var row = Assert.Single(q.GetKdvKirilim("391", new DateTime(2015, 1, 1), new DateTime(2015, 1, 31)));
        Assert.Equal(("391.01", "Hesaplanan KDV %18", 0m, 1800m, 1800m), (row.Code, row.Name, row.Debit, row.Credit, row.CreditBalance));
    }

    [Fact]
    public void Fis_PageWithTotalCount_Lines_AndClosingFlagTakesTheEntryOutOfTheMizan()
    {
        // A 2012 ledger of its own, because the test sets a closing flag that would change the
        // figures of the shared years.
        var q = Q(Import(("201203", [
            S("1", "2012-03-01", "Peşin satış", "100", "600", 1000),
            new("2", "2012-03-02", "Döviz satış",
                D("120", 3000) with { Doc = "F-2", DocType = "invoice", DocDate = "2012-03-02", OrigAmount = 1000m, Currency = "USD", Rate = "3" },
                C("600", 3000)),
            S("3", "2012-03-05", "Tahsilat", "100", "120", 500)])));

        // Offset 1 with limit 1 returns only the second entry, while the total still counts all
        // three.
        var (rows, total) = q.GetEntriesPage(null, null, null, null, offset: 1, limit: 1);
        Assert.Equal(3, total);
        var e = Assert.Single(rows);
        Assert.Equal(("2", "Döviz satış", 2, 3000m, 3000m, false), (e.EntryNumber, e.Comment, e.LineCount, e.TotalDebit, e.TotalCredit, e.IsClosing));
        // A missing debit or credit reads as null, and missing document and currency fields read
        // as empty strings.
        Assert.Equal<IEnumerable<(string, decimal?, decimal?, string, string, decimal?, string)>>(
            [("120", 3000m, null, "invoice", "F-2", 1000m, "USD"), ("600", null, 3000m, "", "", null, "")],
            q.GetEntryLines(e.Id).Select(l => (l.AccountCode, l.Debit, l.Credit, l.DocumentType, l.DocumentNumber, l.OriginalAmount, l.OriginalCurrency)));

        // Marking entry 2 as closing takes its 3,000 out of the mizan, so 600's credit falls from
        // 4,000 to 1,000.
        q.SetEntryClosing(e.Id, true);
        Assert.True(q.GetEntry(e.Id)!.IsClosing);
        Assert.Equal(1000m, q.GetMizan(false, null, null).Single(r => r.Code == "600").Credit);
    }

    [Fact]
    public void KarsitInceleme_ListsTheAccountsEntriesWithTheirDocuments()
    {
        var rows = Q(Y2015.Value).GetKarsitInceleme("120", null, null, null);

        Assert.Equal<IEnumerable<(string, string, string, string, string, string, decimal?, decimal?)>>(
            [("2", "2015-01-05", "invoice", "F-1", "2015-01-05", "Satış faturası", 11800m, null),
             ("4", "2015-01-07", "", "", "", "", null, 3000m)],
            rows.Select(r => (r.YevmiyeNo, r.YevmiyeTarihi, r.BelgeTuru, r.BelgeNo, r.BelgeTarihi, r.Aciklama, r.Borc, r.Alacak)));
    }

    [Fact]
    public void Denetim_EachCheckFindsTheFaultMadeForIt_AndNoneInACleanLedger()
    {
        // Every sale carries the same invoice F-9, so entries 5 and 6 repeat one document.
        Entry Sale(string no, string date) => new(no, date, "Satış faturası",
            D("120", 118) with { Doc = "F-9", DocType = "invoice", DocDate = "2013-01-07" }, C("600", 100), C("391", 18));
        var path = Import(("201301", [
            S("1", "2013-01-02", "Açılış", "100", "500", 1000),
            S("2", "2013-01-03", "Gider", "770", "100", 1500),           // cash falls to −500
            S("3", "2013-01-04", "Tahsilat", "100", "600", 1000),
            Sale("5", "2013-01-07"),                                      // number 4 is missing
            Sale("6", "2013-01-08"),                                      // the same invoice again
            S("7", "2013-01-04", "Geç girilen fiş", "153", "320", 10),    // older than entry 6
            new("8", "2013-01-09", "Dengesiz fiş", D("153", 100), C("320", 90)),
            S("9", "2013-01-12", "Cumartesi fişi", "153", "320", 50),
            new("10", "2013-01-14", "Tarih farkı", D("153", 20) with { PostingDate = "2013-01-15" }, C("320", 20)),
            S("11", "2013-01-15", "Ortağa ödeme", "331", "100", 200)])); // 331 left with a debit balance

        var findings = new AuditService(Open(path)).RunAll();

        // One finding per check, in this order. The duplicate-document finding names no single
        // entry, and entry 9's date, 2013-01-12, is a Saturday.
        Assert.Equal([("Yevmiye sıra numarası", "5"), ("Kayıt kronolojik sırası", "7"), ("Borç-alacak dengesi", "8"), ("Ters bakiye", "331"),
                      ("Kasa negatif bakiye", "2"), ("Mükerrer belge", ""), ("Hafta sonu fişi", "9"), ("Tarih uyumsuzluğu", "10")],
            findings.Select(f => (f.Check, f.EntryNumber)));
        Assert.Equal("Atlanan yevmiye numarası: 4", findings[0].Description);
        Assert.Contains("(fişler: 5, 6)", findings[5].Description);
        // The clean shared year sets off none of the checks.
        Assert.Empty(new AuditService(Open(Y2015.Value)).RunAll());
    }

    [Fact]
    public void OranAnalizi_FromKebirBalancesWithoutTransfers_AndADashForAZeroDenominator()
    {
        // Traced: cari is 42,100 / 6,600 = 6.3788, asit-test is (42,100 − 2,000 stock) / 6,600 =
        // 6.0758, and nakit is (9,500 + 21,800) / 6,600 = 4.7424. ROE is 5,500 / 35,500 = 15.5 and
        // aktif devir is 10,000 / 42,100 = 0.2375. Rows with an empty formula are left out of the
        // comparison.
        var rows = RatioService.Compute(Q(Y2015.Value).GetKebirBalances(null, excludeResultTransfers: true));

        // Dönen 42,100, KVYK 6,600, özkaynak 35,500, net sales 10,000, gross profit 6,000, net profit 5,500.
        // Cari, asit-test, nakit; kaldıraç, özkaynak, KVYK payı; brüt, net, ROE, ROA; aktif devir, stok payı.
        Assert.Equal<IEnumerable<decimal?>>([6.3788m, 6.0758m, 4.7424m, 15.7m, 84.3m, 15.7m, 60.0m, 55.0m, 15.5m, 13.1m, 0.2375m, 4.8m],
            rows.Where(r => r.Formula != "").Select(r => r.Value));

        // 2014 has no short-term liabilities.
        var cari = RatioService.Compute(Q(Y2014.Value).GetKebirBalances(null, excludeResultTransfers: true)).Single(r => r.Name == "Cari Oran");
        // With no 3xx balance the denominator is zero, so the value is null and is shown as a dash
        // with its reason.
        Assert.Equal<(decimal?, string, string)>((null, "—", "Payda sıfır olduğu için hesaplanamadı"), (cari.Value, cari.Display, cari.Comment));
    }

    [Fact]
    public void Karsilastirma_MizanBilancoAndGelir_OfTwoImportedYears()
    {
        var db = Open(Y2015.Value);
        var q = new QueryService(db);
        var path2 = Y2014.Value;

        // 2015 is the first year and 2014 the second. Cash is 9,500 against 5,000 + 2,000 − 500 =
        // 6,500. An account present in only one year has null on the other side, and the
        // difference is still taken, so 632 gives −500. The total row has an empty code.
        var mizan = CompareService.CompareMizan(q.GetKebirBalances(), QueryService.GetKebirBalancesFrom(path2));
        Assert.Equal<IEnumerable<(string, decimal?, decimal?, decimal?)>>(
            [("100", 9500m, 6500m, 3000m), ("102", 21800m, null, 21800m), ("632", null, 500m, -500m), ("", 0m, 0m, 0m)],
            mizan.Where(r => r.Code is "100" or "102" or "632" || r.IsTotal).Select(r => (r.Code, r.Amount1, r.Amount2, r.Fark)));

        // 2014's 590 is 2,000 of sales less 500 of rent, which is 1,500.
        var bilanco = CompareService.CompareBilanco(q.GetKebirBalances(), QueryService.GetKebirBalancesFrom(path2));
        Assert.Equal<IEnumerable<(string, decimal?, decimal?)>>(
            [("AKTİF (VARLIKLAR) TOPLAMI", 42100m, 6500m), ("Dönem Net Kârı / Zararı (6-7'li hesaplardan)", 5500m, 1500m),
             ("PASİF (KAYNAKLAR) TOPLAMI", 42100m, 6500m)],
            bilanco.Where(r => r.Name.EndsWith("TOPLAMI") && r.Indent == 0 || r.Code == "590").Select(r => (r.Name, r.Amount1, r.Amount2)));

        // GetGelirNetsFrom reads a database by its path, so the open database's own path is passed
        // for 2015.
        var gelir = CompareService.CompareGelir(QueryService.GetGelirNetsFrom(db.Path!), QueryService.GetGelirNetsFrom(path2));
        Assert.Equal<IEnumerable<(string, decimal?, decimal?)>>(
            [("NET SATIŞLAR", 10000m, 2000m), ("BRÜT SATIŞ KÂRI VEYA ZARARI", 6000m, 2000m), ("FAALİYET KÂRI VEYA ZARARI", 6000m, 1500m),
             ("OLAĞAN KÂR VEYA ZARAR", 6000m, 1500m), ("DÖNEM KÂRI VEYA ZARARI", 6000m, 1500m), ("DÖNEM NET KÂRI VEYA ZARARI", 6000m, 1500m)],
            gelir.Where(r => r.IsTotal).Select(r => (r.Name, r.Amount1, r.Amount2)));
    }

    [Fact]
    public void DbCatalog_ListsTitleYearAndEntryCount_AndAnUnreadableFile()
    {
        var bad = Path.Combine(EdefterXml.NewFolder(), "x.db");
        File.WriteAllText(bad, "bu bir veritabanı değil, yalnızca metin; SQLite başlığı taşımıyor.");
        var (p2015, p2014) = (Y2015.Value, Y2014.Value);

        // Scan is given only the broken file, yet both imported years are expected in the list,
        // with 2015 ahead of 2014.
        var list = DbCatalog.Scan([bad]);

        var y2015 = list.FindIndex(f => f.Path == p2015);
        var y2014 = list.FindIndex(f => f.Path == p2014);
        Assert.True(y2015 >= 0 && y2015 < y2014, "newest year first");
        Assert.Equal((EdefterXml.Vkn, "Örnek Ticaret A.Ş.", "2015", 10L), (list[y2015].Vkn, list[y2015].Title, list[y2015].Year, list[y2015].EntryCount));
        Assert.Equal(("2014", 3L), (list[y2014].Year, list[y2014].EntryCount));
        // A file that cannot be read is still listed, with the title "(okunamadı)", and the scan
        // does not throw.
        Assert.Equal("(okunamadı)", list.Single(f => f.Path == bad).Title);
    }

    [Fact]
    public void Ayarlar_CountsAndClearsClosingFlags_SoTheEntryCountsAgain()
    {
        var q = Q(Import(("201112", [
            S("1", "2011-12-01", "Sermaye", "100", "500", 800),
            S("2", "2011-12-30", "KAPANIŞ KAYDI", "500", "100", 800)])));

        // The import flagged the "KAPANIŞ KAYDI" entry as closing, which shows in the count of one
        // and in cash getting no credit in the mizan.
        Assert.Equal(1, q.GetClosingCount());
        Assert.Equal(0m, q.GetMizan(false, null, null).Single(r => r.Code == "100").Credit);
        // ClearAllClosing returns how many flags it cleared, and afterwards the 800 credit counts
        // again.
        Assert.Equal(1, q.ClearAllClosing());
        Assert.Equal(0, q.GetClosingCount());
        Assert.Equal(800m, q.GetMizan(false, null, null).Single(r => r.Code == "100").Credit);
    }
}
