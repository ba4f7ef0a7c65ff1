/*
 * Runs a fixed set of ledger audits against the Entry and EntryLine tables in SQLite through
 * Dapper, and turns each irregularity it finds into an AuditFinding with a check name, a severity
 * (Hata, Uyarı or Bilgi), an entry reference and a Turkish description. RunAll calls the eight
 * checks in a fixed order and concatenates their lists. Each check opens and disposes its own
 * connection from the injected Database. The checks share no mutable state; they share only the
 * static regulating-account code sets and the per-check cap. Amounts are stored as integer
 * hundredths and divided by 100 only when formatted for display.
 */
using System.Globalization;
using EdefterGoruntuleyici.Models;
using Dapper;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Defter denetimi: otomatik bulgu sistemi. Hepsi SQLite üzerinden çalışır.
///
/// Bir denetimin üst sınırı MaxFindingsPerCheck — bazı defterlerde aynı
/// sorun yüzlerce fişte görülebilir; binlerce satırlık bir listede
/// kullanıcı nereden başlayacağını bilemez.
/// </summary>
public sealed class AuditService
{
    /// <summary>
    /// The cap counts per finding kind, not per call. CheckEntryNumberSequence applies it
    /// separately to non-numeric, duplicate and gap findings, so that method can return up to 900
    /// findings. CheckReverseBalances does not consult it, so its output is bounded by the number
    /// of main accounts.
    /// </summary>
    private const int MaxFindingsPerCheck = 300;

    /// <summary>
    /// Used only as a connection factory; every check opens its own connection with a using
    /// declaration, so none stays open between calls.
    /// </summary>
    private readonly Database _db;

    public AuditService(Database db)
    {
        _db = db;
    }

    /// <summary>Tüm denetimler — sırayla, hepsi SQLite üzerinden.</summary>
    public List<AuditFinding> RunAll()
    {
        // The order of the calls only sets the order of findings in the result; no check depends
        // on another's output.
        var all = new List<AuditFinding>();
        all.AddRange(CheckEntryNumberSequence());
        all.AddRange(CheckChronologicalOrder());
        all.AddRange(CheckUnbalancedEntries());
        all.AddRange(CheckReverseBalances());
        all.AddRange(CheckNegativeCash());
        all.AddRange(CheckDuplicateDocuments());
        all.AddRange(CheckWeekendEntries());
        all.AddRange(CheckPostingDateMismatch());
        return all;
    }

    /// <summary>
    /// Aktif sınıflarda alacak bakiyesi vermesi olağan olan düzenleyici hesaplar.
    /// </summary>
    private static readonly HashSet<string> AktifDuzenleyici = new(StringComparer.Ordinal)
    {
        "103", "119", "122", "129", "137", "139", "158", "199",
        "222", "229", "237", "239", "241", "243", "244", "246", "247", "249",
        "257", "268", "278", "298", "299",
    };

    /// <summary>
    /// Pasif sınıflarda borç bakiyesi vermesi olağan olan düzenleyici hesaplar.
    /// </summary>
    private static readonly HashSet<string> PasifDuzenleyici = new(StringComparer.Ordinal)
    {
        "302", "308", "322", "337", "371", "402", "408", "422", "437", "501", "580", "591",
    };

