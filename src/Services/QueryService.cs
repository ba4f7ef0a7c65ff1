/*
 * Reads a SQLite ledger database through Dapper and turns the rows into the view and report models
 * used by the rest of the program. Amounts are stored as whole kuruş integers and are divided by
 * 100 in K only after the SQL has summed them. Every instance method opens and disposes its own
 * connection from the shared Database, so calls share no transaction or state and can run in any
 * order. The line listing carries a running balance across pages by adding the net of the lines
 * before the start date and before the page offset. The report builders group per-account nets by
 * the leading digits of the account code. A few methods write signature results, IsClosing flags
 * and settings back to the database.
 */
using System.Linq;
using Dapper;
using EdefterGoruntuleyici.Models;
using Microsoft.Data.Sqlite;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Holds no state besides the Database reference. Every query, including those nested through
/// GetLedgerFiles, opens a fresh connection.
/// </summary>
public sealed class QueryService
{
    /// <summary>
    /// Connection factory for all instance methods. The static *From methods do not use it and open
    /// a connection to an explicit file path instead.
    /// </summary>
    private readonly Database _db;
    public QueryService(Database db) => _db = db;

    public CompanyRow? GetCompany()
    {
        using var con = _db.CreateConnection();
        // QueryFirstOrDefault gives null when Company has no rows. With no ORDER BY, the row
        // returned when several exist is whichever SQLite reads first.
        return con.QueryFirstOrDefault<CompanyRow>("SELECT * FROM Company LIMIT 1");
    }

    public (string First, string Last) GetDateRange()
    {
        using var con = _db.CreateConnection();
        // MIN and MAX over an empty table still return one row of NULLs, so the nullable tuple
        // receives (null, null) rather than no row. Text MIN/MAX is chronological only because
        // dates are compared as yyyy-MM-dd strings, the same format the filters in this class
        // bind.
        var r = con.QueryFirstOrDefault<(string?, string?)>(
            "SELECT MIN(PostingDate), MAX(PostingDate) FROM EntryLine");
        // An empty table gives ("", ""), so callers test for empty strings, not null.
        return (r.Item1 ?? "", r.Item2 ?? "");
    }

    public List<BeratInfoRow> GetBerats()
    {
        using var con = _db.CreateConnection();
        // The correlated subquery keeps, for each Month and Type, only the rows with the latest
        // GibSigningTime. GROUP BY then reduces ties at that time to one row per pair, and SQLite
        // takes the other columns from one of the tied rows.
        return con.Query<BeratInfoRow>(
            """
            SELECT b.Month, b.Type, b.GibSigningTime, b.MukellefSigningTime, b.Uuid, b.DocNo,
                   b.SignatureOk, b.SignerSubject, b.SignatureDetail
            FROM Berat b
            WHERE b.GibSigningTime = (
                SELECT MAX(b2.GibSigningTime) FROM Berat b2
                WHERE b2.Month = b.Month AND b2.Type = b.Type)
            GROUP BY b.Month, b.Type
            """).ToList();
    }

    /// <summary>
    /// Writes the verification outcome to the Berat rows whose FileName matches exactly. OkCode,
    /// SignerSubject and Detail are stored unchanged.
    /// </summary>
    public int UpdateBeratSignature(string fileName, XadesVerifyResult result)
    {
        using var con = _db.CreateConnection();
        // Updates every Berat row with this file name and returns their count. No match leaves the
        // table unchanged.
        return con.Execute(
            """
            UPDATE Berat SET SignatureOk = @ok, SignerSubject = @subj, SignatureDetail = @detail
            WHERE FileName = @fileName
            """,
            new { ok = result.OkCode, subj = result.SignerSubject, detail = result.Detail, fileName });
    }

    public List<LedgerFileRow> GetLedgerFiles()
    {
        using var con = _db.CreateConnection();
        // CAST(PartNo AS INTEGER) sorts parts numerically, so "2" comes before "10". The second
        // PartNo key breaks ties between values with the same cast result, such as non-numeric
        // parts, which SQLite casts to 0.
        var raw = con.Query<LedgerFileRaw>(
            """
            SELECT FileName, Month, PartNo, EntryCount, TotalDebit, TotalCredit, Hash, ImportedAt,
                   Creator, SourceApplication, UniqueId, PeriodStart, PeriodEnd
            FROM LedgerFile
            ORDER BY Month, CAST(PartNo AS INTEGER), PartNo
            """);
        // TotalDebit and TotalCredit come out of SQLite as kuruş longs and pass through K, so
        // 150075 becomes 1500.75. EntryCount is narrowed from long to int.
        return raw.Select(r => new LedgerFileRow
        {
            FileName = r.FileName, Month = r.Month, PartNo = r.PartNo,
            EntryCount = (int)r.EntryCount, TotalDebit = K(r.TotalDebit), TotalCredit = K(r.TotalCredit),
            Hash = r.Hash, ImportedAt = r.ImportedAt,
            Creator = r.Creator, SourceApplication = r.SourceApplication, UniqueId = r.UniqueId,
            PeriodStart = r.PeriodStart, PeriodEnd = r.PeriodEnd
        }).ToList();
    }

    /// <summary>
    /// Private mapping target whose long fields match SQLite INTEGER columns. GetLedgerFiles copies
    /// it field by field into LedgerFileRow, converting the amounts.
    /// </summary>
    private sealed class LedgerFileRaw
    {
        public string FileName { get; set; } = "";
        public string Month { get; set; } = "";
        public string PartNo { get; set; } = "";
        public long EntryCount { get; set; }
        public long TotalDebit { get; set; }
        public long TotalCredit { get; set; }
        public string Hash { get; set; } = "";
        public string ImportedAt { get; set; } = "";
        public string Creator { get; set; } = "";
        public string SourceApplication { get; set; } = "";
        public string UniqueId { get; set; } = "";
        public string PeriodStart { get; set; } = "";
        public string PeriodEnd { get; set; } = "";
    }

    /// <summary>
    /// Runs several aggregate queries on one connection, then calls GetLedgerFiles, which opens a
    /// second connection of its own. SoftwareList and CreatorList are derived in memory from those
    /// file rows.
    /// </summary>
    public DefterOzeti GetDefterOzeti()
    {
        using var con = _db.CreateConnection();
        // COUNT(*) on an empty table returns 0, so EntryCount and LineCount need no null handling.
        var o = new DefterOzeti
        {
            Company = con.QueryFirstOrDefault<CompanyRow>("SELECT * FROM Company LIMIT 1"),
            EntryCount = con.ExecuteScalar<int>("SELECT COUNT(*) FROM Entry"),
            LineCount = con.ExecuteScalar<int>("SELECT COUNT(*) FROM EntryLine")
        };
        // SUM over no rows is NULL rather than 0, so each side is read as a nullable long and
        // defaults to 0 before K.
        var bal = con.QueryFirstOrDefault<(long?, long?)>("SELECT SUM(TotalDebit), SUM(TotalCredit) FROM Entry");
        o.TotalDebit = K(bal.Item1 ?? 0);
        o.TotalCredit = K(bal.Item2 ?? 0);
        // Casting makes the range numeric. For entry numbers "1", "2" and "10", text MIN/MAX would
        // give "1" and "2", while this gives "1" and "10". Non-numeric numbers cast to 0 and can
        // become the minimum.
        var range = con.QueryFirstOrDefault<(long?, long?)>(
            "SELECT MIN(CAST(EntryNumber AS INTEGER)), MAX(CAST(EntryNumber AS INTEGER)) FROM Entry");
        o.FirstEntryNo = range.Item1?.ToString() ?? "";
        o.LastEntryNo = range.Item2?.ToString() ?? "";
        // EntryDate range from the Entry headers, which may differ from GetDateRange because that
        // uses the lines' PostingDate.
        var d = con.QueryFirstOrDefault<(string?, string?)>("SELECT MIN(EntryDate), MAX(EntryDate) FROM Entry");
        o.FirstDate = d.Item1 ?? "";
        o.LastDate = d.Item2 ?? "";
        o.Files = GetLedgerFiles();
        // FileCount is taken from the loaded list, so it always agrees with Files.
        o.FileCount = o.Files.Count;
        // Blank names are dropped and duplicates are removed with default string equality, which
        // is case-sensitive, so "X" and "x" would both appear before sorting.
        o.SoftwareList = o.Files.Select(f => f.SourceApplication).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList();
        o.CreatorList = o.Files.Select(f => f.Creator).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList();
        return o;
    }

