/*
 * Keeps the path of one SQLite file, chosen per tax number and year under a folder in Documents,
 * and creates or upgrades that file's schema on demand. Open records the path and then builds the
 * schema. Every caller gets its own newly opened connection from CreateConnection, and no
 * connection is held between calls. EnsureSchema first runs the CREATE statements and then the
 * column migrations, so files written with an older schema gain the newer columns in place.
 */
using System.IO;
using Dapper;
using EdefterGoruntuleyici.Models;
using Microsoft.Data.Sqlite;

namespace EdefterGoruntuleyici.Services;

public sealed class Database
{
    /// <summary>
    /// Null means no database is open. Only Open and Close change it, and IsOpen and the instance
    /// CreateConnection depend on it.
    /// </summary>
    public string? Path { get; private set; }

    public bool IsOpen => Path != null;

    public static string DefaultFolder
    {
        get
        {
            // The directory is created on every read, so callers can enumerate or write into it
            // without checking that it exists first.
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "EdefterGoruntuleyici");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// For example, vkn "123" and year "2024" give "123-2024.db" inside DefaultFolder; neither part
    /// is checked.
    /// </summary>
    public static string GetDbPath(string vkn, string year)
        => System.IO.Path.Combine(DefaultFolder, $"{vkn}-{year}.db");

    public void Open(string path)
    {
        // Path is set before EnsureSchema because EnsureSchema opens its connection through the
        // instance CreateConnection, which throws while Path is null.
        Path = path;
        EnsureSchema();
    }

    /// <summary>
    /// Only the path is cleared, because connections are owned and disposed by whoever asked for
    /// them.
    /// </summary>
    public void Close() => Path = null;

    public SqliteConnection CreateConnection()
    {
        if (Path == null) throw new InvalidOperationException("Veritabanı açık değil.");
        return CreateConnection(Path);
    }

    public static SqliteConnection CreateConnection(string path)
    {
        // ReadWriteCreate creates the file when it does not exist yet, so opening a new path
        // yields an empty database.
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate };
        // Each call opens a separate connection that the caller must dispose; the command below is
        // disposed, but the connection is returned open.
        var con = new SqliteConnection(csb.ToString());
        con.Open();
        using var cmd = con.CreateCommand();
        // WAL journal mode is stored in the database file itself, while the synchronous setting
        // applies per connection, which is why both are issued on every open.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        cmd.ExecuteNonQuery();
        return con;
    }