    /// <summary>
    /// Fişlerin kronolojik sırası. Yevmiye numarasına göre ardışık iki fişte
    /// sonraki fişin tarihi öncekinden eskiyse defter tarih sırasında değildir.
    /// </summary>
    public List<AuditFinding> CheckChronologicalOrder()
    {
        var findings = new List<AuditFinding>();
        using var conn = _db.CreateConnection();

        // Sayıya çevrilemeyen ve tarihi bozuk fişler başka denetimlerin
        // (sıra no, tarih) konusu; burada ordinal sıra no'ysa ve tarihi iyi
        // ise sırayı sorgula.
        var entries = conn.Query<(long Id, string EntryNumber, string EntryDate)>(
                "SELECT Id, EntryNumber, EntryDate FROM Entry")
            .ToList()
            .Select(e =>
            {
                // A number such as "007" parses to 7 here. Entries whose number is not an integer
                // are dropped before sorting, so they cannot break the numeric order.
                bool okOrd = long.TryParse(e.EntryNumber, out var ord);
                // The date is parsed with the invariant culture. The time part, if any, takes part
                // in the comparison below. The original string is kept alongside for reference.
                bool okTarih = DateTime.TryParse(e.EntryDate, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var tarih);
                return (e.Id, e.EntryNumber, NumaraOk: okOrd, Ord: ord, TarihOk: okTarih, Tarih: tarih,
                    EntryDate: e.EntryDate);
            })
            .Where(e => e.NumaraOk && e.TarihOk)
            .OrderBy(e => e.Ord)
            .ToList();

        // Each entry is compared only with its immediate predecessor in numeric order. For
        // example, with numbers 1, 2, 3, 4 dated on days 1, 9, 3 and 4, only entry 3 is flagged;
        // entry 4 is later than entry 3 and passes. The loop stops once the cap is reached.
        for (int i = 1; i < entries.Count && findings.Count < MaxFindingsPerCheck; i++)
        {
            var onceki = entries[i - 1];
            var mevcut = entries[i];
            // Equal dates pass. Entries that share the same number keep their query order here
            // because OrderBy is stable.
            if (mevcut.Tarih >= onceki.Tarih)
            {
                continue;
            }
            // The finding is attached to the later entry of the pair. Its Date is reformatted from
            // the parsed value, so it may differ in form from the stored string.
            findings.Add(new AuditFinding
            {
                Check = "Kayıt kronolojik sırası",
                Severity = "Uyarı",
                EntryId = mevcut.Id,
                EntryNumber = mevcut.EntryNumber,
                Date = mevcut.Tarih.ToString("yyyy-MM-dd"),
                Description =
                    $"Fiş {mevcut.EntryNumber} ({mevcut.Tarih:dd.MM.yyyy}) tarihi, önceki fiş " +
                    $"{onceki.EntryNumber} ({onceki.Tarih:dd.MM.yyyy}) tarihinden eski — kayıtlar tarih sırasında değil.",
            });
        }
        return findings;
    }

    /// <summary>
    /// Yevmiye sıra numarası sürekliliği — boşluk (atlanan numara), mükerrer
    /// numara ve sayısal olmayan numara.
    /// </summary>
    public List<AuditFinding> CheckEntryNumberSequence()
    {
        var findings = new List<AuditFinding>();
        using var conn = _db.CreateConnection();
        var entries = conn.Query<(long Id, string EntryNumber, string EntryDate)>(
                "SELECT Id, EntryNumber, EntryDate FROM Entry")
            .ToList()
            .Select(e =>
            {
                // Non-numeric numbers get Num 0, but they are filtered out before any sorting or
                // grouping, so that 0 never takes part in the duplicate or gap logic.
                bool sayisal = long.TryParse(e.EntryNumber, out _);
                long num = long.TryParse(e.EntryNumber, out var n) ? n : 0;
                return (e.Id, e.EntryDate, Sayisal: sayisal, Num: num, Raw: e.EntryNumber);
            })
            .ToList();

        // Non-numeric findings come first and keep the query order; at most 300 of them are
        // reported.
        foreach (var p in entries.Where(p => !p.Sayisal).Take(MaxFindingsPerCheck))
        {
            findings.Add(new AuditFinding
            {
                Check = "Yevmiye sıra numarası",
                Severity = "Uyarı",
                EntryId = p.Id,
                EntryNumber = p.Raw,
                Date = p.EntryDate,
                Description = $"Fiş numarası sayısal değil: '{p.Raw}'",
            });
        }

        // Sorting once here serves both passes below. Duplicates end up adjacent, and gaps become
        // differences between neighbours.
        var sirali = entries.Where(p => p.Sayisal).OrderBy(p => p.Num).ToList();

        // Groups come out in ascending number order, so when the cap applies, the lowest
        // duplicated numbers are reported. Because the key is the parsed value, "7" and "007"
        // count as the same number and are reported as "7". The first row of each group supplies
        // the Id and the date.
        foreach (var g in sirali.GroupBy(p => p.Num).Where(g => g.Count() > 1).Take(MaxFindingsPerCheck))
        {
            findings.Add(new AuditFinding
            {
                Check = "Yevmiye sıra numarası",
                Severity = "Hata",
                EntryId = g.First().Id,
                EntryNumber = g.Key.ToString(),
                Date = g.First().EntryDate,
                Description = $"Mükerrer yevmiye numarası: {g.Key} ({g.Count()} kez)",
            });
        }

        int atlananSayisi = 0;
        // Adjacent duplicates give mevcut == onceki and produce no gap. The counter caps only gap
        // findings, independently of the two lists above.
        for (int i = 1; i < sirali.Count && atlananSayisi < MaxFindingsPerCheck; i++)
        {
            var onceki = sirali[i - 1].Num;
            var mevcut = sirali[i].Num;
            if (mevcut > onceki + 1)
            {
                // For example, 7 followed by 10 gives fark 2 and the message "8 - 9 (2 adet)". 7
                // followed by 9 gives fark 1 and names only 8. The finding points at the entry
                // just after the gap.
                long fark = mevcut - onceki - 1;
                findings.Add(new AuditFinding
                {
                    Check = "Yevmiye sıra numarası",
                    Severity = "Uyarı",
                    EntryId = sirali[i].Id,
                    EntryNumber = sirali[i].Raw,
                    Date = sirali[i].EntryDate,
                    Description = fark == 1
                        ? $"Atlanan yevmiye numarası: {onceki + 1}"
                        : $"Atlanan yevmiye numaraları: {onceki + 1} - {mevcut - 1} ({fark} adet)",
                });
                atlananSayisi++;
            }
        }

        return findings;
    }

