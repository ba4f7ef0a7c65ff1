/*
 * Computes financial ratios from ledger balances as of one date, always excluding result-transfer
 * entries, and lists them for display and Excel export.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Oran analizi: kebir bakiyelerinden mali oranlar.</summary>
public partial class OranAnaliziViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;

    [ObservableProperty] private DateTime? _asOfDate;

    public ObservableCollection<RatioRow> Rows { get; } = new();

    public OranAnaliziViewModel(MainViewModel main) => _main = main;

    /// <summary>
    /// Takes a single cutoff date to match the balances query; old rows are cleared until the next
    /// Load.
    /// </summary>
    public void ApplyDefaultDates(DateTime? asOf)
    {
        AsOfDate = asOf;
        Rows.Clear();
    }

    public void Refresh() => Load();

    [RelayCommand]
    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        Rows.Clear();
        foreach (var r in RatioService.Compute(_main.Query.GetKebirBalances(AsOfDate, excludeResultTransfers: true)))
            Rows.Add(r);
    }

    [RelayCommand]
    private void ExportExcel() => ExcelExportService.Export("Oran Analizi",
        new[] { "Oran", "Formül", "Değer", "Yorum" },
        Rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.Name, r.Formula, r.Display, r.Comment }));
}