    /// <summary>
    /// IF NOT EXISTS on every table and index lets this run against new and existing files alike.
    /// Money columns are INTEGER, SignatureOk defaults to -1, and FileName is UNIQUE in LedgerFile
    /// and Berat, so a second row with the same file name is rejected.
    /// </summary>
    private const string Schema = @"CREATE TABLE IF NOT EXISTS Company (
    Id INTEGER PRIMARY KEY,
    Vkn TEXT NOT NULL,
    Title TEXT NOT NULL DEFAULT '',
    Address TEXT NOT NULL DEFAULT '',
    FiscalStart TEXT NOT NULL DEFAULT '',
    FiscalEnd TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS LedgerFile (
    Id INTEGER PRIMARY KEY,
    FileName TEXT NOT NULL UNIQUE,
    Month TEXT NOT NULL,
    PartNo TEXT NOT NULL,
    Hash TEXT NOT NULL,
    EntryCount INTEGER NOT NULL,
    TotalDebit INTEGER NOT NULL,
    TotalCredit INTEGER NOT NULL,
    ImportedAt TEXT NOT NULL,
    Creator TEXT NOT NULL DEFAULT '',
    SourceApplication TEXT NOT NULL DEFAULT '',
    UniqueId TEXT NOT NULL DEFAULT '',
    PeriodStart TEXT NOT NULL DEFAULT '',
    PeriodEnd TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS Entry (
    Id INTEGER PRIMARY KEY,
    FileId INTEGER NOT NULL REFERENCES LedgerFile(Id) ON DELETE CASCADE,
    Month TEXT NOT NULL,
    EntryNumber TEXT NOT NULL,
    EntryDate TEXT NOT NULL,
    EnteredBy TEXT NOT NULL DEFAULT '',
    Comment TEXT NOT NULL DEFAULT '',
    TotalDebit INTEGER NOT NULL,
    TotalCredit INTEGER NOT NULL,
    SearchText TEXT NOT NULL DEFAULT '',
    IsClosing INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS EntryLine (
    Id INTEGER PRIMARY KEY,
    EntryId INTEGER NOT NULL REFERENCES Entry(Id) ON DELETE CASCADE,
    LineNumber INTEGER NOT NULL,
    MainAccountId TEXT NOT NULL,
    MainAccountName TEXT NOT NULL DEFAULT '',
    SubAccountId TEXT NOT NULL DEFAULT '',
    SubAccountName TEXT NOT NULL DEFAULT '',
    AccountKey TEXT NOT NULL,
    Amount INTEGER NOT NULL,
    IsDebit INTEGER NOT NULL,
    PostingDate TEXT NOT NULL,
    DocumentRef TEXT NOT NULL DEFAULT '',
    DocumentType TEXT NOT NULL DEFAULT '',
    DocumentTypeDesc TEXT NOT NULL DEFAULT '',
    DocumentNumber TEXT NOT NULL DEFAULT '',
    DocumentDate TEXT NOT NULL DEFAULT '',
    PaymentMethod TEXT NOT NULL DEFAULT '',
    Comment TEXT NOT NULL DEFAULT '',
    SearchText TEXT NOT NULL DEFAULT '',
    OriginalAmount INTEGER,
    OriginalCurrency TEXT NOT NULL DEFAULT '',
    ExchangeRate TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS Berat (
    Id INTEGER PRIMARY KEY,
    FileName TEXT NOT NULL UNIQUE,
    Month TEXT NOT NULL,
    Type TEXT NOT NULL,
    PartNo TEXT NOT NULL,
    GibSigningTime TEXT NOT NULL,
    Uuid TEXT NOT NULL DEFAULT '',
    DocNo TEXT NOT NULL DEFAULT '',
    MukellefSigningTime TEXT NOT NULL DEFAULT '',
    Hash TEXT NOT NULL,
    ImportedAt TEXT NOT NULL,
    SignatureOk INTEGER NOT NULL DEFAULT -1,
    SignerSubject TEXT NOT NULL DEFAULT '',
    SignatureDetail TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS AppSetting (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Entry_Number ON Entry(EntryNumber);
CREATE INDEX IF NOT EXISTS IX_Entry_Date ON Entry(EntryDate);
CREATE INDEX IF NOT EXISTS IX_Line_Entry ON EntryLine(EntryId);
CREATE INDEX IF NOT EXISTS IX_Line_AccountKey ON EntryLine(AccountKey);
CREATE INDEX IF NOT EXISTS IX_Line_Main ON EntryLine(MainAccountId);
CREATE INDEX IF NOT EXISTS IX_Line_Date ON EntryLine(PostingDate);";

    private void EnsureSchema()
    {
        // The connection is only needed while the schema is built, and it is disposed when the
        // method returns.
        using var con = CreateConnection();
        EnsureSchema(con);
    }

    // Ayrı açılan bağlantılar için şema hazırlığı
    public static void EnsureSchema(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        // Microsoft.Data.Sqlite runs each statement in a multi-statement CommandText, so all
        // tables and indexes are created by one call.
        cmd.CommandText = Schema;
        cmd.ExecuteNonQuery();
        // Migrations run after the CREATE statements because CREATE TABLE IF NOT EXISTS leaves an
        // older table untouched. On a new file every column is already present, so each migration
        // finds nothing to add.
        MigrateIsClosing(con);
        MigrateCurrencyColumns(con);
        MigrateBeratColumns(con);
        MigrateLedgerFileColumns(con);
    }

    // Eski dbler: LedgerFile üst veri sütunları
    private static void MigrateLedgerFileColumns(SqliteConnection con)
    {
        var cols = con.Query<string>("SELECT name FROM pragma_table_info('LedgerFile')").ToHashSet();
        if (!cols.Contains("Creator"))
            con.Execute("ALTER TABLE LedgerFile ADD COLUMN Creator TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("SourceApplication"))
            con.Execute("ALTER TABLE LedgerFile ADD COLUMN SourceApplication TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("UniqueId"))
            con.Execute("ALTER TABLE LedgerFile ADD COLUMN UniqueId TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("PeriodStart"))
            con.Execute("ALTER TABLE LedgerFile ADD COLUMN PeriodStart TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("PeriodEnd"))
            con.Execute("ALTER TABLE LedgerFile ADD COLUMN PeriodEnd TEXT NOT NULL DEFAULT ''");
    }

    // Eski dbler: Berat üst veri / imza kolonları
    private static void MigrateBeratColumns(SqliteConnection con)
    {
        var cols = con.Query<string>("SELECT name FROM pragma_table_info('Berat')").ToHashSet();
        if (!cols.Contains("Uuid"))
            con.Execute("ALTER TABLE Berat ADD COLUMN Uuid TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("DocNo"))
            con.Execute("ALTER TABLE Berat ADD COLUMN DocNo TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("MukellefSigningTime"))
            con.Execute("ALTER TABLE Berat ADD COLUMN MukellefSigningTime TEXT NOT NULL DEFAULT ''");
        // The -1 default also fills existing Berat rows, which matches the default used for new
        // rows in Schema.
        if (!cols.Contains("SignatureOk"))
            con.Execute("ALTER TABLE Berat ADD COLUMN SignatureOk INTEGER NOT NULL DEFAULT -1");
        if (!cols.Contains("SignerSubject"))
            con.Execute("ALTER TABLE Berat ADD COLUMN SignerSubject TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("SignatureDetail"))
            con.Execute("ALTER TABLE Berat ADD COLUMN SignatureDetail TEXT NOT NULL DEFAULT ''");
    }

    // Eski dbler: EntryLine doviz kolonlari
    private static void MigrateCurrencyColumns(SqliteConnection con)
    {
        var cols = con.Query<string>("SELECT name FROM pragma_table_info('EntryLine')").ToHashSet();
        // OriginalAmount has no NOT NULL, so rows that already exist get NULL here rather than a
        // default.
        if (!cols.Contains("OriginalAmount"))
            con.Execute("ALTER TABLE EntryLine ADD COLUMN OriginalAmount INTEGER");
        if (!cols.Contains("OriginalCurrency"))
            con.Execute("ALTER TABLE EntryLine ADD COLUMN OriginalCurrency TEXT NOT NULL DEFAULT ''");
        if (!cols.Contains("ExchangeRate"))
            con.Execute("ALTER TABLE EntryLine ADD COLUMN ExchangeRate TEXT NOT NULL DEFAULT ''");
    }

    // Eski dbler: IsClosing kolonu sonradan eklendi - yoksa ekle, şerh içeriğinden doldur
    private static void MigrateIsClosing(SqliteConnection con)
    {
        var cols = con.Query<string>("SELECT name FROM pragma_table_info('Entry')").ToHashSet();
        // The early return means the backfill below runs only once, when the column is first
        // added. Rows inserted later keep 0 unless they are written with a value.
        if (cols.Contains("IsClosing")) return;
        con.Execute("ALTER TABLE Entry ADD COLUMN IsClosing INTEGER NOT NULL DEFAULT 0");
        // The matching ids are collected into a list before any UPDATE runs, so the reading of
        // Entry is finished before the same connection writes to it.
        var rows = con.Query<(long Id, string Comment)>("SELECT Id, Comment FROM Entry");
        foreach (var id in rows.Where(e => IsClosingComment(e.Comment)).Select(e => e.Id).ToList())
            con.Execute("UPDATE Entry SET IsClosing = 1 WHERE Id = @id", new { id });
    }

    // Şerhi KAPANIS ile başlayan kayıt kapanış kaydıdır
    public static bool IsClosingComment(string comment)
        => TextUtil.Fold(comment).TrimStart().StartsWith("KAPANIS");
}