    /// <summary>Bir fişin borç ve alacaklarının eşit olmaması.</summary>
    public List<AuditFinding> CheckUnbalancedEntries()
    {
        using var conn = _db.CreateConnection();
        // DiffK is debits minus credits in hundredths, so a positive value means debit exceeds
        // credit. For example, 150000 debit and 149950 credit give 50, shown as 0.50 TL in the
        // current culture's number format. The inner join leaves out entries with no lines.
        // Sorting is on the date string, and the SQL LIMIT applies the cap.
        return conn.Query<(long Id, string EntryNumber, string EntryDate, long DiffK)>(
                "SELECT e.Id, e.EntryNumber, e.EntryDate,\n" +
                "       SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END) AS DiffK\n" +
                "FROM Entry e JOIN EntryLine el ON el.EntryId = e.Id\n" +
                "GROUP BY e.Id HAVING DiffK <> 0\n" +
                "ORDER BY e.EntryDate LIMIT @limit",
                new { limit = MaxFindingsPerCheck })
            .Select(r => new AuditFinding
            {
                Check = "Borç-alacak dengesi",
                Severity = "Hata",
                EntryId = r.Id,
                EntryNumber = r.EntryNumber,
                Date = r.EntryDate,
                Description = $"Fişte borç-alacak farkı: {r.DiffK / 100m:N2} TL",
            })
            .ToList();
    }

