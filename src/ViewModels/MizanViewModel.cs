/*
 * Loads trial balance rows from the main view model's query service into a bindable collection,
 * builds a totals summary, and hands the same rows to Excel, PDF and print output. Toggling the
 * sub-level, closing or monthly options reloads at once, while date changes wait for the Load
 * command or Refresh. Export headers and row arrays both follow MonthlyBreakdown, so they line up
 * only when the rows were loaded under the current flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

public partial class MizanViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;

    [ObservableProperty] private bool _subLevel;     // false = kebir
    [ObservableProperty] private bool _includeClosing;
    [ObservableProperty] private bool _monthlyBreakdown;
    [ObservableProperty] private DateTime? _dateFrom, _dateTo;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private MizanRow? _selectedRow;

    public ObservableCollection<MizanRow> Rows { get; } = new();

    public MizanViewModel(MainViewModel main) => _main = main;

    /// <summary>
    /// Sets the date range but clears the rows and summary instead of loading, so the grid stays
    /// empty until Load or Refresh runs.
    /// </summary>
    public void ApplyDefaultDates(DateTime? from, DateTime? to)
    {
        DateFrom = from; DateTo = to;
        Rows.Clear();
        Summary = "";
    }

    /// <summary>
    /// Each option change calls Load, so the grid always shows results for the current option set.
    /// </summary>
    partial void OnSubLevelChanged(bool value) => Load();

    partial void OnIncludeClosingChanged(bool value) => Load();

    partial void OnMonthlyBreakdownChanged(bool value) => Load();

    [RelayCommand]
    private void OpenMuavin()
    {
        if (SelectedRow != null) _main.OpenMuavinWindow(SelectedRow.Code);
    }

    /// <summary>Refresh data (date filters unchanged).</summary>
    public void Refresh() => Load();

    [RelayCommand]
    private void Load()
    {
        // Returns before clearing when no database is open, so any rows already shown stay on
        // screen.
        if (!_main.Db.IsOpen) return;
        Rows.Clear();
        var list = MonthlyBreakdown
            ? _main.Query.GetMizanByMonth(SubLevel, DateFrom, DateTo, IncludeClosing)
            : _main.Query.GetMizan(SubLevel, DateFrom, DateTo, IncludeClosing);
        foreach (var r in list) Rows.Add(r);
        // Totals come from the list just queried, so a monthly breakdown sums every month's rows
        // for each account.
        Summary = $"{list.Count:N0} satır   |   Borç: {list.Sum(r => r.Debit):N2}   Alacak: {list.Sum(r => r.Credit):N2}   " +
                  $"Borç Bakiye: {list.Sum(r => r.DebitBalance):N2}   Alacak Bakiye: {list.Sum(r => r.CreditBalance):N2}" +
                  (MonthlyBreakdown ? "   |   Aylık kırılım" : "");
    }

    private string ExportTitle => (SubLevel ? "Mizan (Alt Hesap)" : "Mizan (Kebir)") + (MonthlyBreakdown ? " — Aylık" : "");

    private string[] ExportHeaders =>
        MonthlyBreakdown
            ? new[] { "Ay", "Hesap Kodu", "Hesap Adı", "Borç", "Alacak", "Borç Bakiye", "Alacak Bakiye" }
            : new[] { "Hesap Kodu", "Hesap Adı", "Borç", "Alacak", "Borç Bakiye", "Alacak Bakiye" };

    /// <summary>
    /// Each array's column order must match ExportHeaders; the monthly layout adds Month as the
    /// first column.
    /// </summary>
    private IEnumerable<IReadOnlyList<object?>> ExportRows() => Rows.Select(r => MonthlyBreakdown
        ? (IReadOnlyList<object?>)new object?[] { r.Month, r.Code, r.Name, r.Debit, r.Credit, r.DebitBalance, r.CreditBalance }
        : (IReadOnlyList<object?>)new object?[] { r.Code, r.Name, r.Debit, r.Credit, r.DebitBalance, r.CreditBalance });

    [RelayCommand]
    private void ExportExcel() => ExcelExportService.Export(ExportTitle, ExportHeaders, ExportRows());

    [RelayCommand]
    private void ExportPdf() => PdfExportService.Preview(ExportTitle, _main.CompanyInfo, ExportHeaders, ExportRows());

    [RelayCommand]
    private void Print() => PrintHelper.PrintGrid(ExportTitle, _main.CompanyInfo, ExportHeaders, ExportRows());
}