    public string? GetSetting(string key)
    {
        using var con = _db.CreateConnection();
        // Returns null when the key has no row. Dapper's ExecuteScalar gives the default for an
        // empty result.
        return con.ExecuteScalar<string?>("SELECT Value FROM AppSetting WHERE Key = @key", new { key });
    }

    public void SetSetting(string key, string value)
    {
        using var con = _db.CreateConnection();
        // Upsert: inserts a new key or overwrites the Value of an existing one. SQLite accepts ON
        // CONFLICT(Key) only if Key has a unique or primary-key constraint.
        con.Execute(
            """
            INSERT INTO AppSetting (Key, Value) VALUES (@key, @value)
            ON CONFLICT(Key) DO UPDATE SET Value = @value
            """, new { key, value });
    }

    /// <summary>
    /// Kuruş to lira by exact decimal division. 12345 gives 123.45 and -250 gives -2.50. Used on
    /// every amount leaving this class, so SQL sums stay in integers until the end.
    /// </summary>
    private static decimal K(long kurus) => kurus / 100m;

    /// <summary>
    /// Page row for GetMuavinPage. The SQL splits Amount into DebitK and CreditK by IsDebit, so at
    /// most one of them is non-zero. IsDebit is kept as 1/0 to sign the foreign-currency amount.
    /// </summary>
    private sealed class MuavinRaw
    {
        public long EntryId { get; set; }
        public string Date { get; set; } = "";
        public string EntryNumber { get; set; } = "";
        public string MainAccountId { get; set; } = "";
        public string MainAccountName { get; set; } = "";
        public string SubAccountId { get; set; } = "";
        public string SubAccountName { get; set; } = "";
        public string DocumentNumber { get; set; } = "";
        public string DocumentRef { get; set; } = "";
        public string Comment { get; set; } = "";
        public long DebitK { get; set; }
        public long CreditK { get; set; }
        public long? OriginalAmountK { get; set; }
        public string OriginalCurrency { get; set; } = "";
        public string ExchangeRate { get; set; } = "";
        public long IsDebit { get; set; }
    }

    /// <summary>
    /// Convenience form that drops the total. It still runs the count and balance queries in
    /// GetMuavinPage.
    /// </summary>
    public List<MuavinRow> GetMuavin(
        string? accountCode,
        string? searchText,
        DateTime? from,
        DateTime? to,
        string? documentNumber = null,
        int offset = 0,
        int? limit = null)
        => GetMuavinPage(accountCode, searchText, from, to, documentNumber, offset, limit).Rows;

    /// <summary>
    /// Returns one page of lines and the unpaged match count. Each row's Balance equals what it
    /// would show in the full unpaged list: the start value is the net of the matching lines before
    /// `from`, plus the net of the `offset` rows before this page. The page rows then add to it in
    /// order. Foreign balances follow the same steps per currency.
    /// </summary>
    public (List<MuavinRow> Rows, int TotalCount) GetMuavinPage(
        string? accountCode,
        string? searchText,
        DateTime? from,
        DateTime? to,
        string? documentNumber = null,
        int offset = 0,
        int? limit = null)
    {
        // Produces two filter sets. `where`/`p` select the lines in range, and `openWhere`/`openP`
        // select the earlier lines used for the opening balance. openWhere and openP are null when
        // `from` is null.
        BuildMuavinFilter(accountCode, searchText, from, to, documentNumber,
            out var where, out var p, out var openWhere, out var openP);

        // The main query and both prior-offset subqueries use this same ordering, so the rows
        // skipped by OFFSET are exactly the rows summed before the page.
        var order = "ORDER BY el.PostingDate, CAST(e.EntryNumber AS INTEGER), el.LineNumber";
        var limitClause = "";
        // A null, zero or negative limit means no paging, and every matching line is returned. A
        // negative offset is clamped to 0 in the parameter.
        if (limit is > 0)
        {
            limitClause = " LIMIT @limit OFFSET @offset";
            p.Add("limit", limit.Value);
            p.Add("offset", Math.Max(0, offset));
        }

        // `where`, `order` and `limitClause` are built only from fixed SQL fragments. User values
        // reach the query only through the Dapper parameters in `p`.
        var sql = $"""
            SELECT e.Id AS EntryId, el.PostingDate AS Date, e.EntryNumber,
                   el.MainAccountId, el.MainAccountName, el.SubAccountId, el.SubAccountName,
                   el.DocumentNumber, el.DocumentRef, el.Comment,
                   CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END AS DebitK,
                   CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END AS CreditK,
                   el.OriginalAmount AS OriginalAmountK, el.OriginalCurrency, el.ExchangeRate, el.IsDebit
            FROM EntryLine el
            JOIN Entry e ON e.Id = el.EntryId
            {where}
            {order}
            {limitClause}
            """;

        using var con = _db.CreateConnection();
        // The count uses the same filter without LIMIT, so TotalCount is the size of the whole
        // result, not of the page.
        var total = (int)(con.ExecuteScalar<long?>(
            "SELECT COUNT(*) FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId " + where, p) ?? 0);

        // `running` is in lira. `doviz` holds one running foreign balance per currency code,
        // compared ignoring case, so "usd" and "USD" share a balance.
        decimal running = 0;
        var doviz = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Opening balance: net of all matching lines dated before `from`.
        if (from is not null && openWhere is not null && openP is not null)
        {
            // Debits count positive and credits negative. Example: before `from`, a 500.00 debit
            // and a 200.00 credit make the first row start from 300.00.
            var openSql = $"""
                SELECT COALESCE(SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END), 0)
                FROM EntryLine el
                JOIN Entry e ON e.Id = el.EntryId
                {openWhere}
                """;
            // COALESCE already turns an empty sum into 0. The `?? 0L` covers a null scalar from
            // the driver.
            var openK = con.ExecuteScalar<long?>(openSql, openP) ?? 0L;
            running = K(openK);

            // Per-currency opening net of the earlier lines. Lines with no currency code or no
            // original amount are left out of the grouping.
            string dovizOpenSql = $"""
                SELECT el.OriginalCurrency AS Currency,
                       SUM(CASE WHEN el.IsDebit = 1 THEN el.OriginalAmount ELSE -el.OriginalAmount END) AS NetK
                FROM EntryLine el
                JOIN Entry e ON e.Id = el.EntryId
                {openWhere}
                  AND el.OriginalCurrency <> '' AND el.OriginalAmount IS NOT NULL
                GROUP BY el.OriginalCurrency
                """;
            // Plain assignment is enough here because `doviz` is still empty at this point.
            foreach (var (cur, netK) in con.Query<(string Currency, long NetK)>(dovizOpenSql, openP))
                doviz[cur] = K(netK);
        }

        // Rows before the current page carry their net into the running balances.
        if (offset > 0)
        {
            // Copies all filter parameters, including from, to, limit and offset, and adds
            // priorLimit = offset, so the subquery reads exactly the rows that precede the page.
            var priorP = new DynamicParameters(p);
            priorP.Add("priorLimit", offset);
            // Example: with offset 50, the net of matching rows 1 to 50 is added, and row 51, the
            // first on the page, continues from that balance.
            var priorDebitCredit = con.ExecuteScalar<long?>($"""
                SELECT COALESCE(SUM(net), 0) FROM (
                    SELECT CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END AS net
                    FROM EntryLine el
                    JOIN Entry e ON e.Id = el.EntryId
                    {where}
                    {order}
                    LIMIT @priorLimit
                )
                """, priorP) ?? 0L;
            running += K(priorDebitCredit);

            // The currency filter sits outside the inner LIMIT, so the limit counts every prior
            // row in page order, not only the foreign-currency ones. Then only the rows that have
            // a currency are summed.
            var priorByCurrency = con.Query<(string Currency, long NetK)>($"""
                SELECT Currency, SUM(net) AS NetK FROM (
                    SELECT el.OriginalCurrency AS Currency,
                           CASE WHEN el.IsDebit = 1 THEN el.OriginalAmount ELSE -el.OriginalAmount END AS net
                    FROM EntryLine el
                    JOIN Entry e ON e.Id = el.EntryId
                    {where}
                    {order}
                    LIMIT @priorLimit
                )
                WHERE Currency <> '' AND net IS NOT NULL
                GROUP BY Currency
                """, priorP);
            // TryGetValue leaves `existing` at 0 for a currency with no opening balance, so prior
            // nets add onto zero.
            foreach (var (cur, netK) in priorByCurrency)
            {
                doviz.TryGetValue(cur, out var existing);
                doviz[cur] = existing + K(netK);
            }
        }

        var raw = con.Query<MuavinRaw>(sql, p);

        var rows = new List<MuavinRow>();
        foreach (var r in raw)
        {
            // Balance after this line. Example: starting at 300.00, a 50.00 credit line shows
            // 250.00.
            running += K(r.DebitK) - K(r.CreditK);
            // A NULL original amount stays null and gives the line no foreign balance.
            var origAmt = r.OriginalAmountK is { } oa ? (decimal?)K(oa) : null;
            decimal? balDoviz = null;
            // Lines without a currency or amount leave BalanceDoviz null. Each balance is per
            // currency, so a EUR line shows the EUR total even when USD lines come between.
            if (origAmt is not null && !string.IsNullOrEmpty(r.OriginalCurrency))
            {
                // The foreign amount takes the line's side, as in the opening and prior sums: a
                // debit line adds it, a credit line subtracts it. Example: debit USD 100.00 then
                // credit USD 40.00 gives a USD balance of 60.00.
                var isDebit = r.IsDebit == 1;
                var signedOrig = isDebit ? origAmt.Value : -origAmt.Value;
                doviz.TryGetValue(r.OriginalCurrency, out var cur);
                cur += signedOrig;
                doviz[r.OriginalCurrency] = cur;
                balDoviz = cur;
            }

            // The sub account is shown when present, otherwise the main account. DocumentRef
            // stands in for an empty DocumentNumber. Zero debit or credit becomes null, leaving
            // the cell blank.
            rows.Add(new MuavinRow
            {
                EntryId = r.EntryId,
                Date = r.Date,
                EntryNumber = r.EntryNumber,
                AccountCode = string.IsNullOrEmpty(r.SubAccountId) ? r.MainAccountId : r.SubAccountId,
                AccountName = string.IsNullOrEmpty(r.SubAccountName) ? r.MainAccountName : r.SubAccountName,
                DocumentNumber = string.IsNullOrEmpty(r.DocumentNumber) ? r.DocumentRef : r.DocumentNumber,
                Comment = r.Comment,
                Debit = r.DebitK != 0 ? K(r.DebitK) : null,
                Credit = r.CreditK != 0 ? K(r.CreditK) : null,
                Balance = running,
                OriginalAmount = origAmt,
                OriginalCurrency = r.OriginalCurrency,
                ExchangeRate = r.ExchangeRate,
                BalanceDoviz = balDoviz
            });
        }
        return (rows, total);
    }