    /// <summary>
    /// Ters bakiye — aktif (1, 2) sınıf hesabın alacak, pasif (3, 4, 5) sınıf
    /// hesabın borç bakiyesi vermesi. Kapanış fişleri hesaba katılmaz;
    /// düzenleyici hesaplar denetimden çıkarılır.
    /// </summary>
    public List<AuditFinding> CheckReverseBalances()
    {
        using var conn = _db.CreateConnection();
        // Net is debit minus credit over all non-closing entries, summed per main account, so a
        // positive value is a debit balance. MAX picks one name when lines carry different names.
        // The unaliased columns reach the tuple by position.
        var rows = conn.Query<(string MainId, string MainName, long NetK)>(
            "SELECT el.MainAccountId, MAX(el.MainAccountName),\n" +
            "       SUM(CASE WHEN el.IsDebit = 1 THEN el.Amount ELSE -el.Amount END)\n" +
            "FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId\n" +
            "WHERE e.IsClosing = 0 GROUP BY el.MainAccountId")
            .ToList();

        // The finding carries the account code in EntryNumber and leaves EntryId at its default
        // with an empty Date, because it refers to an account total rather than to one entry.
        AuditFinding Reverse(string code, string name, long netK, string yon) => new()
        {
            Check = "Ters bakiye",
            Severity = "Uyarı",
            EntryNumber = code,
            Date = "",
            Description = $"{code} {name}: {Math.Abs(netK) / 100m:N2} TL {yon} bakiyesi veriyor",
        };

        var findings = new List<AuditFinding>();
        foreach (var (mainId, mainName, netK) in rows)
        {
            // Accounts whose net balance is exactly zero cannot be reversed, so they are skipped
            // along with empty codes.
            if (mainId.Length == 0 || netK == 0)
            {
                continue;
            }
            // The regulating-account sets hold three-character codes, so a detailed code such as
            // "257.01" is matched by its "257" prefix. Codes shorter than three characters are
            // compared whole.
            var k = mainId.Length >= 3 ? mainId[..3] : mainId;
            // The when clause applies to the whole or-pattern. Only classes 1 to 5 are examined;
            // codes starting with any other character fall through without a finding.
            switch (mainId[0])
            {
                case '1' or '2' when netK < 0 && !AktifDuzenleyici.Contains(k):
                    findings.Add(Reverse(mainId, mainName, netK, "alacak"));
                    break;
                case '3' or '4' or '5' when netK > 0 && !PasifDuzenleyici.Contains(k):
                    findings.Add(Reverse(mainId, mainName, netK, "borç"));
                    break;
            }
        }
        return findings;
    }

    /// <summary>
    /// Kasa (100) negatif bakiye — her kasa hesabı için fiş sırasıyla yürüyen
    /// bakiye; negatife düştüğü her an bir kez işaretlenir.
    /// </summary>
    public List<AuditFinding> CheckNegativeCash()
    {
        var findings = new List<AuditFinding>();
        using var conn = _db.CreateConnection();
        // Lines with a sub-account use its code and name; other lines fall back to the main
        // account. The ORDER BY keeps each AccountKey contiguous, which the reset below relies on.
        // Within a key it orders lines by date, then numeric entry number, then line number.
        var lines = conn.Query<(string AccountKey, string AccountId, string AccountName, long EntryId, string Number, string Date, long Amount, long IsDebit)>(
                "SELECT el.AccountKey,\n" +
                "       CASE WHEN el.SubAccountId <> '' THEN el.SubAccountId ELSE el.MainAccountId END AS Code,\n" +
                "       CASE WHEN el.SubAccountName <> '' THEN el.SubAccountName ELSE el.MainAccountName END AS Name,\n" +
                "       e.Id AS EntryId, e.EntryNumber AS Number, e.EntryDate AS Date,\n" +
                "       el.Amount, el.IsDebit\n" +
                "FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId\n" +
                "WHERE el.MainAccountId = '100'\n" +
                "ORDER BY el.AccountKey, e.EntryDate, CAST(e.EntryNumber AS INTEGER), el.LineNumber")
            .ToList();

        string aktifKasa = "";
        decimal bakiye = 0;
        bool hataVar = false;
        foreach (var r in lines)
        {
            // When the key changes, the running balance and the flag restart for the next cash
            // account. This is correct only because the query groups keys together.
            if (r.AccountKey != aktifKasa)
            {
                aktifKasa = r.AccountKey;
                bakiye = 0;
                hataVar = false;
            }
            // The balance is updated after every line, not after every entry. A credit line that
            // comes before its matching debit line in the same entry can therefore push the
            // balance below zero briefly and be flagged.
            bakiye += (r.IsDebit == 1 ? r.Amount : -r.Amount) / 100m;
            // Negatife ilk düşüş işaretlenir; bakiye negatif kaldıkça aynı
            // kasa için yeni bulgu eklenmez.
            if (bakiye < -0.005m && !hataVar && findings.Count < MaxFindingsPerCheck)
            {
                findings.Add(new AuditFinding
                {
                    Check = "Kasa negatif bakiye",
                    Severity = "Hata",
                    EntryId = r.EntryId,
                    EntryNumber = r.Number,
                    Date = r.Date,
                    Description =
                        $"{r.AccountId} {r.AccountName}: {r.Date} itibarıyla kasa bakiyesi {bakiye:N2} TL'ye (negatif) düştü (fiş {r.Number}).",
                });
            }
            // The flag follows the current balance, so a recovery re-arms it. For example, +100,
            // -150 (flagged at -50), +20 (-30, not flagged), +40 (10, re-armed), -20 (-10, flagged
            // again).
            hataVar = bakiye < -0.005m;
        }
        return findings;
    }

