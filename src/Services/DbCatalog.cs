/*
 * Lists the database files in the default folder together with any extra paths and reads a short
 * summary from each one. Files that fail to read stay in the list with a placeholder title. The
 * result is sorted by title and then by year, newest first.
 */
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.Services;

public static class DbCatalog
{
    public static List<FirmaDbInfo> Scan(IEnumerable<string>? extraPaths = null)
    {
        // Duplicates are removed by comparing path strings without regard to case, and File.Exists
        // drops extra paths that are not present.
        var paths = Directory.EnumerateFiles(Database.DefaultFolder, "*.db")
            .Concat(extraPaths ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(File.Exists);
        var list = new List<FirmaDbInfo>();
        foreach (var p in paths)
        {
            var info = new FirmaDbInfo { Path = p, FileName = Path.GetFileName(p) };
            try
            {
                // Opening goes through Database.CreateConnection, so each scanned file gets the
                // WAL setting but no schema check. A file that lacks these tables throws and ends
                // up in the catch.
                using var con = Database.CreateConnection(p);
                var co = con.QueryFirstOrDefault<CompanyRow>("SELECT * FROM Company LIMIT 1");
                // If Company has no row, Vkn and Title keep the defaults of FirmaDbInfo.
                if (co != null) { info.Vkn = co.Vkn; info.Title = co.Title; }
                info.Year = ParseYearFromFileName(info.FileName);
                // MAX over an empty LedgerFile returns NULL, which becomes "".
                info.LastImport = con.ExecuteScalar<string>("SELECT MAX(ImportedAt) FROM LedgerFile") ?? "";
                info.EntryCount = con.ExecuteScalar<long>("SELECT COUNT(*) FROM Entry");
            }
            catch
            {
                // Any exception lands here, and fields assigned before the failing query keep
                // their values.
                info.Title = "(okunamadı)";
            }
            list.Add(info);
        }
        return list.OrderBy(f => f.Title).ThenByDescending(f => f.Year).ToList();
    }

    // Yeni şema: {vkn}-{yıl}.db; eski: {vkn}.db -> bilinmiyor
    private static string ParseYearFromFileName(string fileName)
    {
        var nameNoExt = Path.GetFileNameWithoutExtension(fileName);
        var di = nameNoExt.LastIndexOf('-');
        // "123-2024.db" gives "2024", "a-b-2024.db" gives "2024" from the last hyphen, while
        // "123.db" and "123-.db" both give "".
        return di < 0 || di + 1 >= nameNoExt.Length ? "" : nameNoExt[(di + 1)..];
    }
}
