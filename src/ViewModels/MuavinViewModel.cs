/*
 * Backs the subsidiary-ledger screen. Account, text, document-number and date filters go to
 * _main.Query, which returns one page of lines and the total count. _offset and _total then enable
 * the previous/next commands. The same class serves the main screen and separate windows; Detached
 * only changes where a selected line's entry opens. Export re-queries all matching lines instead
 * of using the loaded page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Muavin (hesap ekstresi) ekranı; satırlar sayfa sayfa yüklenir.</summary>
public partial class MuavinViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Lines per page, and the previous/next step.
    /// </summary>
    private const int PageSize = 500;

    private readonly MainViewModel _main;
    /// <summary>
    /// Index of the first loaded line; the summary's first number is this value plus one.
    /// </summary>
    private int _offset;
    private int _total;

    [ObservableProperty] private string _accountCode = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _documentNumber = "";
    [ObservableProperty] private DateTime? _dateFrom, _dateTo;
    [ObservableProperty] private MuavinRow? _selectedRow;
    [ObservableProperty] private string _summary = "";

    public ObservableCollection<MuavinRow> Rows { get; } = new();

    /// <summary>Hesap kutusunun listesi; açık veritabanının hesapları.</summary>
    public ObservableCollection<AccountItem> Accounts => _main.Accounts;

    /// <summary>Ayrı pencerede açılan kopya; fişleri de ayrı pencerede açar.</summary>
    public bool Detached { get; init; }

    public MuavinViewModel(MainViewModel main) => _main = main;

    /// <summary>
    /// Resets paging and rows without querying, which disables both page commands until the next
    /// load.
    /// </summary>
    public void ApplyDefaultDates(DateTime? from, DateTime? to)
    {
        DateFrom = from; DateTo = to;
        _offset = 0; _total = 0;
        Rows.Clear();
        Summary = "";
        NotifyPaging();
    }

    /// <summary>Hesabı seçer ve ilk sayfayı yükler.</summary>
    public void ShowAccount(string code)
    {
        // Set before Load because Load reads AccountCode, and paging restarts at zero for the new
        // account.
        AccountCode = code;
        Load();
    }

    /// <summary>Reloads the current page with the current filters.</summary>
    public void Refresh() => LoadPage(_offset);

    [RelayCommand]
    private void Load() => LoadPage(0);

    [RelayCommand(CanExecute = nameof(CanPreviousPage))]
    private void PreviousPage() => LoadPage(_offset - PageSize);

    private bool CanPreviousPage() => _offset > 0;

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private void NextPage() => LoadPage(_offset + PageSize);

    /// <summary>
    /// Example: _offset 0 and _total 500 gives 500 &lt; 500, which is false, so a single full page
    /// has no next page.
    /// </summary>
    private bool CanNextPage() => _offset + PageSize < _total;

    private void LoadPage(int offset)
    {
        if (!_main.Db.IsOpen) return;
        // Clamped so PreviousPage near the start never queries a negative offset.
        _offset = Math.Max(0, offset);
        var (rows, total) = _main.Query.GetMuavinPage(AccountCode, SearchText, DateFrom, DateTo, DocumentNumber, _offset, PageSize);
        _total = total;
        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        // Example: offset 1000, 37 rows and a total of 1037 give 1001–1037 / 1037; a total of 0
        // skips the range so it never reads 1–0.
        Summary = total == 0 ? "0 satır" : $"{_offset + 1:N0}–{_offset + rows.Count:N0} / {total:N0} satır";
        NotifyPaging();
    }

    /// <summary>
    /// Must follow every change to _offset or _total so that the commands' enabled state is
    /// re-evaluated.
    /// </summary>
    private void NotifyPaging()
    {
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void OpenFis()
    {
        if (SelectedRow is null) return;
        if (Detached) _main.OpenFisWindow(SelectedRow.EntryId);
        else _main.ShowFisEntry(SelectedRow.EntryId);
    }

    /// <summary>Exports every matching line, not only the loaded page.</summary>
    [RelayCommand]
    private void ExportExcel()
    {
        if (!_main.Db.IsOpen) return;
        var rows = _main.Query.GetMuavin(AccountCode, SearchText, DateFrom, DateTo, DocumentNumber);
        ExcelExportService.Export(
            string.IsNullOrWhiteSpace(AccountCode) ? "Muavin" : "Muavin — " + AccountCode.Trim(),
            new[] { "Tarih", "Fiş No", "Hesap Kodu", "Hesap Adı", "Belge No", "Açıklama", "Borç", "Alacak", "Bakiye", "Döviz Tutar", "Döviz", "Döviz Bakiye" },
            rows.Select(r => (IReadOnlyList<object?>)new object?[]
            {
                r.Date, r.EntryNumber, r.AccountCode, r.AccountName, r.DocumentNumber, r.Comment,
                r.Debit, r.Credit, r.Balance, r.OriginalAmount, r.OriginalCurrency, r.BalanceDoviz
            }));
    }
}