    /// <summary>
    /// Aynı belge numarası ve tarihi, aynı hesap kümesiyle birden çok farklı
    /// fişte geçiyorsa (aynı belgeyi iki kez kaydetmek gibi) bilgi bulgusu.
    /// </summary>
    public List<AuditFinding> CheckDuplicateDocuments()
    {
        using var conn = _db.CreateConnection();
        // DISTINCT leaves one row per document number, document date and entry, even if the same
        // document appears on several lines of one entry. Only the three listed document types are
        // considered.
        var rows = conn.Query<(string DocNo, string DocDate, long EntryId, string Number)>(
                "SELECT DISTINCT el.DocumentNumber AS DocNo, el.DocumentDate AS DocDate,\n" +
                "       e.Id AS EntryId, e.EntryNumber AS Number\n" +
                "FROM EntryLine el JOIN Entry e ON e.Id = el.EntryId\n" +
                "WHERE el.DocumentNumber <> '' AND el.DocumentType IN ('invoice', 'check', 'voucher')")
            .ToList();

        // This collects the account codes of every line, not just the document lines, in each
        // entry that has at least one qualifying document line. Every entry in rows is covered by
        // this set.
        var codes = conn.Query<(long EntryId, string Code)>(
                "SELECT DISTINCT el.EntryId AS EntryId,\n" +
                "       CASE WHEN el.SubAccountId <> '' THEN el.SubAccountId ELSE el.MainAccountId END AS Code\n" +
                "FROM EntryLine el\n" +
                "WHERE EXISTS (\n" +
                "    SELECT 1 FROM EntryLine d\n" +
                "    WHERE d.EntryId = el.EntryId AND d.DocumentNumber <> ''\n" +
                "      AND d.DocumentType IN ('invoice', 'check', 'voucher'))")
            .ToList();

        // Fiş başına hesap kümesi imzası: sıralı hesap kodlarının birleşimi.
        var signatures = codes
            .GroupBy(x => x.EntryId)
            .ToDictionary(
                g => g.Key,
                g => string.Join("|", g.Select(x => x.Code).OrderBy(c => c, StringComparer.Ordinal)));

        var findings = new List<AuditFinding>();
        // Entries are grouped only when the document number, the document date and the full
        // account set all match. For example, invoice A1 with the same date in entries 12 and 40,
        // both touching 153, 191 and 320.01, gives the signature "153|191|320.01" and one finding
        // listing "12, 40". If entry 40 also touched another account, the signatures would differ
        // and nothing would be reported.
        var gruplar = rows
            .GroupBy(r => (r.DocNo, r.DocDate,
                Signature: signatures.TryGetValue(r.EntryId, out var sig) ? sig : ""))
            .Select(g => new
            {
                g.Key.DocNo,
                g.Key.DocDate,
                Entries = g.Select(x => (x.EntryId, x.Number)).Distinct().ToList(),
            })
            .Where(g => g.Entries.Count > 1)
            .OrderByDescending(g => g.Entries.Count);

        // Groups are visited from the most repeated document down, so the cap keeps the largest
        // groups. EntryNumber is left empty because the finding spans several entries; EntryId is
        // the first entry listed.
        foreach (var g in gruplar)
        {
            if (findings.Count >= MaxFindingsPerCheck)
            {
                break;
            }
            var fisNumaralari = string.Join(", ", g.Entries.Select(e => e.Number));
            findings.Add(new AuditFinding
            {
                Check = "Mükerrer belge",
                Severity = "Bilgi",
                EntryId = g.Entries[0].EntryId,
                EntryNumber = "",
                Date = g.DocDate,
                Description =
                    $"'{g.DocNo}' numaralı belge, aynı hesaplarla {g.Entries.Count} farklı fişte geçiyor (fişler: {fisNumaralari})",
            });
        }
        return findings;
    }

