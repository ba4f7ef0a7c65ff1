/*
 * Import tests: each writes e-defter or berat files into a new folder, runs
 * ImportService.ImportPath on the folder or on a zip, and checks the returned counts and the rows
 * through Dapper. Open connects to the first database path the import reports. The skip test
 * replaces Progress with a synchronous reporter so that the log can be asserted right after the
 * import.
 */
using System.IO.Compression;
using Dapper;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.Tests;

public sealed class ImportTests
{
    /// <summary>
    /// A Progress with no handler, so reports go nowhere.
    /// </summary>
    private static readonly Progress<string> NoProgress = new();

    private static Microsoft.Data.Sqlite.SqliteConnection Open(ImportResult r) => Database.CreateConnection(r.DbPaths[0]);

    [Fact]
    public void FolderImport_WritesRowsInKurus_AndSecondRunSkipsEveryFile()
    {
        var dir = EdefterXml.NewFolder();
        var sub = Directory.CreateDirectory(Path.Combine(dir, "ocak")).FullName;
        // Written into a subfolder, so the file count of two shows that subfolders are read; the
        // text file next to the parts is neither imported nor counted as skipped.
        EdefterXml.WriteJournal(sub, "202401", 1,
            new Entry("1", "2024-01-02", "Döviz tahsilatı",
                new Line("102", "BANKALAR", "102.01-002", "Ziraat USD", 3250.5m, true, Doc: "DK-7", DocType: "other",
                    DocDate: "2024-01-02", Comment: "Şube", OrigAmount: 100m, Currency: "USD", Rate: "32.505"),
                new Line("120", "ALICILAR", "", "", 3250.5m, false)));
        EdefterXml.WriteJournal(dir, "202402", 1, EdefterXml.Simple("2", "2024-02-05", "Satış", "100", "600", 1000m));
        File.WriteAllText(Path.Combine(dir, "notlar.txt"), "ilgisiz");

        var r = new ImportService().ImportPath(dir, NoProgress);

        Assert.Equal((2, 0, 2, 4, 0), (r.FileCount, r.SkippedCount, r.EntryCount, r.LineCount, r.BeratCount));
        Assert.Equal([Database.GetDbPath(EdefterXml.Vkn, "2024")], r.DbPaths);
        using var con = Open(r);
        var company = con.QuerySingle<(string Vkn, string Title, string Address, string FiscalStart)>(
            "SELECT Vkn, Title, Address, FiscalStart FROM Company");
        Assert.Equal((EdefterXml.Vkn, "Örnek Ticaret A.Ş.", "Atatürk Cad. No 1 Ankara", "2024-01-01"), company);
        var file = con.QueryFirst<(string Month, string PartNo, long EntryCount, long TotalDebit, string Creator, string Hash)>(
            "SELECT Month, PartNo, EntryCount, TotalDebit, Creator, Hash FROM LedgerFile ORDER BY Month");
        // TotalDebit is stored in kuruş: 3250.5 TL becomes 325050, and the original 100 USD
        // likewise becomes 10000.
        Assert.Equal(("202401", "000001", 1L, 325050L, "Örnek Muhasebe"), (file.Month, file.PartNo, file.EntryCount, file.TotalDebit, file.Creator));
        Assert.Equal(64, file.Hash.Length);
        var line = con.QueryFirst<(string AccountKey, long Amount, long IsDebit, long? OriginalAmount, string OriginalCurrency, string ExchangeRate, string SearchText)>(
            "SELECT AccountKey, Amount, IsDebit, OriginalAmount, OriginalCurrency, ExchangeRate, SearchText FROM EntryLine WHERE MainAccountId = '102'");
        // The account key is the sub-account ID with its dot and dash removed, so 102.01-002
        // becomes 10201002.
        Assert.Equal(("10201002", 325050L, 1L, (long?)10000L, "USD", "32.505"),
            (line.AccountKey, line.Amount, line.IsDebit, line.OriginalAmount, line.OriginalCurrency, line.ExchangeRate));
        // Search text is upper-cased with Turkish letters folded, so "Döviz tahsilatı" is found as
        // "DOVIZ TAHSILATI".
        Assert.Contains("DOVIZ TAHSILATI", line.SearchText);
        Assert.Null(con.ExecuteScalar<long?>("SELECT OriginalAmount FROM EntryLine WHERE MainAccountId = '120'"));

        // Importing the same folder again skips both parts and leaves the entry count at 2, so
        // nothing is duplicated.
        var again = new ImportService().ImportPath(dir, NoProgress);
        Assert.Equal((0, 2), (again.FileCount, again.SkippedCount));
        Assert.Equal(2, Open(again).ExecuteScalar<long>("SELECT COUNT(*) FROM Entry"));
    }

