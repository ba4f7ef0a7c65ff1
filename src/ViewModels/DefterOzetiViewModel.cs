/*
 * Turns a loaded e-ledger into a summary screen and exportable report. Load fetches one summary
 * object through the main view model's query service and formats the company details, counts,
 * totals and balance into bindable strings. It then fills the file rows, and finally fills the
 * berat rows with their legal deadlines and on-time status. The export commands build a report
 * from those formatted properties and collections rather than from the raw summary, so they do
 * nothing until Load has stored a summary. The package export adds trial balance, balance sheet
 * and income statement sections to the same report and previews it as PDF.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Defter Bilgileri Özeti ekranı: Word raporu olarak dışa aktarılabilir defter dosyaları ve berat özeti.</summary>
public partial class DefterOzetiViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Fixed Turkish culture so amounts use dot thousands and comma decimals whatever the machine
    /// locale, e.g. 1234567.5 with N2 gives "1.234.567,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly MainViewModel _main;
    /// <summary>
    /// Stays null until Load runs against an open database; the export commands use this null as
    /// their guard.
    /// </summary>
    private DefterOzeti? _ozeti;

    public DefterOzetiViewModel(MainViewModel main)
    {
        _main = main;
    }

    public ObservableCollection<DefterDosyaRow> Dosyalar { get; } = new();
    public ObservableCollection<BeratGonderimRow> Beratlar { get; } = new();

    [ObservableProperty] private string _unvan = "";
    [ObservableProperty] private string _vkn = "";
    [ObservableProperty] private string _adres = "";
    [ObservableProperty] private string _hesapDonemi = "";
    /// <summary>
    /// Load never sets this property, so the report always shows this initial text.
    /// </summary>
    [ObservableProperty] private string _defterTuru = "Yevmiye Defteri (e-Defter)";
    [ObservableProperty] private string _yazilim = "";
    [ObservableProperty] private string _olusturan = "";
    [ObservableProperty] private string _dosyaSayisi = "";
    [ObservableProperty] private string _yevmiyeAraligi = "";
    [ObservableProperty] private string _kayitTarihAraligi = "";
    [ObservableProperty] private string _toplamMadde = "";
    [ObservableProperty] private string _toplamSatir = "";
    [ObservableProperty] private string _toplamBorc = "";
    [ObservableProperty] private string _toplamAlacak = "";
    [ObservableProperty] private string _denge = "";
    [ObservableProperty] private bool _dengeOk;
    [ObservableProperty] private string _beratOzet = "";

    public void Refresh()
    {
        // Load repeats this check because it is also invoked directly as a command.
        if (!_main.Db.IsOpen) return;
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        // Must be assigned before LoadBeratlar runs, since that method reads the company VKN from
        // it.
        _ozeti = _main.Query.GetDefterOzeti();
        var c = _ozeti.Company;
        Unvan = c?.Title ?? "";
        Vkn = c?.Vkn ?? "";
        Adres = c?.Address ?? "";
        HesapDonemi = FormatDonem(c?.FiscalStart, c?.FiscalEnd);

        // An empty list shows a dash rather than a blank field; the creator list below is handled
        // the same way.
        Yazilim = _ozeti.SoftwareList.Count > 0 ? string.Join(", ", _ozeti.SoftwareList) : "—";
        Olusturan = _ozeti.CreatorList.Count > 0 ? string.Join(", ", _ozeti.CreatorList) : "—";
        DosyaSayisi = _ozeti.FileCount.ToString();
        // Only the first entry number decides between the range and the dash.
        YevmiyeAraligi = string.IsNullOrEmpty(_ozeti.FirstEntryNo)
            ? "—" : _ozeti.FirstEntryNo + " – " + _ozeti.LastEntryNo;
        KayitTarihAraligi = string.IsNullOrEmpty(_ozeti.FirstDate)
            ? "—" : FormatDate(_ozeti.FirstDate) + " – " + FormatDate(_ozeti.LastDate);
        ToplamMadde = _ozeti.EntryCount.ToString("N0", Tr);
        ToplamSatir = _ozeti.LineCount.ToString("N0", Tr);
        ToplamBorc = _ozeti.TotalDebit.ToString("N2", Tr);
        ToplamAlacak = _ozeti.TotalCredit.ToString("N2", Tr);
        // The balance is compared exactly with decimal zero, so any nonzero difference switches to
        // the warning text.
        DengeOk = _ozeti.Balance == 0m;
        Denge = DengeOk
            ? "Borç ve alacak toplamları eşit (denk)."
            : "DİKKAT: Borç - Alacak farkı " + _ozeti.Balance.ToString("N2", Tr) + " TL.";

        // The collection is cleared first so that a repeated load replaces the rows instead of
        // appending to them.
        Dosyalar.Clear();
        foreach (var f in _ozeti.Files)
        {
            Dosyalar.Add(new DefterDosyaRow
            {
                Donem = MonthDisplay(f.Month),
                Parca = f.PartNo,
                FisSayisi = f.EntryCount,
                Borc = f.TotalDebit,
                Alacak = f.TotalCredit,
                Yazilim = f.SourceApplication,
                Hash = f.Hash,
                Aktarim = f.ImportedAt
            });
        }

        LoadBeratlar();
    }

    private void LoadBeratlar()
    {
        Beratlar.Clear();
        // Rows are ordered by month, and within the same month type "Y" comes before every other
        // type.
        var list = _main.Query.GetBerats().OrderBy(b => b.Month).ThenBy(b => b.Type == "Y" ? 0 : 1).ToList();

        // A 10-character VKN selects corporate tax and any other length selects income tax; a
        // missing summary or company falls back to 10, i.e. corporate.
        bool kurumlar = (_ozeti?.Company?.Vkn.Length ?? 10) == 10;
        // Any setting value other than "Aylik", including no value, selects the temporary tax
        // period schedule.
        bool gecici = _main.Query.GetSetting("BeratTercihi") != "Aylik";
        var uzat = DeadlineService.LoadUzatmalar();
        // Deadlines are computed once from all the sorted months, and each row then looks up its
        // own month in the result.
        var durum = BeratDurumService.Hesapla(list.Select(b => b.Month), gecici, kurumlar, uzat);
        int yevmiye = 0, kebir = 0, gec = 0;
        foreach (var b in list)
        {
            if (b.Type == "Y") yevmiye++;
            else if (b.Type == "K") kebir++;

            string yasal = "", durumMetin = "", kind = "";
            // A month with no computed deadline leaves the deadline, status and kind blank and is
            // never counted as late.
            if (durum.TryGetValue(b.Month, out var d))
            {
                yasal = d.Effective.ToString("dd.MM.yyyy");
                var ev = BeratDurumService.Degerlendir(b.GibSigningTime, d.Effective);
                durumMetin = ev.Text;
                kind = ev.Kind;
                // Only the "late" kind feeds the warning count used in the summary text.
                if (kind == "late") gec++;
            }

            Beratlar.Add(new BeratGonderimRow
            {
                Donem = MonthDisplay(b.Month),
                Tur = b.Type == "Y" ? "Yevmiye" : b.Type == "K" ? "Kebir" : b.Type,
                GibOnay = FormatTime(b.GibSigningTime),
                YasalSonGun = yasal,
                Durum = durumMetin,
                DurumKind = kind,
                MukellefImza = FormatTime(b.MukellefSigningTime),
                BeratNo = b.DocNo,
                Uuid = b.Uuid
            });
        }
        // Every row comes from the list, so this count equals the list count; the note also states
        // the deadline preference and tax type used above.
        BeratOzet = Beratlar.Count == 0
            ? "İçe aktarılmış GİB berat dosyası yok. Beratları içe aktarmak için GIB-VKN-YYYYAA-YB/KB-*.xml dosyalarını da aktarın."
            : $"{yevmiye} yevmiye beratı, {kebir} kebir beratı içe aktarılmış." +
              (gec > 0 ? $"  DİKKAT: {gec} berat yasal süreden sonra onaylanmış." : "  Tüm beratlar yasal süresinde onaylanmış.") +
              $"  (Tercih: {(gecici ? "Geçici vergi dönemleri" : "Aylık")}, {(kurumlar ? "Kurumlar" : "Gelir")} vergisi — ayrıntı için Berat Kontrol ekranı.)";
    }

    /// <summary>
    /// Builds a new document on each call from the bound properties and row collections, so the
    /// report shows exactly what the last Load displayed.
    /// </summary>
    private ReportDocument BuildReport()
    {
        var doc = new ReportDocument
        {
            Title = "DEFTER BİLGİLERİ ÖZETİ",
            Subtitle = $"{Unvan}  •  VKN/TCKN: {Vkn}  •  Hesap Dönemi: {HesapDonemi}"
        };

        var mukellef = doc.AddFieldSection("1. Mükellef Bilgileri");
        mukellef.AddField("Ünvan / Ad Soyad", Unvan);
        mukellef.AddField("VKN / TCKN", Vkn);
        mukellef.AddField("Adres", Adres);
        mukellef.AddField("Hesap Dönemi", HesapDonemi);

        var defter = doc.AddFieldSection("2. Defter Bilgileri");
        defter.AddField("Defter Türü", DefterTuru);
        defter.AddField("Kullanılan Yazılım", Yazilim);
        defter.AddField("Defteri Oluşturan", Olusturan);
        defter.AddField("İçe Aktarılan Dosya Sayısı", DosyaSayisi);
        defter.AddField("Yevmiye Madde No Aralığı", YevmiyeAraligi);
        defter.AddField("Kayıt Tarih Aralığı", KayitTarihAraligi);
        defter.AddField("Toplam Yevmiye Madde Sayısı", ToplamMadde);
        defter.AddField("Toplam Satır Sayısı", ToplamSatir);
        defter.AddField("Toplam Borç (TL)", ToplamBorc);
        defter.AddField("Toplam Alacak (TL)", ToplamAlacak);
        defter.AddField("Borç-Alacak Dengesi", Denge);

        var dosyalar = doc.AddTableSection("3. Defter Dosyaları",
            "Dönem", "Parça", "Fiş Sayısı", "Borç (TL)", "Alacak (TL)", "Yazılım", "SHA-256 Özeti", "Aktarım");
        foreach (var d in Dosyalar)
            dosyalar.AddRow(d.Donem, d.Parca, d.FisSayisi, d.Borc, d.Alacak, d.Yazilim, d.Hash, d.Aktarim);
        // Each section's note is set only after all of its rows have been added.
        dosyalar.Note = "SHA-256 özeti, içe aktarılan e-defter dosyasının değişmezliğini (bütünlüğünü) teyit eder.";

        var berat = doc.AddTableSection("4. Berat / GİB Gönderim Bilgileri",
            "Dönem", "Tür", "GİB Onay (Gönderim) Zamanı", "Yasal Son Gün", "Durum", "Mükellef İmza Zamanı", "Berat Belge No", "Berat UUID");
        foreach (var b in Beratlar)
            berat.AddRow(b.Donem, b.Tur, b.GibOnay, b.YasalSonGun, b.Durum, b.MukellefImza, b.BeratNo, b.Uuid);
        berat.Note = BeratOzet;

        return doc;
    }

    [RelayCommand]
    private void ExportWord()
    {
        // The Excel and PDF exports below share this guard, so they do nothing before the first
        // successful load.
        if (_ozeti is null) return;
        WordExportService.ExportDocument(BuildReport());
    }

    [RelayCommand]
    private void ExportExcel()
    {
        if (_ozeti is null) return;
        ExcelExportService.ExportDocument(BuildReport());
    }

    [RelayCommand]
    private void ExportPdf()
    {
        if (_ozeti is null) return;
        PdfExportService.PreviewDocument(BuildReport());
    }

    [RelayCommand]
    private void ExportReportPackage()
    {
        // Unlike the other exports, this one also checks the database, because it runs further
        // queries.
        if (!_main.Db.IsOpen || _ozeti is null) return;

        var doc = BuildReport();
        // Only the title is replaced; the subtitle set in BuildReport is kept.
        doc.Title = "Defter Rapor Paketi";

        var mizanRows = _main.Query.GetMizan(false, null, null, false);
        // Sections 5 to 8 continue the numbering after the four sections BuildReport adds.
        var mizan = doc.AddTableSection("5. Mizan (Kebir)",
            "Hesap Kodu", "Hesap Adı", "Borç", "Alacak", "Borç Bakiye", "Alacak Bakiye");
        foreach (var r in mizanRows)
            mizan.AddRow(r.Code, r.Name, r.Debit, r.Credit, r.DebitBalance, r.CreditBalance);

        var (bilancoRows, aktif, pasif) = _main.Query.GetBilanco(null);
        var bilancoSection = doc.AddTableSection("6. Bilanço", "Kod", "Hesap / Grup", "Tutar");
        foreach (var r in bilancoRows)
            bilancoSection.AddRow(r.Code, new string(' ', r.Indent * 2) + r.Name, r.Amount);
        // This interpolation formats with the current culture, not with the Turkish culture used
        // in Load.
        bilancoSection.Note = $"Aktif: {aktif:N2}  |  Pasif: {pasif:N2}";

        var gelirRows = _main.Query.GetGelirTablosu(null, null, false, true);
        var gelirSection = doc.AddTableSection("7. Gelir Tablosu", "Kod", "Kalem", "Tutar");
        foreach (var r in gelirRows)
            gelirSection.AddRow(r.Code, new string(' ', r.Indent * 2) + r.Name, r.Amount);

        doc.AddFieldSection("8. Doğrulama Notu")
            .AddField("İmza", "XAdES imza bütünlüğü ve KamuSM (mali mühür) sertifika zinciri Berat Kontrol ekranında doğrulanır; CRL çevrimiçi denenir.");

        PdfExportService.PreviewDocument(doc);
    }

    /// <summary>
    /// "202403" becomes "2024-03"; a value of any other length is returned unchanged.
    /// </summary>
    private static string MonthDisplay(string m) =>
        m.Length == 6 ? $"{m[..4]}-{m[4..]}" : m;

    private static string FormatDate(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy") : iso;

    private static string FormatTime(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy HH:mm") : iso;

    private static string FormatDonem(string? start, string? end)
    {
        var s = FormatDate(start ?? "");
        var e = FormatDate(end ?? "");
        // The dash appears only when both ends are missing; if just one is present, the other side
        // of the dash is left empty.
        return string.IsNullOrWhiteSpace(start) && string.IsNullOrWhiteSpace(end) ? "—" : $"{s} – {e}";
    }
}
