/*
 * Keeps one shared database, query service, settings object and account list, and decides which
 * page is shown by setting CurrentView. The constructor builds most page view models with a
 * reference back to this model. Navigate blocks data pages while no database is open, and it
 * refreshes any page that implements IRefreshable. OpenDatabase fills the header and the account
 * list, then passes the ledger's first and last dates to each page's date filters. CloseDatabase
 * and DeleteDatabase undo that state, and the detached windows get new view models that use the
 * same model.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Ana pencere; sol navigasyon ve içerik alanı bu modele bağlı.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Query is built on this instance in the constructor, and its IsOpen flag controls both
    /// navigation and the detached windows.
    /// </summary>
    public Database Db { get; } = new();
    public QueryService Query { get; }
    /// <summary>
    /// Loaded once, at construction. OpenDatabase adds to its recent list and DeleteDatabase
    /// removes from it.
    /// </summary>
    public AppSettings Settings { get; } = AppSettings.Load();
    /// <summary>
    /// Cleared and refilled in place rather than replaced, so bindings to this collection keep
    /// working across open and close.
    /// </summary>
    public ObservableCollection<AccountItem> Accounts { get; } = new();

    public ImportViewModel Import { get; }
    public DefterOzetiViewModel DefterOzeti { get; }
    public MuavinViewModel Muavin { get; }
    public HesapPlaniViewModel HesapPlani { get; }
    public MizanViewModel Mizan { get; }
    public BilancoViewModel Bilanco { get; }
    public GelirTablosuViewModel GelirTablosu { get; }
    public KdvViewModel Kdv { get; }
    public FisViewModel Fis { get; }
    public BeratKontrolViewModel BeratKontrol { get; }
    public DenetimViewModel Denetim { get; }
    public OranAnaliziViewModel OranAnalizi { get; }
    public KarsilastirmaViewModel Karsilastirma { get; }
    public KarsitIncelemeViewModel KarsitInceleme { get; }
    /// <summary>
    /// XmlGoruntule and About are created without a reference to this model, and Navigate lets both
    /// open without a database.
    /// </summary>
    public XmlGoruntuleViewModel XmlGoruntule { get; } = new();
    public SettingsViewModel SettingsVm { get; }
    public AboutViewModel About { get; } = new();

    /// <summary>
    /// The content area shows whichever view model object this holds. The generated property raises
    /// change notification on each set.
    /// </summary>
    [ObservableProperty]
    private object? _currentView;

    [ObservableProperty]
    private string _companyInfo = "Veritabanı açık değil — bir klasörden e-defter aktarın veya mevcut veritabanını açın.";

    /// <summary>
    /// Holds the navigation key. Each method that switches pages sets it along with CurrentView.
    /// </summary>
    [ObservableProperty]
    private string _selectedNav = "import";

    /// <summary>Ctrl+I — içe aktarma ekranı ve içe aktarma dosya diyaloğu açılır.</summary>
    [RelayCommand]
    private void ShortcutImport()
    {
        Navigate("import");
        // The command runs after the page switch, so the import screen is already visible when its
        // file dialog opens.
        Import.PickAndImportCommand.Execute(null);
    }

    /// <summary>Ctrl+E — bulunduğunuz görünümün Excel çıktısı alınır.</summary>
    [RelayCommand]
    private void ShortcutExport()
    {
        // On pages not listed here, such as KDV, hesap planı or import, the shortcut does nothing.
        // The fiş page exports its list.
        switch (CurrentView)
        {
            case MuavinViewModel muavin: muavin.ExportExcelCommand.Execute(null); break;
            case MizanViewModel mizan: mizan.ExportExcelCommand.Execute(null); break;
            case FisViewModel fis: fis.ExportListExcelCommand.Execute(null); break;
            case DenetimViewModel denetim: denetim.ExportExcelCommand.Execute(null); break;
            case BilancoViewModel bilanco: bilanco.ExportExcelCommand.Execute(null); break;
            case GelirTablosuViewModel gelir: gelir.ExportExcelCommand.Execute(null); break;
            case BeratKontrolViewModel berat: berat.ExportExcelCommand.Execute(null); break;
            case OranAnaliziViewModel oran: oran.ExportExcelCommand.Execute(null); break;
            case KarsilastirmaViewModel karsilastirma: karsilastirma.ExportExcelCommand.Execute(null); break;
        }
    }

    /// <summary>Ctrl+F — muavin hesap arama kutusu odaklanır (muavin/fiş dışındaki sayfalardan oraya geçilir).</summary>
    [RelayCommand]
    private void ShortcutFocusSearch()
    {
        // On the muavin or fiş page nothing changes here. From any other page this goes through
        // Navigate, which still shows the database prompt when none is open.
        if (CurrentView is not (MuavinViewModel or FisViewModel))
            Navigate("muavin");
    }

    public MainViewModel()
    {
        // Query is assigned before any page view model is given this.
        Query = new QueryService(Db);
        Import = new ImportViewModel(this);
        DefterOzeti = new DefterOzetiViewModel(this);
        Muavin = new MuavinViewModel(this);
        HesapPlani = new HesapPlaniViewModel(this);
        Mizan = new MizanViewModel(this);
        Bilanco = new BilancoViewModel(this);
        GelirTablosu = new GelirTablosuViewModel(this);
        Kdv = new KdvViewModel(this);
        Fis = new FisViewModel(this);
        BeratKontrol = new BeratKontrolViewModel(this);
        Denetim = new DenetimViewModel(this);
        OranAnalizi = new OranAnaliziViewModel(this);
        Karsilastirma = new KarsilastirmaViewModel(this);
        KarsitInceleme = new KarsitIncelemeViewModel(this);
        SettingsVm = new SettingsViewModel(this);
        // The import page is set directly rather than through Navigate, so no Refresh runs and
        // SelectedNav keeps its initial "import".
        CurrentView = Import;
    }

    [RelayCommand]
    private void Navigate(string target)
    {
        // With no open database, only import, XML viewer, about and settings get through. Any
        // other key, including an unknown one, shows the message and falls back to import.
        if (target != "import" && target != "xmlgoruntule" && target != "hakkinda" && target != "ayarlar" && !Db.IsOpen)
        {
            MessageBox.Show("Önce e-defter dosyalarını içe aktarın veya bir veritabanı açın.",
                "E-Defter Görüntüleyici", MessageBoxButton.OK, MessageBoxImage.Information);
            SelectedNav = "import";
            CurrentView = Import;
            return;
        }

        SelectedNav = target;
        // With a database open, an unknown key maps to Import, but SelectedNav still keeps that
        // unknown key.
        object view = target switch
        {
            "xmlgoruntule" => XmlGoruntule,
            "defterozeti" => DefterOzeti,
            "muavin" => Muavin,
            "hesapplani" => HesapPlani,
            "mizan" => Mizan,
            "bilanco" => Bilanco,
            "gelirtablosu" => GelirTablosu,
            "kdv" => Kdv,
            "fis" => Fis,
            "beratkontrol" => BeratKontrol,
            "denetim" => Denetim,
            "oranalizi" => OranAnalizi,
            "karsilastirma" => Karsilastirma,
            "karsitinceleme" => KarsitInceleme,
            "ayarlar" => SettingsVm,
            "hakkinda" => About,
            _ => Import
        };
        CurrentView = view;

        // Görünüm her seçildiğinde listesini yeniden yükle,
        // böylece veri olmayan sayfalar aktarım sonrası geri gelince dolar.
        (CurrentView as IRefreshable)?.Refresh();
    }

    [RelayCommand]
    private void OpenDb()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "E-Defter Veritabanı (*.db)|*.db",
            InitialDirectory = Database.DefaultFolder
        };
        // Cancelling leaves the current database and page unchanged.
        if (dialog.ShowDialog() != true) return;
        OpenDatabase(dialog.FileName);
        // This runs even when OpenDatabase reported an error. If no database ends up open,
        // Navigate shows its prompt and returns to import.
        Navigate("muavin");
    }

    /// <summary>Belirtilen mükellef veritabanını açar.</summary>
    public void OpenDatabase(string path)
    {
        try
        {
            // An exception at any step below is caught and shown, and the remaining steps are
            // skipped. The path is therefore added to the recent list only after a full load.
            Db.Open(path);
            var company = Query.GetCompany();
            var (min, max) = Query.GetDateRange();
            // When there is no company record, the header is just the file name, for example
            // "firma.db" from a full path ending in that name.
            CompanyInfo = company is null
                ? Path.GetFileName(path)
                : $"{company.Title}  •  VKN: {company.Vkn}  •  Dönem: {min} / {max}";

            Accounts.Clear();
            foreach (var acc in Query.GetAccountList())
                Accounts.Add(acc);
            // Runs after the account list is filled, using the same open database.
            ApplyLedgerDateDefaults();

            Settings.AddRecent(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veritabanı açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public (DateTime? Min, DateTime? Max) GetLedgerDateRange()
    {
        // With no open database both dates are null, and the pages receive null defaults.
        if (!Db.IsOpen) return (null, null);
        var (min, max) = Query.GetDateRange();
        // Each string that fails to parse becomes null, and .Date drops the time part. For
        // example, "2023-01-01T10:30" becomes 2023-01-01 00:00.
        var minDate = DateTime.TryParse(min, out var minParsed) ? minParsed.Date : (DateTime?)null;
        var maxDate = DateTime.TryParse(max, out var maxParsed) ? maxParsed.Date : (DateTime?)null;
        return (minDate, maxDate);
    }

    public void ApplyLedgerDateDefaults()
    {
        var (min, max) = GetLedgerDateRange();
        Muavin.ApplyDefaultDates(min, max);
        Fis.ApplyDefaultDates(min, max);
        Mizan.ApplyDefaultDates(min, max);
        GelirTablosu.ApplyDefaultDates(min, max);
        Kdv.ApplyDefaultDates(min, max);
        KarsitInceleme.ApplyDefaultDates(min, max);
        // Bilanco and OranAnalizi receive only the last ledger date.
        Bilanco.ApplyDefaultDates(max);
        OranAnalizi.ApplyDefaultDates(max);
    }

    /// <summary>Açık veritabanını kapatır ve içe aktarma ekranına döner.</summary>
    public void CloseDatabase()
    {
        Db.Close();
        Accounts.Clear();
        CompanyInfo = "Veritabanı açık değil — bir klasörden e-defter aktarın veya mevcut veritabanını açın.";
        SelectedNav = "import";
        CurrentView = Import;
    }

    /// <summary>Son açılanlardan bir veritabanını diskten siler ve listeden kaldırır.</summary>
    public void DeleteDatabase(string path)
    {
        // The paths are compared case-insensitively. The database is closed first if it is the one
        // being deleted.
        if (Db.IsOpen && string.Equals(Db.Path, path, StringComparison.OrdinalIgnoreCase))
            CloseDatabase();

        // Windows'ta kapatılan bağlantılar havuzda tutulur ve dosyayı kilitleyebilir;
        // silmeden önce tüm havuzlar temizlenir.
        SqliteConnection.ClearAllPools();

        // The main file and its "-wal" and "-shm" companions are removed, and missing ones are
        // skipped. If a delete throws, the exception reaches the caller and the recent-list
        // removal below does not run.
        foreach (var file in new[] { path, path + "-wal", path + "-shm" })
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        Settings.RemoveRecent(path);
    }

    /// <summary>Açık veritabanındaki fişi gösterir.</summary>
    public void ShowFisEntry(long entryId)
    {
        // The page is set directly, so Navigate's database check and Refresh are skipped.
        SelectedNav = "fis";
        CurrentView = Fis;
        Fis.ShowEntry(entryId);
    }

    public void ShowMuavin(string accountCode)
    {
        // As with the fiş page, this skips Navigate's check and refresh before showing the
        // account.
        SelectedNav = "muavin";
        CurrentView = Muavin;
        Muavin.ShowAccount(accountCode);
    }

    /// <summary>Muavini ayrı, yeniden boyutlandırılabilir bir pencerede açar.</summary>
    public void OpenMuavinWindow(string accountCode)
    {
        // Without an open database this returns silently and no window opens.
        if (!Db.IsOpen) return;
        var (min, max) = GetLedgerDateRange();
        // Each window gets its own view model, so the main Muavin page's dates and account stay
        // untouched. Detached is set before the dates and the account are applied.
        var vm = new MuavinViewModel(this) { Detached = true };
        vm.ApplyDefaultDates(min, max);
        vm.ShowAccount(accountCode);
        new Views.DetachedWindow
        {
            // For account code "100" the title is "Muavin — 100". A blank code gives just
            // "Muavin".
            Title = string.IsNullOrWhiteSpace(accountCode) ? "Muavin" : "Muavin — " + accountCode,
            DataContext = vm,
            Owner = Application.Current?.MainWindow
        }.Show();
    }

    /// <summary>Fişi ayrı, yeniden boyutlandırılabilir bir pencerede açar.</summary>
    public void OpenFisWindow(long entryId)
    {
        if (!Db.IsOpen) return;
        var (min, max) = GetLedgerDateRange();
        // This follows the muavin window's steps, but this view model gets no Detached flag.
        var vm = new FisViewModel(this);
        vm.ApplyDefaultDates(min, max);
        vm.ShowEntry(entryId);
        new Views.DetachedWindow
        {
            Title = "Fiş",
            DataContext = vm,
            Owner = Application.Current?.MainWindow
        }.Show();
    }
}
