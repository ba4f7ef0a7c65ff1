/*
 * Backs the journal-entry screen. Filters and paging state go to _main.Query, whose page of
 * headers fills Entries, and selecting a header fills Lines with that entry's rows. Paging lives
 * in _offset and _total, and every reload clears the selection and re-evaluates the previous/next
 * commands. Every query path returns early when the database is not open. ShowEntry selects an
 * entry by id, and the closing flag can be toggled and re-read in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Yevmiye fişleri ekranı: sayfalı fiş listesi ve seçili fişin satırları.</summary>
public partial class FisViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Headers per page, and the step used by the previous/next commands.
    /// </summary>
    private const int PageSize = 500;

    private readonly MainViewModel _main;
    /// <summary>
    /// Index of the first loaded header; together with _total it decides whether previous/next can
    /// run.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Match count reported by the last page query; zero until a query runs.
    /// </summary>
    private int _total;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _documentNumber = "";
    [ObservableProperty] private DateTime? _dateFrom, _dateTo;
    [ObservableProperty] private FisHeaderRow? _selectedEntry;
    [ObservableProperty] private string _summary = "";

    public ObservableCollection<FisHeaderRow> Entries { get; } = new();
    public ObservableCollection<FisLineRow> Lines { get; } = new();

    public FisViewModel(MainViewModel main) => _main = main;

    /// <summary>
    /// Resets to an empty, unpaged state with the new range without querying, so the list stays
    /// empty until Load or Refresh; with _offset and _total at zero, both page commands become
    /// disabled.
    /// </summary>
    public void ApplyDefaultDates(DateTime? from, DateTime? to)
    {
        DateFrom = from; DateTo = to;
        _offset = 0; _total = 0;
        SelectedEntry = null;
        Entries.Clear();
        Summary = "";
        NotifyPaging();
    }

    /// <summary>
    /// Re-runs the query at the current offset, so filters changed since the last load apply at the
    /// same page position.
    /// </summary>
    public void Refresh() => LoadPage(_offset);

    partial void OnSelectedEntryChanged(FisHeaderRow? value)
    {
        // Cleared before the checks, so a null selection or a closed database leaves Lines empty
        // rather than showing the previous entry's rows.
        Lines.Clear();
        if (value is null || !_main.Db.IsOpen) return;
        foreach (var l in _main.Query.GetEntryLines(value.Id)) Lines.Add(l);
    }

    /// <summary>Fişi seçili gösterir; listede yoksa başa eklenir.</summary>
    public void ShowEntry(long id)
    {
        if (!_main.Db.IsOpen) return;
        // Looks in the loaded page first; only an entry that is absent is fetched and inserted at
        // the top, so the list then holds one row more than the page.
        var entry = Entries.FirstOrDefault(e => e.Id == id);
        if (entry is null)
        {
            entry = _main.Query.GetEntry(id);
            // An unknown id leaves both the list and the selection unchanged.
            if (entry is null) return;
            Entries.Insert(0, entry);
        }
        SelectedEntry = entry;
    }

    [RelayCommand]
    private void Load() => LoadPage(0);

    [RelayCommand(CanExecute = nameof(CanPreviousPage))]
    private void PreviousPage() => LoadPage(_offset - PageSize);

    private bool CanPreviousPage() => _offset > 0;

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private void NextPage() => LoadPage(_offset + PageSize);

    /// <summary>
    /// Example: _offset 500 and _total 1200 gives 1000 &lt; 1200, so next is enabled; at _offset
    /// 1000, 1500 is not below 1200 and it is disabled.
    /// </summary>
    private bool CanNextPage() => _offset + PageSize < _total;

    private void LoadPage(int offset)
    {
        if (!_main.Db.IsOpen) return;
        // Clamping keeps PreviousPage from querying a negative offset; -500 becomes 0.
        _offset = Math.Max(0, offset);
        var (rows, total) = _main.Query.GetEntriesPage(SearchText, DateFrom, DateTo, DocumentNumber, _offset, PageSize);
        _total = total;
        // Cleared before the list is replaced, so Lines does not keep rows of an entry that is no
        // longer listed.
        SelectedEntry = null;
        Entries.Clear();
        foreach (var r in rows) Entries.Add(r);
        // Example: offset 500 with 500 rows of 1200 gives 501–1000 / 1200, grouped by the current
        // culture; a total of 0 skips the range so it never reads 1–0.
        Summary = total == 0 ? "0 fiş" : $"{_offset + 1:N0}–{_offset + rows.Count:N0} / {total:N0} fiş";
        NotifyPaging();
    }

    /// <summary>
    /// Must run after every change to _offset or _total, because the commands only re-check
    /// CanExecute when this notification is raised.
    /// </summary>
    private void NotifyPaging()
    {
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Seçili fişin kapanış işaretini çevirir ve fişi yeniden okur.</summary>
    [RelayCommand]
    private void ToggleClosing()
    {
        if (SelectedEntry is null || !_main.Db.IsOpen) return;
        var id = SelectedEntry.Id;
        // Writes the inverted flag, then reads the entry back, so the list shows the stored value
        // rather than a locally flipped one.
        _main.Query.SetEntryClosing(id, !SelectedEntry.IsClosing);
        var updated = _main.Query.GetEntry(id);
        var index = Entries.IndexOf(SelectedEntry);
        // If the entry can no longer be read or is not in Entries, the flag stays saved but the
        // list is left as it was.
        if (updated is null || index < 0) return;
        // Replacing the item (the rows are not observable) shows the new flag; the selection
        // change reloads the lines.
        Entries[index] = updated;
        SelectedEntry = updated;
    }

    /// <summary>Exports every matching entry, not only the loaded page.</summary>
    [RelayCommand]
    private void ExportListExcel()
    {
        if (!_main.Db.IsOpen) return;
        var rows = _main.Query.GetEntries(SearchText, DateFrom, DateTo, DocumentNumber);
        ExcelExportService.Export("Yevmiye Fişleri",
            new[] { "Fiş No", "Tarih", "Açıklama", "Giren", "Satır", "Borç", "Alacak", "Kapanış" },
            rows.Select(r => (IReadOnlyList<object?>)new object?[]
            {
                r.EntryNumber, r.EntryDate, r.Comment, r.EnteredBy, r.LineCount, r.TotalDebit, r.TotalCredit,
                r.IsClosing ? "Evet" : ""
            }));
    }
}