    /// <summary>
    /// Cumartesi/pazar tarihli fiş — bilgi seviyesinde bulgu.
    /// </summary>
    public List<AuditFinding> CheckWeekendEntries()
    {
        using var conn = _db.CreateConnection();
        var entries = conn.Query<(long Id, string EntryNumber, string EntryDate, string Comment)>(
                "SELECT Id, EntryNumber, EntryDate, Comment FROM Entry")
            .ToList();

        var findings = new List<AuditFinding>();
        foreach (var (id, number, dateStr, comment) in entries)
        {
            if (findings.Count >= MaxFindingsPerCheck)
            {
                break;
            }
            // Dates that fail invariant parsing are skipped silently. The finding keeps the
            // original date string.
            if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
            {
                continue;
            }
            var day = date.DayOfWeek;
            if (day != DayOfWeek.Saturday && day != DayOfWeek.Sunday)
            {
                continue;
            }
            findings.Add(new AuditFinding
            {
                Check = "Hafta sonu fişi",
                Severity = "Bilgi",
                EntryId = id,
                EntryNumber = number,
                Date = dateStr,
                Description =
                    (day == DayOfWeek.Saturday ? "Cumartesi" : "Pazar") + " tarihli fiş" +
                    (string.IsNullOrWhiteSpace(comment) ? "" : ": " + Truncate(comment, 80)),
            });
        }
        return findings;
    }

    /// <summary>
    /// Bir fişin satırlarındaki kayıt tarihi, fişin kendi tarihinden farklı —
    /// bilgi seviyesinde bulgu.
    /// </summary>
    public List<AuditFinding> CheckPostingDateMismatch()
    {
        using var conn = _db.CreateConnection();
        // Only lines with a non-empty posting date that differs from the entry date are joined and
        // counted. COUNT(*) is therefore the number of mismatching lines, not all lines. The
        // comparison is on raw strings, so the same day written in another format also counts as a
        // mismatch. GROUP_CONCAT lists the distinct differing dates separated by commas.
        return conn.Query<(long Id, string EntryNumber, string EntryDate, long Rows, string Tarihler)>(
                "SELECT e.Id, e.EntryNumber, e.EntryDate, COUNT(*),\n" +
                "       GROUP_CONCAT(DISTINCT el.PostingDate)\n" +
                "FROM Entry e JOIN EntryLine el ON el.EntryId = e.Id\n" +
                "WHERE el.PostingDate <> '' AND el.PostingDate <> e.EntryDate\n" +
                "GROUP BY e.Id ORDER BY e.EntryDate LIMIT @limit",
                new { limit = MaxFindingsPerCheck })
            .Select(r => new AuditFinding
            {
                Check = "Tarih uyumsuzluğu",
                Severity = "Bilgi",
                EntryId = r.Id,
                EntryNumber = r.EntryNumber,
                Date = r.EntryDate,
                Description =
                    $"{r.Rows} satırın kayıt tarihi fiş tarihinden farklı (satır tarihleri: {Truncate(r.Tarihler, 60)})",
            })
            .ToList();
    }

    /// <summary>
    /// The result can be up to len + 3 characters long. For example, an 85-character comment with
    /// len 80 becomes its first 80 characters followed by "...". Strings at or under len are
    /// returned unchanged.
    /// </summary>
    private static string Truncate(string s, int len)
        => s.Length > len ? s[..len] + "..." : s;
}
