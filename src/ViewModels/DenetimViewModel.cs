/*
 * Loads audit findings from the open database on a background thread, caches them, and shows them
 * filtered by check name with a severity summary. Refresh starts the load once, and only a failed
 * load lets it run again. Changing the selected filter re-runs ApplyFilter over the cached list
 * without querying again. Excel export, PDF preview and printing all read the currently filtered
 * Rows, so they follow the active filter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Denetim bulguları ekranı.</summary>
public partial class DenetimViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;

    public ObservableCollection<AuditFinding> Rows { get; } = new();
    public ObservableCollection<string> CheckFilters { get; } = new() { "Tümü" };

    [ObservableProperty] private AuditFinding? _selectedRow;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _selectedCheckFilter = "Tümü";
    [ObservableProperty] private string _summary = "";

    private List<AuditFinding> _all = new();
    private bool _loadedOnce;

    public DenetimViewModel(MainViewModel main)
    {
        _main = main;
    }

    public void Refresh()
    {
        if (_loadedOnce) return;
        // The flag is set before loading starts, so later Refresh calls start no other load; a
        // failed load clears it again.
        _loadedOnce = true;
        _ = LoadAsync();
    }

    partial void OnSelectedCheckFilterChanged(string value) => ApplyFilter();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // When the database is closed or a load is already running, this returns without resetting
        // _loadedOnce, so a later Refresh does not retry.
        if (!_main.Db.IsOpen || IsBusy) return;
        IsBusy = true;
        try
        {
            _all = await Task.Run(() => new AuditService(_main.Db).RunAll());
            var checks = _all.Select(f => f.Check).Distinct().OrderBy(c => c).ToList();
            CheckFilters.Clear();
            CheckFilters.Add("Tümü");
            foreach (var c in checks) CheckFilters.Add(c);
            // If the earlier filter's check is gone from the new results, the filter falls back to
            // "Tümü". Setting it already triggers ApplyFilter through
            // OnSelectedCheckFilterChanged.
            if (!CheckFilters.Contains(SelectedCheckFilter)) SelectedCheckFilter = "Tümü";
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // The error is shown on the page, and the next visit runs the audit again.
            _loadedOnce = false;
            Summary = "Denetim çalıştırılamadı: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        // "Tümü" means no filter. For example, with 5 findings of which 2 have check A, choosing A
        // puts 2 rows in Rows.
        var src = SelectedCheckFilter == "Tümü" ? _all : _all.Where(f => f.Check == SelectedCheckFilter).ToList();
        foreach (var f in src) Rows.Add(f);
        // Severity counts come from all findings, not the filtered rows, so they stay the same
        // when the filter changes. Continuing the example, the summary reads 5 bulgu with the
        // counts, plus "Filtre: A (2)".
        int hata = _all.Count(f => f.Severity == "Hata");
        int uyari = _all.Count(f => f.Severity == "Uyarı");
        int bilgi = _all.Count(f => f.Severity == "Bilgi");
        Summary = _all.Count == 0
            ? "Hiçbir kontrolde bulgu yok."
            : $"{_all.Count:N0} bulgu   |   Hata: {hata}   Uyarı: {uyari}   Bilgi: {bilgi}"
              + (SelectedCheckFilter == "Tümü" ? "" : $"   |   Filtre: {SelectedCheckFilter} ({Rows.Count})");
    }

    [RelayCommand]
    private void OpenFis()
    {
        // Nothing happens when no row is selected or the finding has no EntryId.
        if (SelectedRow?.EntryId is { } id) _main.ShowFisEntry(id);
    }

    [RelayCommand]
    private void ExportExcel()
    {
        ExcelExportService.Export("Denetim Bulguları",
            new[] { "Kontrol", "Önem", "Fiş No", "Tarih", "Açıklama" },
            Rows.Select(r => (IReadOnlyList<object>)new object[] { r.Check, r.Severity, r.EntryNumber, r.Date, r.Description }));
    }

    /// <summary>
    /// This column order matches the value order built for each row in PdfRows and ExportExcel.
    /// </summary>
    private static readonly string[] PdfHeaders = { "Kontrol", "Önem", "Fiş No", "Tarih", "Açıklama" };

    private IEnumerable<IReadOnlyList<object>> PdfRows() => Rows.Select(r => (IReadOnlyList<object>)new object[]
        { r.Check, r.Severity, r.EntryNumber, r.Date, r.Description });

    [RelayCommand]
    private void ExportPdf() => PdfExportService.Preview("Denetim Bulguları", _main.CompanyInfo, PdfHeaders, PdfRows());

    [RelayCommand]
    private void Print() => PrintHelper.PrintGrid("Denetim Bulguları", _main.CompanyInfo, PdfHeaders, PdfRows());
}
