/*
 * Loads a monthly VAT summary for a date range, plus a subaccount breakdown for the account chosen
 * from KdvHesaplari; the summary line totals each column across all returned months. Load
 * refreshes the breakdown as well, while changing the selected account reloads only the breakdown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>KDV ekranı: aylık özet ve seçili KDV hesabının alt hesap kırılımı.</summary>
public partial class KdvViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;

    [ObservableProperty] private DateTime? _dateFrom, _dateTo;
    /// <summary>
    /// Matches the first entry of KdvHesaplari, so the breakdown has an account before the user
    /// picks one.
    /// </summary>
    [ObservableProperty] private string _selectedAccount = "191";
    [ObservableProperty] private string _summary = "";

    public ObservableCollection<KdvOzetRow> Rows { get; } = new();
    public ObservableCollection<MizanRow> Kirilim { get; } = new();

    /// <summary>Kırılımı alınabilen KDV ana hesapları.</summary>
    public string[] KdvHesaplari { get; } = { "191", "391", "360", "190" };

    public KdvViewModel(MainViewModel main) => _main = main;

    public void ApplyDefaultDates(DateTime? from, DateTime? to)
    {
        DateFrom = from; DateTo = to;
        Rows.Clear();
        Kirilim.Clear();
        Summary = "";
    }

    /// <summary>
    /// Uses the current DateFrom and DateTo, which can differ from those of the loaded summary
    /// until Load runs again.
    /// </summary>
    partial void OnSelectedAccountChanged(string value) => LoadKirilim();

    public void Refresh() => Load();

    [RelayCommand]
    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        Rows.Clear();
        var list = _main.Query.GetKdvAylikOzet(DateFrom, DateTo);
        foreach (var r in list) Rows.Add(r);
        Summary = $"{list.Count:N0} ay   |   İndirilecek: {list.Sum(r => r.Indirilecek):N2}   Hesaplanan: {list.Sum(r => r.Hesaplanan):N2}   " +
                  $"Fark: {list.Sum(r => r.Fark):N2}   Ödenecek: {list.Sum(r => r.Odenecek):N2}   Devreden: {list.Sum(r => r.Devreden):N2}";
        LoadKirilim();
    }

    private void LoadKirilim()
    {
        if (!_main.Db.IsOpen) return;
        Kirilim.Clear();
        // An empty account leaves the breakdown empty without querying.
        if (string.IsNullOrWhiteSpace(SelectedAccount)) return;
        foreach (var r in _main.Query.GetKdvKirilim(SelectedAccount, DateFrom, DateTo)) Kirilim.Add(r);
    }
}
