using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace EdefterGoruntuleyici.Services;

/// <summary>Bir içe aktarma çalışmasının sayıları ve yazılan veritabanları.</summary>
public sealed class ImportResult
{
    /// <summary>İçe aktarılan yevmiye parçası sayısı.</summary>
    public int FileCount { get; set; }
    public int SkippedCount { get; set; }
    public int EntryCount { get; set; }
    public int LineCount { get; set; }
    public int BeratCount { get; set; }

    /// <summary>Yazılan veritabanları, en yeni yıl başta.</summary>
    public List<string> DbPaths { get; set; } = new();
}

/// <summary>
/// GİB adlı e-defter dosyalarını (yevmiye parçaları ve beratlar) klasörden veya ZIP paketinden
/// mükellef-yıl veritabanlarına aktarır.
/// </summary>
public sealed partial class ImportService
{
    // VKN-YYYYMM-Y-NNNNNN.xml (yevmiye) and VKN-YYYYMM-K-NNNNNN.xml (kebir)
    [GeneratedRegex(@"^(\d+)-(\d{6})-([YK])-(\d+)\.xml$", RegexOptions.IgnoreCase)]
    private static partial Regex LedgerName();

    // GIB-VKN-YYYYMM-YB-NNNNNN.xml and -KB- berat receipts
    [GeneratedRegex(@"^GIB-(\d+)-(\d{6})-([YK])B-(\d+)\.xml$", RegexOptions.IgnoreCase)]
    private static partial Regex BeratName();