    /// <summary>
    /// Both clauses start from a true condition, so each filter appends with AND regardless of
    /// which others are set. Filters whose value is null or whitespace are skipped. Dates are bound
    /// as yyyy-MM-dd text, so the time of day is ignored and both bounds are inclusive.
    /// </summary>
    private static void BuildMuavinFilter(
        string? accountCode,
        string? searchText,
        DateTime? from,
        DateTime? to,
        string? documentNumber,
        out string where,
        out DynamicParameters p,
        out string? openWhere,
        out DynamicParameters? openP)
    {
        where = "WHERE 1=1";
        p = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(accountCode))
        {
            where += " AND el.AccountKey LIKE @code || '%'";
            p.Add("code", TextUtil.AccountKey(accountCode));
        }
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            where += " AND el.SearchText LIKE '%' || @q || '%'";
            p.Add("q", TextUtil.Fold(searchText.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(documentNumber))
        {
            where += " AND (el.DocumentNumber LIKE '%' || @doc || '%' OR el.DocumentRef LIKE '%' || @doc || '%')";
            p.Add("doc", documentNumber.Trim());
        }
        if (from.HasValue)
        {
            where += " AND el.PostingDate >= @from";
            p.Add("from", from.Value.ToString("yyyy-MM-dd"));
        }
        if (to.HasValue)
        {
            where += " AND el.PostingDate <= @to";
            p.Add("to", to.Value.ToString("yyyy-MM-dd"));
        }

        // Without `from` there is no opening balance, and GetMuavinPage skips that block because
        // these stay null.
        openWhere = null;
        openP = null;
        if (from.HasValue)
        {
            // Strict < with no `to` bound, so lines dated on `from` itself belong to the page
            // range and are not counted twice. The non-date filters are repeated so that the
            // opening balance covers the same account, search and document subset.
            openWhere = "WHERE el.PostingDate < @from";
            openP = new DynamicParameters();
            openP.Add("from", from.Value.ToString("yyyy-MM-dd"));
            if (!string.IsNullOrWhiteSpace(accountCode))
            {
                openWhere += " AND el.AccountKey LIKE @code || '%'";
                openP.Add("code", TextUtil.AccountKey(accountCode));
            }
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                openWhere += " AND el.SearchText LIKE '%' || @q || '%'";
                openP.Add("q", TextUtil.Fold(searchText.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(documentNumber))
            {
                openWhere += " AND (el.DocumentNumber LIKE '%' || @doc || '%' OR el.DocumentRef LIKE '%' || @doc || '%')";
                openP.Add("doc", documentNumber.Trim());
            }
        }
    }

    /// <summary>
    /// Uses the same account, search and date filters as the line listing but builds them inline,
    /// with no document filter, paging or running balance. Rows are ordered the same way.
    /// </summary>
    public List<KarsitIncelemeRow> GetKarsitInceleme(string? accountCode, string? searchText, DateTime? from, DateTime? to)
    {
        var where = "WHERE 1=1";
        var p = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(accountCode))
        {
            where += " AND el.AccountKey LIKE @code || '%'";
            p.Add("code", TextUtil.AccountKey(accountCode));
        }
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            where += " AND el.SearchText LIKE '%' || @q || '%'";
            p.Add("q", TextUtil.Fold(searchText.Trim()));
        }
        if (from.HasValue)
        {
            where += " AND el.PostingDate >= @from";
            p.Add("from", from.Value.ToString("yyyy-MM-dd"));
        }
        if (to.HasValue)
        {
            where += " AND el.PostingDate <= @to";
            p.Add("to", to.Value.ToString("yyyy-MM-dd"));
        }

