/*
 * Drives the import screen: it lists the firm databases found by DbCatalog, orders them by the
 * recent-databases setting, and opens or deletes one through MainViewModel. It also imports a
 * picked folder or ZIP file by running ImportService on a worker thread. Progress messages are
 * collected in Log. IsBusy stops imports from overlapping and disables both pick commands while
 * one runs. After an import the list is reloaded and the first resulting database is opened.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>
/// İçe aktarma ekranı.
/// </summary>
public partial class ImportViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;
    private readonly ImportService _importService = new();

    /// <summary>
    /// Each change re-evaluates CanExecute of both pick commands, so their buttons are disabled
    /// during an import.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PickAndImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(PickZipAndImportCommand))]
    private bool _isBusy;

    [ObservableProperty] private FirmaDbInfo? _selectedDatabase;

    public ObservableCollection<string> Log { get; } = new();
    public ObservableCollection<FirmaDbInfo> Databases { get; } = new();

    public ImportViewModel(MainViewModel main)
    {
        _main = main;
        LoadDatabases();
    }

    public void Refresh() => LoadDatabases();

    [RelayCommand]
    private void RefreshDatabases() => LoadDatabases();

    public void LoadDatabases()
    {
        Databases.Clear();
        var recents = _main.Settings.RecentDatabases;
        // Scanned databases are sorted by their position in the recents list, matching paths
        // case-insensitively; unlisted ones get int.MaxValue and go last, e.g. recents [B, A] and
        // scan A, B, C give B, A, C, since OrderBy keeps scan order for ties.
        foreach (var d in DbCatalog.Scan(recents).OrderBy(f =>
        {
            int i = recents.FindIndex(p => string.Equals(p, f.Path, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? int.MaxValue : i;
        }))
            Databases.Add(d);
    }

    private bool CanImport() => !IsBusy;

    [RelayCommand]
    private void OpenSelected(FirmaDbInfo? info)
    {
        // A null command parameter falls back to the current selection; with neither, nothing
        // happens.
        info ??= SelectedDatabase;
        if (info is null) return;
        _main.OpenDatabase(info.Path);
        _main.NavigateCommand.Execute("muavin");
    }

    [RelayCommand]
    private void DeleteSelected(FirmaDbInfo? info)
    {
        info ??= SelectedDatabase;
        if (info is null) return;
        // Uses the file name when the title is blank or is the "(okunamadı)" marker.
        var baslik = string.IsNullOrWhiteSpace(info.Title) || info.Title == "(okunamadı)" ? info.FileName : info.Title;
        // No is the default button, and any answer other than Yes cancels the deletion.
        if (MessageBox.Show(
                $"\"{baslik}\" ({info.Vkn} / {info.Year}) veritabanı kalıcı olarak silinecek.\n\n" +
                $"Dosya: {info.FileName}\n{info.EntryCount:N0} fiş içeriyor.\n\n" +
                "Bu işlem geri alınamaz. Silinen veriyi tekrar görmek için e-defter dosyalarını yeniden içe aktarmanız gerekir.\n\n" +
                "Devam edilsin mi?",
                "Veritabanını Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            _main.DeleteDatabase(info.Path);
            Log.Add("Veritabanı silindi: " + info.FileName);
            // Reloads the list only after a successful delete, so on failure the list is left as
            // it was.
            LoadDatabases();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veritabanı silinemedi: " + ex.Message +
                "\n\nDosya başka bir uygulamada açık olabilir.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task PickAndImport()
    {
        var dlg = new OpenFolderDialog { Title = "E-defter XML dosyalarının bulunduğu klasörü seçin (alt klasörler de taranır)" };
        if (dlg.ShowDialog() != true) return;
        await ImportFromPathAsync(dlg.FolderName);
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task PickZipAndImport()
    {
        var dlg = new OpenFileDialog
        {
            Title = "E-defter ZIP paketini seçin",
            Filter = "ZIP dosyası (*.zip)|*.zip|Tüm dosyalar (*.*)|*.*",
            CheckFileExists = true
        };
        if (dlg.ShowDialog() != true) return;
        await ImportFromPathAsync(dlg.FileName);
    }

    public async Task ImportFromPathAsync(string path)
    {
        // This guard is needed as well as CanImport because this public method can be called
        // without going through the commands.
        if (IsBusy) return;
        IsBusy = true;
        Log.Clear();
        // Progress created here on the UI thread posts each message back to that thread, so Log is
        // only changed there while ImportPath runs on a pool thread.
        var progress = new Progress<string>(msg => Log.Add(msg));
        try
        {
            var result = await Task.Run(() => _importService.ImportPath(path, progress));
            Log.Add("");
            Log.Add($"Tamamlandı: {result.FileCount} dosya aktarıldı, {result.SkippedCount} dosya atlandı, {result.EntryCount} fiş, {result.LineCount} satır" +
                    (result.BeratCount > 0 ? $", {result.BeratCount} GİB berat dosyası." : "."));
            Log.Add("Veritabanı: " + string.Join(", ", result.DbPaths));

            LoadDatabases();
            // Opens the first resulting database, and navigates to "muavin" only if at least one
            // file was imported or skipped.
            if (result.DbPaths.Count > 0)
            {
                _main.OpenDatabase(result.DbPaths[0]);
                if (result.FileCount + result.SkippedCount > 0)
                    _main.NavigateCommand.Execute("muavin");
            }
        }
        catch (Exception ex)
        {
            Log.Add("HATA: " + ex.Message);
            MessageBox.Show(ex.Message, "İçe Aktarma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and on error alike, so the pick commands are enabled again.
            IsBusy = false;
        }
    }
}
