/*
 * Compares the open e-ledger database (period 1) with a second database file (period 2) in one of
 * three report layouts, keyed by ReportType. Databases lists candidate files, leaving out the open
 * one. Selecting a database, changing the report type or toggling OnlyDifferences each rerun Load
 * through the generated change hooks. Load fills Rows and Summary, and the export commands reuse
 * those rows and the period labels, so they export whatever Load last produced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;
using Microsoft.Win32;

namespace EdefterGoruntuleyici.ViewModels;

public partial class KarsilastirmaViewModel(MainViewModel main) : ObservableObject, IRefreshable
{
    public ObservableCollection<CompareRow> Rows { get; } = new();
    public ObservableCollection<FirmaDbInfo> Databases { get; } = new();

    [ObservableProperty] private FirmaDbInfo? _selectedDb2;
    [ObservableProperty] private string _reportType = "mizan";
    [ObservableProperty] private bool _onlyDifferences;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _period1Label = "Dönem 1 (açık veritabanı)";
    [ObservableProperty] private string _period2Label = "Dönem 2";

    /// <summary>
    /// Refresh rebuilds only the database list; Load runs afterwards only if reselection changes
    /// SelectedDb2.
    /// </summary>
    public void Refresh() => LoadDatabases();

    partial void OnSelectedDb2Changed(FirmaDbInfo? value) => Load();
    partial void OnReportTypeChanged(string value) => Load();
    partial void OnOnlyDifferencesChanged(bool value) => Load();

    [RelayCommand]
    private void SetReportType(string type) => ReportType = type;

    private void LoadDatabases()
    {
        // The path is kept before clearing so the selection can be matched again by path,
        // case-insensitively; if the file is no longer listed, SelectedDb2 becomes null and Load
        // shows the prompt.
        var current = SelectedDb2?.Path;
        Databases.Clear();
        // The open database is filtered out so period 1 is never compared with itself.
        foreach (var d in DbCatalog.Scan(main.Settings.RecentDatabases)
                     .Where(f => !string.Equals(f.Path, main.Db.Path, StringComparison.OrdinalIgnoreCase)))
            Databases.Add(d);
        if (current is not null)
            SelectedDb2 = Databases.FirstOrDefault(f => string.Equals(f.Path, current, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private void BrowseDb2()
    {
        var dlg = new OpenFileDialog { Filter = "E-Defter Veritabanı (*.db)|*.db", InitialDirectory = Database.DefaultFolder };
        if (dlg.ShowDialog() != true) return;
        // An existing entry is reused so the same file is not listed twice. If Scan does not
        // accept the file, or it is the open database (period 1), nothing changes.
        if (string.Equals(dlg.FileName, main.Db.Path, StringComparison.OrdinalIgnoreCase)) return;
        var f = Databases.FirstOrDefault(x => string.Equals(x.Path, dlg.FileName, StringComparison.OrdinalIgnoreCase));
        if (f is null)
        {
            // Only the chosen file is scanned, and the result is matched by path again.
            f = DbCatalog.Scan([dlg.FileName]).FirstOrDefault(x => string.Equals(x.Path, dlg.FileName, StringComparison.OrdinalIgnoreCase));
            if (f is null) return;
            Databases.Add(f);
        }
        SelectedDb2 = f;
    }

    [RelayCommand]
    private void Load()
    {
        // With no open database the summary is blank; with no second database it asks for one.
        if (!main.Db.IsOpen || SelectedDb2 is null)
        {
            Rows.Clear();
            Summary = SelectedDb2 is null ? "Karşılaştırılacak ikinci dönemi (veritabanını) seçin." : "";
            return;
        }
        try
        {
            var path2 = SelectedDb2.Path;
            Period1Label = "Dönem 1: " + Path.GetFileNameWithoutExtension(main.Db.Path);
            Period2Label = "Dönem 2: " + Path.GetFileNameWithoutExtension(path2);
            // For "gelir" both sides are read by file path, while the other keys read period 1
            // through main.Query; any unknown key falls back to the mizan comparison.
            List<CompareRow> rows = ReportType switch
            {
                "bilanco" => CompareService.CompareBilanco(main.Query.GetKebirBalances(), QueryService.GetKebirBalancesFrom(path2)),
                "gelir" => CompareService.CompareGelir(
                    QueryService.GetGelirNetsFrom(main.Db.Path), QueryService.GetGelirNetsFrom(path2)),
                _ => CompareService.CompareMizan(main.Query.GetKebirBalances(), QueryService.GetKebirBalancesFrom(path2)),
            };
            Rows.Clear();
            foreach (var r in rows)
            {
                // With OnlyDifferences, headers and totals always stay; a named row is dropped
                // when Fark is null or zero. For example, Fark 0m is skipped and Fark 125.50m is
                // kept.
                if (OnlyDifferences && !r.IsHeader && !r.IsTotal && (r.Fark is null || r.Fark == 0m) && !string.IsNullOrEmpty(r.Name)) continue;
                // Unnamed rows are also dropped under the filter.
                if (OnlyDifferences && !r.IsHeader && !r.IsTotal && string.IsNullOrEmpty(r.Name)) continue;
                Rows.Add(r);
            }
            // The item count leaves out headers, totals and unnamed rows.
            Summary = $"{Rows.Count(r => !r.IsHeader && !r.IsTotal && r.Name != ""):N0} kalem   |   " +
                      $"{Period1Label}   •   {Period2Label}   |   Fark = Dönem 1 - Dönem 2" +
                      (OnlyDifferences ? "   |   Yalnızca farklar" : "");
        }
        catch (Exception ex)
        {
            // If a read throws before Rows.Clear, the previous rows stay on screen.
            System.Windows.MessageBox.Show("Karşılaştırma yapılamadı: " + ex.Message, "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the same key fallback as Load, so the title matches the rows.
    /// </summary>
    private string ReportTitle => ReportType switch
    {
        "bilanco" => "Karşılaştırmalı Bilanço",
        "gelir" => "Karşılaştırmalı Gelir Tablosu",
        _ => "Karşılaştırmalı Mizan",
    };

    private (IReadOnlyList<string> Headers, IEnumerable<IReadOnlyList<object?>> Rows) ExportData()
    {
        var headers = new[] { "Kod", "Hesap / Grup", Period1Label, Period2Label, "Fark", "Fark %" };
        // Each indent level adds four spaces, so Indent 2 gives eight. The rows are built lazily,
        // when the export service enumerates them.
        var rows = Rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.Code, new string(' ', r.Indent * 4) + r.Name, r.Amount1, r.Amount2, r.Fark, r.FarkYuzde });
        return (headers, rows);
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var (h, r) = ExportData();
        ExcelExportService.Export(ReportTitle, h, r);
    }

    [RelayCommand]
    private void ExportPdf()
    {
        var (h, r) = ExportData();
        PdfExportService.Preview(ReportTitle, main.CompanyInfo, h, r);
    }
}