        // Prefers DocumentTypeDesc over DocumentType and DocumentNumber over DocumentRef whenever
        // the first is non-empty.
        var sql = $"""
            SELECT e.Id AS EntryId, e.EntryNumber AS YevmiyeNo, e.EntryDate AS YevmiyeTarihi,
                   CASE WHEN el.DocumentTypeDesc <> '' THEN el.DocumentTypeDesc ELSE el.DocumentType END AS BelgeTuru,
                   CASE WHEN el.DocumentNumber <> '' THEN el.DocumentNumber ELSE el.DocumentRef END AS BelgeNo,
                   el.DocumentDate AS BelgeTarihi, el.Comment AS Aciklama,
                   CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END AS DebitK,
                   CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END AS CreditK
            FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId
            {where}
            ORDER BY el.PostingDate, CAST(e.EntryNumber AS INTEGER), el.LineNumber
            """;

        using var con = _db.CreateConnection();
        // Zero amounts become null, so a line shows only its own side.
        return con.Query<KarsitRaw>(sql, p).Select(r => new KarsitIncelemeRow
        {
            EntryId = r.EntryId, YevmiyeNo = r.YevmiyeNo, YevmiyeTarihi = r.YevmiyeTarihi,
            BelgeTuru = r.BelgeTuru, BelgeNo = r.BelgeNo, BelgeTarihi = r.BelgeTarihi, Aciklama = r.Aciklama,
            Borc = r.DebitK != 0 ? K(r.DebitK) : null,
            Alacak = r.CreditK != 0 ? K(r.CreditK) : null
        }).ToList();
    }

    private sealed class KarsitRaw
    {
        public long EntryId { get; set; }
        public string YevmiyeNo { get; set; } = "";
        public string YevmiyeTarihi { get; set; } = "";
        public string BelgeTuru { get; set; } = "";
        public string BelgeNo { get; set; } = "";
        public string BelgeTarihi { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public long DebitK { get; set; }
        public long CreditK { get; set; }
    }

    /// <summary>
    /// Shared grouping target for GetMizan, GetAccountTree and GetKdvKirilim. Columns bind by the
    /// aliases Code, Name, DebitK and CreditK.
    /// </summary>
    private sealed class MizanRaw
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public long DebitK { get; set; }
        public long CreditK { get; set; }
    }

    /// <summary>
    /// Sums debits and credits per main account, or per sub account when subLevel is set. Lines
    /// without a sub account then fall back to their main account code. Entries flagged IsClosing
    /// are excluded unless includeClosing is true.
    /// </summary>
    public List<MizanRow> GetMizan(bool subLevel, DateTime? from, DateTime? to, bool includeClosing = false)
    {
        var p = new DynamicParameters();
        var cond = "WHERE 1=1";
        if (from.HasValue)
        {
            cond += " AND el.PostingDate >= @from";
            p.Add("from", from.Value.ToString("yyyy-MM-dd"));
        }
        if (to.HasValue)
        {
            cond += " AND el.PostingDate <= @to";
            p.Add("to", to.Value.ToString("yyyy-MM-dd"));
        }
        if (!includeClosing)
            cond += " AND e.IsClosing = 0";

        // The same expression is used in SELECT and GROUP BY, so each group's Code is exactly its
        // grouping key.
        var key = subLevel ? "CASE WHEN el.SubAccountId <> '' THEN el.SubAccountId ELSE el.MainAccountId END" : "el.MainAccountId";
        // MAX picks a single name when one code carries several names across lines.
        var name = subLevel
            ? "MAX(CASE WHEN el.SubAccountId <> '' THEN el.SubAccountName ELSE el.MainAccountName END)"
            : "MAX(el.MainAccountName)";

        var sql = $"""
            SELECT {key} AS Code, {name} AS Name,
                   SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END) AS DebitK,
                   SUM(CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END) AS CreditK
            FROM EntryLine el
            JOIN Entry e ON e.Id = el.EntryId
            {cond}
            GROUP BY {key}
            ORDER BY Code
            """;

        using var con = _db.CreateConnection();
        return con.Query<MizanRaw>(sql, p).Select(r =>
        {
            // The net goes to only one non-negative balance column. Example: debit 1,000.00 and
            // credit 250.00 give DebitBalance 750.00 and CreditBalance 0. Equal sides give 0 in
            // both.
            var d = K(r.DebitK);
            var c = K(r.CreditK);
            return new MizanRow
            {
                Code = r.Code,
                Name = r.Name,
                Debit = d,
                Credit = c,
                DebitBalance = d > c ? d - c : 0,
                CreditBalance = c > d ? c - d : 0
            };
        }).ToList();
    }

    /// <summary>Ay kırılımlı hesap dengesi: her satır belirli bir (Ay, Hesap Kodu) için.</summary>
    public List<MizanRow> GetMizanByMonth(bool subLevel, DateTime? from, DateTime? to, bool includeClosing = false)
    {
        // The filters are the same as in GetMizan. The grouping adds a month key taken from the
        // first seven characters of PostingDate, which is yyyy-MM for yyyy-MM-dd text.
        var p = new DynamicParameters();
        var cond = "WHERE 1=1";
        if (from.HasValue) { cond += " AND el.PostingDate >= @from"; p.Add("from", from.Value.ToString("yyyy-MM-dd")); }
        if (to.HasValue) { cond += " AND el.PostingDate <= @to"; p.Add("to", to.Value.ToString("yyyy-MM-dd")); }
        if (!includeClosing) cond += " AND e.IsClosing = 0";

        string key = subLevel ? "CASE WHEN el.SubAccountId <> '' THEN el.SubAccountId ELSE el.MainAccountId END" : "el.MainAccountId";
        string name = subLevel
            ? "MAX(CASE WHEN el.SubAccountId <> '' THEN el.SubAccountName ELSE el.MainAccountName END)"
            : "MAX(el.MainAccountName)";
        string sql = $"""
            SELECT substr(el.PostingDate, 1, 7) AS Month,
                   {key} AS Code, {name} AS Name,
                   SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END) AS DebitK,
                   SUM(CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END) AS CreditK
            FROM EntryLine el
            JOIN Entry e ON e.Id = el.EntryId
            {cond}
            GROUP BY substr(el.PostingDate, 1, 7), {key}
            ORDER BY Month, Code
            """;

        using var con = _db.CreateConnection();
        // Dapper fills the value tuple by column position, so the SELECT order Month, Code, Name,
        // DebitK, CreditK must match the tuple.
        return con.Query<(string Month, string Code, string Name, long DebitK, long CreditK)>(sql, p)
            .Select(r =>
            {
                var d = K(r.DebitK);
                var c = K(r.CreditK);
                return new MizanRow
                {
                    Month = r.Month, Code = r.Code, Name = r.Name,
                    Debit = d, Credit = c,
                    DebitBalance = d > c ? d - c : 0,
                    CreditBalance = c > d ? c - d : 0
                };
            }).ToList();
    }

    /// <summary>Sol ağaç: tüm ana hesaplar + alt hesaplar (numaraya göre sıralı).</summary>
    public List<AccountNode> GetAccountTree(bool includeClosing = false)
    {
        // Runs two grouped queries on one connection and nests the sub accounts under their main
        // account in memory.
        using var con = _db.CreateConnection();
        // With includeClosing the join is omitted and every line counts. Otherwise the inner join
        // keeps only lines whose entry has IsClosing = 0.
        var joinEntry = includeClosing ? "" : " JOIN Entry e ON e.Id = el.EntryId AND e.IsClosing = 0";
        var main = con.Query<MizanRaw>(
            "SELECT el.MainAccountId AS Code, MAX(el.MainAccountName) AS Name,\n" +
            "       SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END) AS DebitK,\n" +
            "       SUM(CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END) AS CreditK\n" +
            "FROM EntryLine el" + joinEntry + "\n" +
            "GROUP BY el.MainAccountId ORDER BY el.MainAccountId").ToList();
        // Grouping by both MainAccountId and SubAccountId means a sub code used under two main
        // accounts produces a child under each.
        var subs = con.Query<(string MainId, string SubCode, string SubName, long DebitK, long CreditK)>(
            "SELECT el.MainAccountId, el.SubAccountId, MAX(el.SubAccountName),\n" +
            "       SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END),\n" +
            "       SUM(CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END)\n" +
            "FROM EntryLine el" + joinEntry + "\n" +
            "WHERE el.SubAccountId <> ''\n" +
            "GROUP BY el.MainAccountId, el.SubAccountId ORDER BY el.SubAccountId").ToList();

        var list = new List<AccountNode>();
        foreach (var m in main)
        {
            // A main node's totals include its lines that have no sub account, so its children
            // need not add up to it.
            var node = new AccountNode
            {
                Code = m.Code, Name = m.Name, Debit = K(m.DebitK), Credit = K(m.CreditK)
            };
            // Linear scan of all subs for each main account. Children keep the SubAccountId order
            // of the query.
            foreach (var s in subs.Where(s => s.MainId == m.Code))
                node.Children.Add(new AccountNode
                {
                    Code = s.SubCode, Name = s.SubName, Debit = K(s.DebitK), Credit = K(s.CreditK)
                });
            list.Add(node);
        }
        return list;
    }

    /// <summary>Tüm hesap + alt hesapları (arama diyaloğu için).</summary>
    public List<AccountItem> GetAccountList()
    {
        using var con = _db.CreateConnection();
        // Collects codes from both the main and sub columns. A code present in both groups once,
        // with the name from the first row GroupBy meets.
        return con.Query<(string Code, string Name)>(
            "SELECT MainAccountId AS Code, MAX(MainAccountName) AS Name\n" +
            "FROM EntryLine WHERE MainAccountId <> '' GROUP BY MainAccountId\n" +
            "UNION ALL\n" +
            "SELECT SubAccountId AS Code, MAX(SubAccountName) AS Name\n" +
            "FROM EntryLine WHERE SubAccountId <> '' GROUP BY SubAccountId")
            .GroupBy(r => r.Code)
            .Select(g => new AccountItem { Code = g.Key, Name = g.First().Name })
            .OrderBy(a => TextUtil.AccountKey(a.Code), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Convenience form that drops the total count. It still runs the count query.
    /// </summary>
    public List<FisHeaderRow> GetEntries(
        string? searchText,
        DateTime? from,
        DateTime? to,
        string? documentNumber = null,
        int offset = 0,
        int? limit = null)
        => GetEntriesPage(searchText, from, to, documentNumber, offset, limit).Rows;

    /// <summary>
    /// Filters Entry headers. Dates apply to EntryDate, not PostingDate. The search text matches
    /// the header or any of its lines.
    /// </summary>
    public (List<FisHeaderRow> Rows, int TotalCount) GetEntriesPage(
        string? searchText,
        DateTime? from,
        DateTime? to,
        string? documentNumber = null,
        int offset = 0,
        int? limit = null)
    {
        var p = new DynamicParameters();
        var where = "WHERE 1=1";
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            where += """
                 AND (e.SearchText LIKE '%' || @q || '%'
                      OR EXISTS (SELECT 1 FROM EntryLine el WHERE el.EntryId = e.Id AND el.SearchText LIKE '%' || @q || '%'))
                """;
            p.Add("q", TextUtil.Fold(searchText.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(documentNumber))
        {
            where += """
                 AND EXISTS (
                    SELECT 1 FROM EntryLine el
                    WHERE el.EntryId = e.Id
                      AND (el.DocumentNumber LIKE '%' || @doc || '%' OR el.DocumentRef LIKE '%' || @doc || '%'))
                """;
            p.Add("doc", documentNumber.Trim());
        }
        if (from.HasValue)
        {
            where += " AND e.EntryDate >= @from";
            p.Add("from", from.Value.ToString("yyyy-MM-dd"));
        }
        if (to.HasValue)
        {
            where += " AND e.EntryDate <= @to";
            p.Add("to", to.Value.ToString("yyyy-MM-dd"));
        }

        // Optional paging: LIMIT/OFFSET only when a positive limit is given.
        var pageClause = "";
        // Same paging rule as the line listing: LIMIT/OFFSET only for a positive limit, and a
        // negative offset is clamped to 0.
        if (limit is > 0)
        {
            pageClause = " LIMIT @limit OFFSET @offset";
            p.Add("limit", limit.Value);
            p.Add("offset", Math.Max(0, offset));
        }
        var sql = $"""
            SELECT e.Id, e.EntryNumber, e.EntryDate, e.Comment, e.EnteredBy,
                   (SELECT COUNT(*) FROM EntryLine el WHERE el.EntryId = e.Id) AS LineCount,
                   e.TotalDebit AS DebitK, e.TotalCredit AS CreditK, e.IsClosing
            FROM Entry e
            {where}
            ORDER BY e.EntryDate, CAST(e.EntryNumber AS INTEGER)
            {pageClause}
            """;
        using var con = _db.CreateConnection();
        // The count reuses the unpaged filter, so TotalCount covers all matching entries.
        var total = (int)(con.ExecuteScalar<long?>("SELECT COUNT(*) FROM Entry e " + where, p) ?? 0L);
        // Dynamic rows come back with SQLite integers as long, which is why each field is cast
        // before narrowing or conversion.
        var rows = con.Query(sql, p).Select(r => new FisHeaderRow
        {
            Id = r.Id, EntryNumber = r.EntryNumber, EntryDate = r.EntryDate,
            Comment = r.Comment, EnteredBy = r.EnteredBy, LineCount = (int)r.LineCount,
            TotalDebit = K((long)r.DebitK), TotalCredit = K((long)r.CreditK),
            IsClosing = (long)r.IsClosing == 1
        }).ToList();
        return (rows, total);
    }

    public void SetEntryClosing(long entryId, bool isClosing)
    {
        using var con = _db.CreateConnection();
        // Stores the flag as 1 or 0. A missing Id updates nothing and raises no error.
        con.Execute("UPDATE Entry SET IsClosing = @v WHERE Id = @entryId",
            new { v = isClosing ? 1 : 0, entryId });
    }

    public int GetClosingCount()
    {
        using var con = _db.CreateConnection();
        // Number of entries currently excluded from GetMizan, GetAccountTree, the balance and
        // income queries and the VAT summary.
        return con.ExecuteScalar<int>("SELECT COUNT(*) FROM Entry WHERE IsClosing = 1");
    }

    public int ClearAllClosing()
    {
        using var con = _db.CreateConnection();
        // Resets every flagged entry and returns how many rows changed. The result is 0 when none
        // were flagged.
        return con.Execute("UPDATE Entry SET IsClosing = 0 WHERE IsClosing = 1");
    }

    public List<FisLineRow> GetEntryLines(long entryId)
    {
        // Id breaks ties when two lines share a LineNumber, keeping their order fixed between
        // calls.
        const string sql = """
            SELECT LineNumber, MainAccountId, MainAccountName, SubAccountId, SubAccountName,
                   Comment, Amount, IsDebit, DocumentType, DocumentTypeDesc, DocumentNumber, DocumentDate, PaymentMethod,
                   OriginalAmount, OriginalCurrency, ExchangeRate
            FROM EntryLine WHERE EntryId = @entryId ORDER BY LineNumber, Id
            """;
        using var con = _db.CreateConnection();
        // IsDebit decides which one of Debit and Credit is filled. A line with amount 0 still
        // shows 0.00 on its side. OriginalAmount stays null when the column is NULL.
        return con.Query(sql, new { entryId }).Select(r => new FisLineRow
        {
            LineNumber = (int)r.LineNumber,
            AccountCode = string.IsNullOrEmpty((string)r.SubAccountId) ? (string)r.MainAccountId : (string)r.SubAccountId,
            AccountName = string.IsNullOrEmpty((string)r.SubAccountName) ? (string)r.MainAccountName : (string)r.SubAccountName,
            Comment = r.Comment,
            Debit = (long)r.IsDebit == 1 ? K((long)r.Amount) : null,
            Credit = (long)r.IsDebit == 0 ? K((long)r.Amount) : null,
            DocumentType = string.IsNullOrEmpty((string)r.DocumentTypeDesc) ? (string)r.DocumentType : (string)r.DocumentTypeDesc,
            DocumentNumber = r.DocumentNumber,
            DocumentDate = r.DocumentDate,
            PaymentMethod = r.PaymentMethod,
            OriginalAmount = r.OriginalAmount is null ? null : K((long)r.OriginalAmount),
            OriginalCurrency = r.OriginalCurrency,
            ExchangeRate = r.ExchangeRate
        }).ToList();
    }

    public FisHeaderRow? GetEntry(long entryId)
    {
        // LineCount is counted by a correlated subquery for this single entry.
        const string sql = """
            SELECT Id, EntryNumber, EntryDate, Comment, EnteredBy, TotalDebit AS DebitK, TotalCredit AS CreditK,
                   IsClosing,
                   (SELECT COUNT(*) FROM EntryLine el WHERE el.EntryId = Entry.Id) AS LineCount
            FROM Entry WHERE Id = @entryId
            """;
        using var con = _db.CreateConnection();
        var r = con.QueryFirstOrDefault(sql, new { entryId });
        // QueryFirstOrDefault gives null for an unknown Id, and the method returns null in turn.
        if (r is null) return null;
        return new FisHeaderRow
        {
            Id = r.Id, EntryNumber = r.EntryNumber, EntryDate = r.EntryDate,
            Comment = r.Comment, EnteredBy = r.EnteredBy, LineCount = (int)r.LineCount,
            TotalDebit = K((long)r.DebitK), TotalCredit = K((long)r.CreditK),
            IsClosing = (long)r.IsClosing == 1
        };
    }

    /// <summary>
    /// Her ana hesabın kümülatif borç−alacak bakiyesi (kuruş); kapanış fişleri hariç.
    /// <paramref name="asOf"/> verilirse, yalnız o tarih ve öncesindeki satırları içerir.
    /// </summary>
    public Dictionary<string, (string Name, long BalanceKurus)> GetKebirBalances(DateTime? asOf = null, bool excludeResultTransfers = false)
    {
        // Same query as GetKebirBalancesFrom but on this service's database, with the option to
        // drop result-transfer entries.
        using var con = _db.CreateConnection();
        return QueryKebirBalances(con, asOf, excludeResultTransfers);
    }

    /// <summary>
    /// Aynı bakiyeleri verilen veritabanı dosyasından, o dosyaya açılan ayrı bir bağlantıyla okur.
    /// </summary>
    public static Dictionary<string, (string Name, long BalanceKurus)> GetKebirBalancesFrom(string dbPath, DateTime? asOf = null)
    {
        // Opens a separate connection to another database file. Result-transfer entries are always
        // kept here.
        using var con = Database.CreateConnection(dbPath);
        return QueryKebirBalances(con, asOf, excludeResultTransfers: false);
    }

    /// <summary>
    /// Balance per main account in kuruş, with debits positive and credits negative. Example:
    /// debits 10,000 and credits 2,500 give 7,500. Entries flagged IsClosing are always excluded.
    /// </summary>
    private static Dictionary<string, (string Name, long BalanceKurus)> QueryKebirBalances(SqliteConnection con, DateTime? asOf, bool excludeResultTransfers)
    {
        var p = new DynamicParameters();
        var where = "WHERE e.IsClosing = 0";
        if (excludeResultTransfers)
        {
            // 690/691/692'li bir satır içeren fişler (yansıtma/devir) tümüyle çıkarılır.
            where += " AND el.EntryId NOT IN (SELECT EntryId FROM EntryLine WHERE MainAccountId IN @rt)";
            // Dapper expands the array parameter into a list of values for IN, one per account
            // code.
            p.Add("rt", ResultTransferAccounts);
        }
        if (asOf.HasValue)
        {
            where += " AND el.PostingDate <= @asOf";
            // asOf is inclusive: lines dated on that day count.
            p.Add("asOf", asOf.Value.ToString("yyyy-MM-dd"));
        }
        const string sql =
            "SELECT el.MainAccountId, MAX(el.MainAccountName),\n" +
            "       SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END)\n" +
            "FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId\n";
        // GROUP BY makes each MainAccountId unique, so ToDictionary never sees a duplicate key.
        return con.Query<(string Code, string Name, long BalanceKurus)>(sql + where + " GROUP BY el.MainAccountId", p)
            .ToDictionary(r => r.Code, r => (r.Name, r.BalanceKurus));
    }

    /// <summary>
    /// Tek Düzen Hesap Planı'na göre Bilanço: aktif ve pasif bölümler, iki haneli grup başlıklarıyla.
    /// 6-7'li hesapların neti pasifte dönem net kârı/zararı olarak gösterilir.
    /// </summary>
    public (List<ReportRow> Rows, decimal AktifTutar, decimal PasifTutar) GetBilanco(DateTime? asOf)
    {
        // Closing entries are excluded and result-transfer entries kept, because the defaults of
        // GetKebirBalances are used.
        var balances = GetKebirBalances(asOf);
        var rows = new List<ReportRow>();

        // Net of all accounts starting with 6 or 7, with the sign flipped so that surplus credits
        // read as profit. Example: a 600 account at -1,000,000 and a 770 account at +400,000 give
        // 600,000 kuruş, which is 6,000.00 of profit.
        long donemNetKurus = balances
            .Where(kv => kv.Key.StartsWith('6') || kv.Key.StartsWith('7'))
            .Sum(kv => -kv.Value.BalanceKurus);

        // The assets side prints debit balances as positive. The profit figure is passed only to
        // the liabilities side.
        decimal aktif = BuildSide(rows, balances, Tdhp.AktifSections, isAktif: true, 0);
        rows.Add(new ReportRow { Name = "AKTİF (VARLIKLAR) TOPLAMI", Amount = aktif, IsTotal = true });
        rows.Add(new ReportRow { Name = "" });

        decimal pasifYansit = BuildSide(rows, balances, Tdhp.PasifSections, isAktif: false, donemNetKurus);
        rows.Add(new ReportRow { Name = "PASİF (KAYNAKLAR) TOPLAMI", Amount = pasifYansit, IsTotal = true });

        // A difference row is added only when the sides differ by at least 0.01. Otherwise the
        // report ends at the liabilities total.
        if (Math.Abs(aktif - pasifYansit) >= 0.01m)
        {
            rows.Add(new ReportRow { Name = "" });
            rows.Add(new ReportRow { Name = "FARK (Aktif - Pasif)", Amount = aktif - pasifYansit, IsTotal = true });
        }

        return (rows, aktif, pasifYansit);
    }

    /// <summary>
    /// Appends the rows for one side in place and returns its total. Each section takes the
    /// accounts whose first code character lies in its digit range, sorted by code. The liabilities
    /// side negates the nets so that credit balances print positive.
    /// </summary>
    private static decimal BuildSide(List<ReportRow> rows, Dictionary<string, (string Name, long BalanceKurus)> balances, Tdhp.Section[] sections, bool isAktif, long plKurus)
    {
        decimal total = 0;
        foreach (var section in sections)
        {
            var items = balances
                .Where(b => b.Key.Length > 0 && b.Key[0] >= section.FirstDigitFrom && b.Key[0] <= section.FirstDigitTo)
                .OrderBy(b => b.Key)
                .ToList();

            // The computed profit is inserted into the section whose range starts at digit 5,
            // after its own accounts.
            bool injectPL = section.FirstDigitFrom == '5';
            // A section with no accounts is skipped entirely, unless it is the profit section and
            // the profit is non-zero.
            if (items.Count == 0 && !(injectPL && plKurus != 0)) continue;

            rows.Add(new ReportRow { Name = section.Title, IsHeader = true });
            decimal sectionTotal = 0;
            string? currentGroup = null;

            foreach (var (code, (name, net)) in items)
            {
                // Example: a liabilities account with balance -50,000 kuruş prints as 500.00.
                var displayAmount = isAktif ? K(net) : -K(net);
                // Zero-net accounts print nothing. A section whose accounts all net to zero still
                // prints its title and a zero total.
                if (displayAmount == 0) continue;

                // A group header is emitted whenever the first two characters change. This relies
                // on the items being sorted by code.
                var g2 = code.Length >= 2 ? code[..2] : code;
                if (g2 != currentGroup)
                {
                    currentGroup = g2;
                    rows.Add(new ReportRow { Code = g2, Name = Tdhp.GroupName(code), IsHeader = true, Indent = 1 });
                }

                rows.Add(new ReportRow { Code = code, Name = name, Amount = displayAmount, Indent = 2 });
                sectionTotal += displayAmount;
            }

            if (injectPL && plKurus != 0)
            {
                rows.Add(new ReportRow { Code = "59", Name = "Dönem Net Kârı / Zararı (6-7'li hesaplardan hesaplanan)", IsHeader = true, Indent = 1 });
                rows.Add(new ReportRow { Code = "590", Name = "Dönem Net Kârı (Zararı)", Amount = K(plKurus), Indent = 2 });
                // The profit adds to the section total and therefore to the liabilities total,
                // which lets the two sides balance.
                sectionTotal += K(plKurus);
            }

            rows.Add(new ReportRow { Name = section.Title + " TOPLAMI", Amount = sectionTotal, IsTotal = true, Indent = 1 });
            total += sectionTotal;
        }
        return total;
    }

    /// <summary>Yansıtma/devir fişlerinde kullanılan hesap kodları.</summary>
    private static readonly string[] ResultTransferAccounts = { "690", "691", "692" };

    /// <summary>
    /// Verilen veritabanı dosyasından 6'lı hesapların net tutarlarını okur (yansıtma/devir fişleri hariç).
    /// </summary>
    public static List<(string Code, string Name, long Net)> GetGelirNetsFrom(string dbPath, DateTime? from = null, DateTime? to = null)
    {
        using var con = Database.CreateConnection(dbPath);
        // Reads another database file for accounts starting with 6 only, always excluding
        // result-transfer entries.
        return QueryGelirNets(con, from, to, includeSeven: false, excludeResultTransfers: true);
    }

    /// <summary>
    /// 6'lı (istenirse 7'li de) hesapların alacak−borç net tutarları; kapanış fişleri hariç.
    /// <paramref name="excludeResultTransfers"/> true ise 690/691/692'li satır içeren fişler de düşülür.
    /// </summary>
    private static List<(string Code, string Name, long Net)> QueryGelirNets(SqliteConnection con, DateTime? from, DateTime? to, bool includeSeven, bool excludeResultTransfers)
    {
        var p = new DynamicParameters();
        // Net is credit minus debit, so income accounts come out positive and expense accounts
        // negative. Example: a 770 account with 4,000 kuruş of debits gives -4,000.
        var cond = includeSeven ? "(el.MainAccountId LIKE '6%' OR el.MainAccountId LIKE '7%')" : "el.MainAccountId LIKE '6%'";
        var where = "WHERE " + cond + " AND e.IsClosing = 0";
        if (excludeResultTransfers)
        {
            where += " AND el.EntryId NOT IN (SELECT EntryId FROM EntryLine WHERE MainAccountId IN @rt)";
            p.Add("rt", ResultTransferAccounts);
        }
        if (from.HasValue)
        {
            where += " AND el.PostingDate >= @from";
            p.Add("from", from.Value.ToString("yyyy-MM-dd"));
        }
        if (to.HasValue)
        {
            where += " AND el.PostingDate <= @to";
            p.Add("to", to.Value.ToString("yyyy-MM-dd"));
        }
        // Ordered by code so that the rows inside each income-statement group, and the 7 list,
        // appear in code order.
        var sql =
            "SELECT el.MainAccountId, MAX(el.MainAccountName),\n" +
            "       SUM(CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE -el.Amount END)\n" +
            "FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId\n" +
            where + " GROUP BY el.MainAccountId ORDER BY el.MainAccountId";
        return con.Query<(string Code, string Name, long Net)>(sql, p).ToList();
    }

    /// <summary>
    /// Gelir Tablosu: 6'lı hesapların net hareketleri A–J gruplarına göre dizilir, ara toplamlarla.
    /// <paramref name="includeSeven"/> ile 7'li maliyet hesapları bilgi amaçlı eklenir.
    /// <paramref name="excludeResultTransfers"/> varsayılan olarak 690/691/692'li yansıtma/devir fişlerini hariç tutar.
    /// </summary>
    public List<ReportRow> GetGelirTablosu(DateTime? from, DateTime? to, bool includeSeven = false, bool excludeResultTransfers = true)
    {
        using var con = _db.CreateConnection();
        return BuildGelirRows(QueryGelirNets(con, from, to, includeSeven, excludeResultTransfers), includeSeven);
    }

    /// <summary>
    /// The local Group function closes over `running`, so each subtotal is cumulative from group A
    /// onward, not the sum of its own group. Example: 60 nets 100,000.00 and 61 nets -5,000.00, so
    /// the net sales row shows 95,000.00.
    /// </summary>
    private static List<ReportRow> BuildGelirRows(List<(string Code, string Name, long Net)> accounts, bool includeSeven)
    {
        var rows = new List<ReportRow>();
        decimal running = 0;

        void Group(string title, string prefix, string? subtotalTitle)
        {
            // StartsWith on a two-character prefix, so "60" picks 600 and 601 but not 6. Zero-net
            // accounts are left out.
            var items = accounts.Where(a => a.Code.StartsWith(prefix) && a.Net != 0).ToList();
            if (items.Count > 0)
            {
                rows.Add(new ReportRow { Name = title, IsHeader = true });
                foreach (var (code, name, net) in items)
                {
                    var amt = K(net);
                    rows.Add(new ReportRow { Code = code, Name = name, Amount = amt, Indent = 1 });
                    running += amt;
                }
            }
            // The subtotal row is written even when the group had no accounts, carrying the
            // running figure forward unchanged.
            if (subtotalTitle != null)
                rows.Add(new ReportRow { Name = subtotalTitle, Amount = running, IsTotal = true });
        }

        // 6'lı hesaplar
        Group("A. BRÜT SATIŞLAR", "60", null);
        // Groups must run in this order because each subtotal reads the running total built by the
        // groups before it.
        Group("B. SATIŞ İNDİRİMLERİ (-)", "61", "NET SATIŞLAR");
        Group("C. SATIŞLARIN MALİYETİ (-)", "62", "BRÜT SATIŞ KÂRI VEYA ZARARI");
        Group("D. FAALİYET GİDERLERİ (-)", "63", "FAALİYET KÂRI VEYA ZARARI");
        Group("E. DİĞER FAALİYETLERDEN OLAĞAN GELİR VE KÂRLAR", "64", null);
        Group("F. DİĞER FAALİYETLERDEN OLAĞAN GİDER VE ZARARLAR (-)", "65", null);
        Group("G. FİNANSMAN GİDERLERİ (-)", "66", "OLAĞAN KÂR VEYA ZARAR");
        Group("H. OLAĞANDIŞI GELİR VE KÂRLAR", "67", null);
        Group("I. OLAĞANDIŞI GİDER VE ZARARLAR (-)", "68", "DÖNEM KÂRI VEYA ZARARI");
        Group("J. DÖNEM KÂRI VERGİ VE DİĞER YASAL YÜKÜMLÜLÜK KARŞILIKLARI (-)", "69", "DÖNEM NET KÂRI VEYA ZARARI");

        // İsteğe bağlı: 7'li maliyet hesapları (bilgi amaçlı)
        if (includeSeven)
        {
            // The 7 accounts never touch `running`. Their sum is only added in the combined result
            // row below.
            var seven = accounts.Where(a => a.Code.StartsWith('7') && a.Net != 0).ToList();
            rows.Add(new ReportRow { Name = "" });
            rows.Add(new ReportRow { Name = "MALİYET HESAPLARI (7'Lİ) — BİLGİ AMAÇLI", IsHeader = true });
            if (seven.Count == 0)
            {
                rows.Add(new ReportRow { Name = "7'li hesaplarda bakiye yok (yansıtma yapılmış veya 7'li hesap kullanılmamış)", Indent = 1 });
            }
            else
            {
                decimal costTotal = 0;
                string? currentGroup = null;
                foreach (var (code, name, net) in seven)
                {
                    var g2 = code.Length >= 2 ? code[..2] : code;
                    if (g2 != currentGroup) { currentGroup = g2; rows.Add(new ReportRow { Code = g2, Name = Tdhp.GroupName(code), IsHeader = true, Indent = 1 }); }
                    var amt = K(net);
                    rows.Add(new ReportRow { Code = code, Name = name, Amount = amt, Indent = 2 });
                    costTotal += amt;
                }
                rows.Add(new ReportRow { Name = "7'Lİ HESAPLAR TOPLAMI (gider -)", Amount = costTotal, IsTotal = true, Indent = 1 });
                // Combined result: the cumulative total after group J plus the sum of the 7
                // accounts.
                rows.Add(new ReportRow { Name = "DÖNEM SONUCU (6 VE 7'Lİ HESAPLAR BİRLİKTE)", Amount = running + costTotal, IsTotal = true });
            }
        }

        // When no 6 account has a non-zero net, a hint row is appended even if other rows were
        // written.
        if (!accounts.Any(a => a.Code.StartsWith('6') && a.Net != 0))
            rows.Add(new ReportRow { Name = "6'lı gelir/gider hesaplarında hareket bulunamadı. Tarih aralığını kontrol edin; kapanış yapılmış defterlerde 'Kapanış/devir fişlerini hariç tut' seçeneğini açık tutun." });
        return rows;
    }

    /// <summary>Ay ay KDV özeti: 191 İndirilecek, 391 Hesaplanan, 360 Ödenecek KDV, Devreden (190).</summary>
    public List<KdvOzetRow> GetKdvAylikOzet(DateTime? from, DateTime? to)
    {
        var p = new DynamicParameters();
        // Only these four main accounts are read, and entries flagged IsClosing are skipped.
        var where = "WHERE e.IsClosing = 0 AND el.MainAccountId IN ('190','191','391','360')";
        if (from.HasValue) { where += " AND el.PostingDate >= @from"; p.Add("from", from.Value.ToString("yyyy-MM-dd")); }
        if (to.HasValue) { where += " AND el.PostingDate <= @to"; p.Add("to", to.Value.ToString("yyyy-MM-dd")); }
        // Each SUM takes one account and signs it to its own normal side: 191 and 190 as debit
        // minus credit, 391 and 360 as credit minus debit. A month appears only if one of these
        // accounts has lines in it.
        var sql = $"""
            SELECT substr(el.PostingDate, 1, 7) AS Month,
                   SUM(CASE WHEN el.MainAccountId = '191' THEN (CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END) ELSE 0 END) AS IndK,
                   SUM(CASE WHEN el.MainAccountId = '391' THEN (CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE -el.Amount END) ELSE 0 END) AS HesK,
                   SUM(CASE WHEN el.MainAccountId = '360' THEN (CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE -el.Amount END) ELSE 0 END) AS OdeK,
                   SUM(CASE WHEN el.MainAccountId = '190' THEN (CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END) ELSE 0 END) AS DevK
            FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId
            {where} GROUP BY Month ORDER BY Month
            """;
        using var con = _db.CreateConnection();
        // SUM returns integers here because every branch yields Amount or 0, so the dynamic values
        // cast to long. A month always has at least one matching line, so no sum is NULL.
        return con.Query(sql, p).Select(r => new KdvOzetRow
        {
            Month = (string)r.Month,
            Indirilecek = K((long)r.IndK),
            Hesaplanan = K((long)r.HesK),
            Odenecek = K((long)r.OdeK),
            Devreden = K((long)r.DevK)
        }).ToList();
    }

    /// <summary>Belirli KDV ana hesabının (191/391/360/190) hesap bazında kırılımı.</summary>
    public List<MizanRow> GetKdvKirilim(string mainAccount, DateTime? from, DateTime? to)
    {
        // Groups one main account by sub account, falling back to the main code, and splits each
        // net into one non-negative balance column as GetMizan does.
        var p = new DynamicParameters();
        p.Add("main", mainAccount);
        var where = "WHERE el.MainAccountId = @main AND e.IsClosing = 0";
        if (from.HasValue) { where += " AND el.PostingDate >= @from"; p.Add("from", from.Value.ToString("yyyy-MM-dd")); }
        if (to.HasValue) { where += " AND el.PostingDate <= @to"; p.Add("to", to.Value.ToString("yyyy-MM-dd")); }
        var key = "CASE WHEN el.SubAccountId <> '' THEN el.SubAccountId ELSE el.MainAccountId END";
        var name = "MAX(CASE WHEN el.SubAccountId <> '' THEN el.SubAccountName ELSE el.MainAccountName END)";
        var sql = $"""
            SELECT {key} AS Code, {name} AS Name,
                   SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE 0 END) AS DebitK,
                   SUM(CASE WHEN el.IsDebit = 0 THEN el.Amount ELSE 0 END) AS CreditK
            FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId
            {where} GROUP BY Code ORDER BY Code
            """;
        using var con = _db.CreateConnection();
        // Example: a sub account with 300.00 of debits and 120.00 of credits gives DebitBalance
        // 180.00 and CreditBalance 0.
        return con.Query<MizanRaw>(sql, p).Select(r =>
        {
            var d = K(r.DebitK);
            var c = K(r.CreditK);
            return new MizanRow
            {
                Code = r.Code, Name = r.Name, Debit = d, Credit = c,
                DebitBalance = d > c ? d - c : 0,
                CreditBalance = c > d ? c - d : 0
            };
        }).ToList();
    }
}
