/*
 * Builds income-statement rows for a date range through _main.Query and shows them in Rows. The
 * summary takes the period's net figure from the row carrying that name. The two toggles are
 * passed to the query, and each one reloads as soon as it changes. The Excel, PDF and print
 * commands all read the currently loaded Rows and share one title and header set. A selected row
 * that has a code opens its subsidiary-ledger window.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

public partial class GelirTablosuViewModel : ObservableObject, IRefreshable
{
    private const string Title = "Gelir Tablosu";
    private static readonly string[] Headers = { "Kod", "Kalem", "Tutar" };

    private readonly MainViewModel _main;
    public ObservableCollection<ReportRow> Rows { get; } = new();
    [ObservableProperty] private DateTime? _dateFrom, _dateTo;
    [ObservableProperty] private bool _includeSeven;
    /// <summary>
    /// On by default, so the first Load already excludes transfers and the summary carries the
    /// exclusion note.
    /// </summary>
    [ObservableProperty] private bool _excludeResultTransfers = true;
    [ObservableProperty] private ReportRow? _selectedRow;
    [ObservableProperty] private string _summary = "";

    public GelirTablosuViewModel(MainViewModel main) { _main = main; }

    /// <summary>
    /// Clears results without querying, so rows for the old range are not shown; Load brings the
    /// new ones.
    /// </summary>
    public void ApplyDefaultDates(DateTime? from, DateTime? to)
    {
        DateFrom = from; DateTo = to;
        Rows.Clear();
        Summary = "";
    }

    /// <summary>Both toggles reload at once; date changes take effect on the next Load.</summary>
    partial void OnIncludeSevenChanged(bool value) => Load();

    partial void OnExcludeResultTransfersChanged(bool value) => Load();

    [RelayCommand]
    private void OpenMuavin()
    {
        // Rows without a code cannot open a ledger and are ignored.
        if (SelectedRow != null && !string.IsNullOrWhiteSpace(SelectedRow.Code))
            _main.OpenMuavinWindow(SelectedRow.Code);
    }

    public void Refresh() => Load();

    [RelayCommand]
    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        Rows.Clear();
        var rows = _main.Query.GetGelirTablosu(DateFrom, DateTo, IncludeSeven, ExcludeResultTransfers);
        foreach (var r in rows) Rows.Add(r);
        // The last row with exactly this name supplies the figure; if there is none, the summary
        // shows 0.00.
        var net = rows.LastOrDefault(r => r.Name == "DÖNEM NET KÂRI VEYA ZARARI")?.Amount ?? 0m;
        Summary = $"Dönem net kârı / zararı: {net:N2}" + (ExcludeResultTransfers ? "   |   Yansıtma/devir fişleri hariç" : "");
    }

    private IEnumerable<IReadOnlyList<object?>> ExportRows()
        => Rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.Code, new string(' ', r.Indent * 4) + r.Name, r.Amount });

    [RelayCommand]
    private void ExportExcel() => ExcelExportService.Export(Title, Headers, ExportRows());

    [RelayCommand]
    private void ExportPdf() => PdfExportService.Preview(Title, _main.CompanyInfo, Headers, ExportRows());

    [RelayCommand]
    private void Print() => PrintHelper.PrintGrid(Title, _main.CompanyInfo, Headers, ExportRows());
}
