/*
 * Lists ledger lines that match an account code or a search text within a date range, totals their
 * debits and credits in the summary, and opens the selected row's entry through
 * _main.ShowFisEntry.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Karşıt inceleme: bir hesabın ya da metnin geçtiği fiş ve belgeler.</summary>
public partial class KarsitIncelemeViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;

    [ObservableProperty] private string _accountCode = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime? _dateFrom, _dateTo;
    [ObservableProperty] private KarsitIncelemeRow? _selectedRow;
    [ObservableProperty] private string _summary = "";

    public ObservableCollection<KarsitIncelemeRow> Rows { get; } = new();

    /// <summary>
    /// Returns the main view model's own collection, so the account list changes together with it.
    /// </summary>
    public ObservableCollection<AccountItem> Accounts => _main.Accounts;

    public KarsitIncelemeViewModel(MainViewModel main) => _main = main;

    public void ApplyDefaultDates(DateTime? from, DateTime? to)
    {
        DateFrom = from; DateTo = to;
        Rows.Clear();
        Summary = "";
    }

    public void Refresh() => Load();

    [RelayCommand]
    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        Rows.Clear();
        // Without an account or a text every ledger line would match, so nothing is listed.
        if (string.IsNullOrWhiteSpace(AccountCode) && string.IsNullOrWhiteSpace(SearchText))
        {
            Summary = "Bir hesap kodu veya aranacak metin girin.";
            return;
        }
        var list = _main.Query.GetKarsitInceleme(AccountCode, SearchText, DateFrom, DateTo);
        foreach (var r in list) Rows.Add(r);
        // Null amounts count as zero, so one-sided lines still add up; a line with debit 100 and
        // null credit adds 100 to debit and 0 to credit.
        Summary = $"{list.Count:N0} satır   |   Borç: {list.Sum(r => r.Borc ?? 0):N2}   Alacak: {list.Sum(r => r.Alacak ?? 0):N2}";
    }

    [RelayCommand]
    private void OpenFis()
    {
        if (SelectedRow != null) _main.ShowFisEntry(SelectedRow.EntryId);
    }
}
