/*
 * Builds a balance-sheet report. Load fetches rows plus aktif and pasif totals as of AsOfDate from
 * the main view model's query service, fills Rows and writes a summary line. ApplyDefaultDates
 * resets the date and clears the results, and Refresh reruns Load. The Excel, PDF and print
 * commands all share one row projection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

public partial class BilancoViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;
    public ObservableCollection<ReportRow> Rows { get; } = new();
    [ObservableProperty] private DateTime? _asOfDate;
    [ObservableProperty] private ReportRow? _selectedRow;
    [ObservableProperty] private string _summary = "";

    public BilancoViewModel(MainViewModel main) { _main = main; }

    public void ApplyDefaultDates(DateTime? asOf)
    {
        AsOfDate = asOf;
        Rows.Clear();
        Summary = "";
    }

    [RelayCommand]
    private void OpenMuavin()
    {
        // A row without a non-blank code, such as a group heading, opens no window.
        if (SelectedRow != null && !string.IsNullOrWhiteSpace(SelectedRow.Code))
            _main.OpenMuavinWindow(SelectedRow.Code);
    }

    public void Refresh() => Load();

    [RelayCommand]
    private void Load()
    {
        // With no open database the load is skipped, so the earlier rows and summary stay as they
        // were.
        if (!_main.Db.IsOpen) return;
        Rows.Clear();
        var (rows, aktif, pasif) = _main.Query.GetBilanco(AsOfDate);
        foreach (var r in rows) Rows.Add(r);
        // Totals count as balanced within 0.01; for example, aktif 100.00 and pasif 99.995 differ
        // by 0.005, so "(denk)" is shown instead of FARK.
        Summary = $"Aktif: {aktif:N2}   Pasif: {pasif:N2}" + (Math.Abs(aktif - pasif) < 0.01m ? "   (denk)" : $"   FARK: {aktif - pasif:N2}");
    }

    /// <summary>
    /// Indentation becomes four spaces per level before the name, so Indent 2 gives eight spaces in
    /// exports.
    /// </summary>
    private IEnumerable<IReadOnlyList<object?>> ExportRows()
        => Rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.Code, new string(' ', r.Indent * 4) + r.Name, r.Amount });

    [RelayCommand]
    private void ExportExcel() => ExcelExportService.Export("Bilanço", new[] { "Kod", "Hesap / Grup", "Tutar" }, ExportRows());

    [RelayCommand]
    private void ExportPdf() => PdfExportService.Preview("Bilanço", _main.CompanyInfo, new[] { "Kod", "Hesap / Grup", "Tutar" }, ExportRows());

    [RelayCommand]
    private void Print() => PrintHelper.PrintGrid("Bilanço", _main.CompanyInfo, new[] { "Kod", "Hesap / Grup", "Tutar" }, ExportRows());
}