    [Fact]
    public void ZipImport_ReadsTheJournalPartsInside()
    {
        var dir = EdefterXml.NewFolder();
        var part = EdefterXml.WriteJournal(dir, "202301", 1, EdefterXml.Simple("1", "2023-01-03", "Açılış", "100", "500", 50m));
        var zipPath = Path.Combine(EdefterXml.NewFolder(), "paket.zip");
        // The using block ends before the import so that the archive is finished and closed; the
        // part sits under a "defter" folder inside it.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(part, "defter/" + Path.GetFileName(part));

        var r = new ImportService().ImportPath(zipPath, NoProgress);

        Assert.Equal((1, 1, 2), (r.FileCount, r.EntryCount, r.LineCount));
        Assert.Equal(Database.GetDbPath(EdefterXml.Vkn, "2023"), r.DbPaths[0]);
    }

    [Fact]
    public void BeratImport_KeepsLatestSigningTimeAsGib_AndEarliestAsTaxpayer()
    {
        var dir = EdefterXml.NewFolder();
        // Month 202205, type K and part 000001 come from the file name. The body holds only a UUID
        // and two signing times, with the later one written first.
        File.WriteAllText(Path.Combine(dir, $"GIB-{EdefterXml.Vkn}-202205-KB-000001.xml"),
            """
            <berat xmlns:xades="http://uri.etsi.org/01903/v1.3.2#" xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25">
              <gl-cor:uniqueID>B-UUID-1</gl-cor:uniqueID>
              <xades:SigningTime>2022-08-20T10:00:00+03:00</xades:SigningTime>
              <xades:SigningTime>2022-08-01T09:00:00+03:00</xades:SigningTime>
            </berat>
            """);

        var r = new ImportService().ImportPath(dir, NoProgress);

        // A berat is counted as a berat and not as a ledger file.
        Assert.Equal((1, 0), (r.BeratCount, r.FileCount));
        var b = Open(r).QuerySingle<(string Month, string Type, string PartNo, string Uuid, string GibSigningTime, string MukellefSigningTime)>(
            "SELECT Month, Type, PartNo, Uuid, GibSigningTime, MukellefSigningTime FROM Berat");
        Assert.Equal(("202205", "K", "000001", "B-UUID-1", "2022-08-20T10:00:00+03:00", "2022-08-01T09:00:00+03:00"), b);
    }

    [Fact]
    public void SkipAndFailurePaths_AreLoggedCountedAndWriteNothing()
    {
        var dir = EdefterXml.NewFolder();
        // A kebir (K) part, a part that is not XML, and one valid journal part: only the last is
        // imported, and the first two are skipped.
        EdefterXml.WritePart(dir, "202101", 1, "K", EdefterXml.Simple("1", "2021-01-04", "Kebir", "100", "600", 10m));
        File.WriteAllText(Path.Combine(dir, $"{EdefterXml.Vkn}-202101-Y-000002.xml"), "<bozuk");
        EdefterXml.WriteJournal(dir, "202101", 3, EdefterXml.Simple("1", "2021-01-05", "Geçerli", "100", "600", 10m));
        var log = new List<string>();

        // Progress<T> posts reports through the captured synchronization context or the thread
        // pool, so the log could still be empty at the asserts; SyncProgress writes into it
        // straight away.
        var r = new ImportService().ImportPath(dir, new SyncProgress(log.Add));

        Assert.Equal((1, 2, 1), (r.FileCount, r.SkippedCount, r.EntryCount));
        // Three messages in all, among them the kebir skip and the unreadable file.
        Assert.Equal(3, log.Count);
        Assert.Contains(log, l => l.Contains("kebir"));
        Assert.Contains(log, l => l.Contains("okunamadı"));
        using var con = Open(r);
        // Only the valid part gets a LedgerFile row; the skipped files write nothing.
        Assert.Equal(1, con.ExecuteScalar<long>("SELECT COUNT(*) FROM LedgerFile"));
    }

    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