    /// <summary>Bir klasörü (alt klasörleriyle; .xml ve .zip dosyaları) ya da tek bir .zip dosyasını aktarır.</summary>
    public ImportResult ImportPath(string path, IProgress<string> progress)
    {
        var result = new ImportResult();
        var dbYears = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var files = File.Exists(path)
            ? new[] { path }
            : Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        foreach (var file in files)
        {
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(file);
                foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.Name, StringComparer.Ordinal))
                    ImportFile(entry.Name, () =>
                    {
                        using var s = entry.Open();
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }, result, dbYears, progress);
            }
            else if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                ImportFile(Path.GetFileName(file), () => File.ReadAllBytes(file), result, dbYears, progress);
        }
        result.DbPaths = dbYears.OrderByDescending(d => d.Value, StringComparer.Ordinal).Select(d => d.Key).ToList();
        return result;
    }

    private static void ImportFile(string name, Func<byte[]> read, ImportResult result,
        Dictionary<string, string> dbYears, IProgress<string> progress)
    {
        var ledger = LedgerName().Match(name);
        var berat = BeratName().Match(name);
        // Files without a GİB name are left alone and not counted.
        if (!ledger.Success && !berat.Success) return;
        var m = ledger.Success ? ledger : berat;
        if (ledger.Success && m.Groups[3].Value.Equals("K", StringComparison.OrdinalIgnoreCase))
        {
            // A ledger (kebir) part repeats the journal's lines.
            result.SkippedCount++;
            progress.Report($"{name}: kebir dosyası atlandı (satırlar yevmiyede).");
            return;
        }

        string vkn = m.Groups[1].Value, month = m.Groups[2].Value,
            type = m.Groups[3].Value.ToUpperInvariant(), partNo = m.Groups[4].Value;
        try
        {
            var bytes = read();
            var doc = XDocument.Load(new MemoryStream(bytes));
            var fiscalStart = First(doc.Root!, "fiscalYearStart");
            var year = fiscalStart.Length >= 4 ? fiscalStart[..4] : month[..4];
            var dbPath = Database.GetDbPath(vkn, year);

            using var con = Database.CreateConnection(dbPath);
            Database.EnsureSchema(con);
            dbYears[dbPath] = year;
            if (con.ExecuteScalar<long>(
                    "SELECT (SELECT COUNT(*) FROM LedgerFile WHERE FileName = @name) + (SELECT COUNT(*) FROM Berat WHERE FileName = @name)",
                    new { name }) > 0)
            {
                result.SkippedCount++;
                progress.Report($"{name}: daha önce aktarılmış, atlandı.");
                return;
            }

            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // One transaction a file: a failure anywhere writes nothing of it.
            using var tx = con.BeginTransaction();
            WriteCompany(con, tx, doc.Root!);
            if (ledger.Success)
            {
                var (entries, lines) = WriteJournal(con, tx, doc.Root!, name, month, partNo, hash, now);
                tx.Commit();
                result.FileCount++;
                result.EntryCount += entries;
                result.LineCount += lines;
                progress.Report($"{name}: {entries} fiş, {lines} satır aktarıldı.");
            }
            else
            {
                // The GİB signature is the latest; the taxpayer's is the earliest when both are there.
                var times = doc.Descendants().Where(e => e.Name.LocalName == "SigningTime").Select(e => e.Value.Trim())
                    .OrderBy(t => DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTimeOffset.MinValue)
                    .ToList();
                con.Execute(
                    """
                    INSERT INTO Berat (FileName, Month, Type, PartNo, GibSigningTime, Uuid, MukellefSigningTime, Hash, ImportedAt)
                    VALUES (@name, @month, @type, @partNo, @gib, @uuid, @mukellef, @hash, @now)
                    """,
                    new
                    {
                        name, month, type, partNo, hash, now,
                        gib = times.LastOrDefault() ?? "",
                        uuid = First(doc.Root!, "uniqueID"),
                        mukellef = times.Count >= 2 ? times[0] : ""
                    }, tx);
                tx.Commit();
                result.BeratCount++;
                progress.Report($"{name}: GİB beratı aktarıldı.");
            }
        }
        catch (Exception ex)
        {
            result.SkippedCount++;
            progress.Report($"{name}: okunamadı, atlandı — {ex.Message}");
        }
    }

    private static void WriteCompany(SqliteConnection con, SqliteTransaction tx, XElement root)
    {
        var vkn = First(root, "organizationIdentifier");
        // The Company row is written once, from the first file that names the taxpayer.
        if (vkn.Length == 0 || con.ExecuteScalar<long>("SELECT COUNT(*) FROM Company", transaction: tx) > 0) return;
        var address = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "organizationAddress");
        con.Execute(
            "INSERT INTO Company (Vkn, Title, Address, FiscalStart, FiscalEnd) VALUES (@vkn, @title, @address, @start, @end)",
            new
            {
                vkn,
                title = First(root, "organizationDescription"),
                address = address is null ? "" : string.Join(" ", address.Elements().Select(e => e.Value.Trim()).Where(v => v.Length > 0)),
                start = First(root, "fiscalYearStart"),
                end = First(root, "fiscalYearEnd")
            }, tx);
    }

    private static (int Entries, int Lines) WriteJournal(SqliteConnection con, SqliteTransaction tx, XElement root,
        string name, string month, string partNo, string hash, string now)
    {
        var fileId = con.ExecuteScalar<long>(
            """
            INSERT INTO LedgerFile (FileName, Month, PartNo, Hash, EntryCount, TotalDebit, TotalCredit, ImportedAt,
                                    Creator, SourceApplication, UniqueId, PeriodStart, PeriodEnd)
            VALUES (@name, @month, @partNo, @hash, 0, 0, 0, @now, @creator, @app, @uid, @ps, @pe);
            SELECT last_insert_rowid();
            """,
            new
            {
                name, month, partNo, hash, now,
                creator = First(root, "creator"), app = First(root, "sourceApplication"), uid = First(root, "uniqueID"),
                ps = First(root, "periodCoveredStart"), pe = First(root, "periodCoveredEnd")
            }, tx);

        int entries = 0, lineCount = 0;
        long fileDebit = 0, fileCredit = 0;
        foreach (var header in root.Descendants().Where(e => e.Name.LocalName == "entryHeader"))
        {
            var number = Child(header, "entryNumberCounter") is { Length: > 0 } c ? c : Child(header, "entryNumber");
            var date = Child(header, "enteredDate");
            var comment = Child(header, "entryComment");
            var lines = header.Elements().Where(e => e.Name.LocalName == "entryDetail").Select((d, i) =>
            {
                var account = d.Elements().FirstOrDefault(e => e.Name.LocalName == "account");
                var sub = account?.Elements().FirstOrDefault(e => e.Name.LocalName == "accountSub");
                var dc = Child(d, "debitCreditCode");
                var origAmount = Child(d, "amountOriginalAmount");
                var line = new LineRow
                {
                    LineNumber = int.TryParse(Child(d, "lineNumberCounter") is { Length: > 0 } n ? n : Child(d, "lineNumber"), out var ln) ? ln : i + 1,
                    MainAccountId = account is null ? "" : Child(account, "accountMainID"),
                    MainAccountName = account is null ? "" : Child(account, "accountMainDescription"),
                    SubAccountId = sub is null ? "" : Child(sub, "accountSubID"),
                    SubAccountName = sub is null ? "" : Child(sub, "accountSubDescription"),
                    Amount = Kurus(Child(d, "amount")),
                    IsDebit = dc.Equals("D", StringComparison.OrdinalIgnoreCase) || dc.Equals("debit", StringComparison.OrdinalIgnoreCase),
                    PostingDate = Child(d, "postingDate") is { Length: > 0 } pd ? pd : date,
                    DocumentType = Child(d, "documentType"),
                    DocumentTypeDesc = Child(d, "documentTypeDescription"),
                    DocumentNumber = Child(d, "documentNumber"),
                    DocumentRef = Child(d, "documentReference"),
                    DocumentDate = Child(d, "documentDate"),
                    PaymentMethod = Child(d, "paymentMethod"),
                    Comment = Child(d, "detailComment"),
                    OriginalAmount = origAmount.Length > 0 ? Kurus(origAmount) : null,
                    OriginalCurrency = Child(d, "amountOriginalCurrency"),
                    ExchangeRate = Child(d, "amountOriginalExchangeRate")
                };
                line.AccountKey = TextUtil.AccountKey(line.SubAccountId.Length > 0 ? line.SubAccountId : line.MainAccountId);
                line.SearchText = TextUtil.Fold(string.Join(" ", number, line.MainAccountId, line.MainAccountName,
                    line.SubAccountId, line.SubAccountName, comment, line.Comment, line.DocumentNumber, line.DocumentRef));
                return line;
            }).ToList();

            long debit = lines.Where(l => l.IsDebit).Sum(l => l.Amount), credit = lines.Where(l => !l.IsDebit).Sum(l => l.Amount);
            var entryId = con.ExecuteScalar<long>(
                """
                INSERT INTO Entry (FileId, Month, EntryNumber, EntryDate, EnteredBy, Comment, TotalDebit, TotalCredit, SearchText, IsClosing)
                VALUES (@fileId, @month, @number, @date, @by, @comment, @debit, @credit, @search, @closing);
                SELECT last_insert_rowid();
                """,
                new
                {
                    fileId, month, number, date, by = Child(header, "enteredBy"), comment, debit, credit,
                    search = TextUtil.Fold(number + " " + comment), closing = Database.IsClosingComment(comment)
                }, tx);
            foreach (var l in lines) l.EntryId = entryId;
            con.Execute(
                """
                INSERT INTO EntryLine (EntryId, LineNumber, MainAccountId, MainAccountName, SubAccountId, SubAccountName, AccountKey,
                    Amount, IsDebit, PostingDate, DocumentRef, DocumentType, DocumentTypeDesc, DocumentNumber, DocumentDate,
                    PaymentMethod, Comment, SearchText, OriginalAmount, OriginalCurrency, ExchangeRate)
                VALUES (@EntryId, @LineNumber, @MainAccountId, @MainAccountName, @SubAccountId, @SubAccountName, @AccountKey,
                    @Amount, @IsDebit, @PostingDate, @DocumentRef, @DocumentType, @DocumentTypeDesc, @DocumentNumber, @DocumentDate,
                    @PaymentMethod, @Comment, @SearchText, @OriginalAmount, @OriginalCurrency, @ExchangeRate)
                """, lines, tx);
            entries++;
            lineCount += lines.Count;
            fileDebit += debit;
            fileCredit += credit;
        }

        con.Execute("UPDATE LedgerFile SET EntryCount = @entries, TotalDebit = @fileDebit, TotalCredit = @fileCredit WHERE Id = @fileId",
            new { entries, fileDebit, fileCredit, fileId }, tx);
        return (entries, lineCount);
    }

    private sealed class LineRow
    {
        public long EntryId { get; set; }
        public int LineNumber { get; set; }
        public string MainAccountId { get; set; } = "";
        public string MainAccountName { get; set; } = "";
        public string SubAccountId { get; set; } = "";
        public string SubAccountName { get; set; } = "";
        public string AccountKey { get; set; } = "";
        public long Amount { get; set; }
        public bool IsDebit { get; set; }
        public string PostingDate { get; set; } = "";
        public string DocumentType { get; set; } = "";
        public string DocumentTypeDesc { get; set; } = "";
        public string DocumentNumber { get; set; } = "";
        public string DocumentRef { get; set; } = "";
        public string DocumentDate { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public string Comment { get; set; } = "";
        public string SearchText { get; set; } = "";
        public long? OriginalAmount { get; set; }
        public string OriginalCurrency { get; set; } = "";
        public string ExchangeRate { get; set; } = "";
    }

    /// <summary>Tutarlar tam kuruş olarak saklanır: "1234.5" → 123450.</summary>
    private static long Kurus(string amount) =>
        (long)Math.Round(decimal.Parse(amount, NumberStyles.Number, CultureInfo.InvariantCulture) * 100m, MidpointRounding.AwayFromZero);

    // Elements are matched by local name, so the gl-cor/gl-bus/gl-muc prefixes don't matter.
    private static string First(XElement root, string localName) =>
        root.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim() ?? "";

    private static string Child(XElement parent, string localName) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim() ?? "";
}
