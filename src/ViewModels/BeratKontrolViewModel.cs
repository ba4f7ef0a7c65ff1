/*
 * Builds a month-by-month table for the open company's fiscal period. For each month it works out
 * a deadline and checks whether the "Y" and "K" berat records were signed by that deadline. It
 * also shows their stored XAdES verification results and a one-line Summary. The editable
 * Uzatmalar list is loaded once at construction and saved back through DeadlineService. Load
 * rebuilds Rows and Summary from the database, the calendar returned by BeratTakvimi.Load and the
 * current extension list. The calendar update and the signature check both call Load after
 * changing data. The exports read Rows as the last Load left them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;
using Microsoft.Win32;

namespace EdefterGoruntuleyici.ViewModels;

public partial class BeratKontrolViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Supplies the database state, query layer and company info; the data-driven methods return
    /// early while _main.Db is not open.
    /// </summary>
    private readonly MainViewModel _main;
    [ObservableProperty] private bool _geciciVergiTercihi;
    [ObservableProperty] private UzatmaRow? _selectedUzatma;
    [ObservableProperty] private bool _uzatmaPaneliAcik;
    [ObservableProperty] private bool _isBusy;

    // GİB Vergi Takvimi'nden çekilen resmi berat son-gün kayıtları (dönem, tür)
    private List<GibBeratKaydi> _takvim = new();

    /// <summary>
    /// Refresh treats any stored value other than "Aylik", including a missing setting, as the
    /// GeciciVergi preference.
    /// </summary>
    private const string TercihKey = "BeratTercihi";

    public ObservableCollection<BeratRow> Rows { get; } = new();
    /// <summary>
    /// Load converts this collection on every run, so unsaved edits already change the computed
    /// deadlines.
    /// </summary>
    public ObservableCollection<UzatmaRow> Uzatmalar { get; } = new();
    [ObservableProperty] private string _summary = "";

    public BeratKontrolViewModel(MainViewModel main)
    {
        _main = main;
        // Extensions load here without the database, so the panel has content before any company
        // is opened.
        LoadUzatmalar();
    }

    public void Refresh()
    {
        if (!_main.Db.IsOpen) return;
        // If this assignment changes the value, OnGeciciVergiTercihiChanged also saves the setting
        // and calls Load, so Load can run twice in one refresh.
        GeciciVergiTercihi = _main.Query.GetSetting(TercihKey) != "Aylik";
        Load();
    }

    partial void OnGeciciVergiTercihiChanged(bool value)
    {
        if (!_main.Db.IsOpen) return;
        // The preference is persisted as text, "GeciciVergi" for true and "Aylik" for false, which
        // is what Refresh reads back.
        _main.Query.SetSetting(TercihKey, value ? "GeciciVergi" : "Aylik");
        Load();
    }

    private void LoadUzatmalar()
    {
        // Clearing first keeps repeated calls from duplicating entries.
        Uzatmalar.Clear();
        foreach (var u in DeadlineService.LoadUzatmalar())
            Uzatmalar.Add(new UzatmaRow
            {
                AsilTarih = u.AsilTarih,
                UzatilanTarih = u.UzatilanTarih,
                Donemler = u.Donemler,
                Aciklama = u.Aciklama,
            });
    }

    [RelayCommand]
    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        // Rows are cleared before the company check, so a missing company leaves an empty table
        // while Summary keeps its previous text.
        Rows.Clear();

        var company = _main.Query.GetCompany();
        if (company == null) return;

        var tercih = GeciciVergiTercihi ? BeratTercihi.GeciciVergi : BeratTercihi.Aylik;
        // A 10-character Vkn selects the corporate-tax case (shown as "Kurumlar vergisi"); any
        // other length is treated as income tax.
        var kurumlar = company.Vkn.Length == 10;

        var uzatmalar = Uzatmalar.Select(u => new UzatmaKaydi
        {
            AsilTarih = u.AsilTarih,
            UzatilanTarih = u.UzatilanTarih,
            Donemler = u.Donemler,
            Aciklama = u.Aciklama,
        }).ToList();

        // Grouping by (Month, Type) keeps only the first record per pair, so duplicates do not
        // make ToDictionary throw.
        var berats = _main.Query.GetBerats()
            .GroupBy(b => (b.Month, b.Type))
            .ToDictionary(g => g.Key, g => g.First());

        // GİB takvimini yükle ve bu tercih + mükellef sınıfı için son günleri haritala
        _takvim = BeratTakvimi.Load(uzatmalar);
        // Keeps calendar entries matching the preference and taxpayer class, then picks one per
        // month; Deadline values are compared as strings, so the highest by text order wins.
        var resmi = _takvim.Where(g => g.GeciciVergi == GeciciVergiTercihi && g.GelirVergisi == !kurumlar)
            .GroupBy(g => g.Month).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Deadline).First());

        // Counts only months whose chosen entry's Kaynak is exactly "GİB takvimi", not every
        // calendar-sourced month.
        int gibCount = 0;
        foreach (var m in GetFiscalMonths(company))
        {
            // The rule-based date is always computed and shown as YasalSonGun, even when a
            // calendar date overrides the effective deadline.
            var baseDate = DeadlineService.GetBaseDeadline(m, tercih, kurumlar);

            DateTime deadline;
            string kaynak;
            // A calendar entry is used only if its Deadline parses; otherwise the base date plus
            // matching extensions is used, labelled "Hesaplanan".
            if (resmi.TryGetValue(m, out var g) && DateTime.TryParse(g.Deadline, out var d))
            {
                deadline = d;
                kaynak = g.Kaynak;
                if (kaynak == "GİB takvimi") gibCount++;
            }
            else
            {
                deadline = DeadlineService.ApplyExtensions(baseDate, uzatmalar, m);
                kaynak = "Hesaplanan";
            }

            // Month keys are "yyyyMM", so "202403" displays as "2024-03".
            var row = new BeratRow
            {
                Month = m[..4] + "-" + m[4..],
                YasalSonGun = baseDate.ToString("dd.MM.yyyy"),
                GecerliSonGun = deadline.ToString("dd.MM.yyyy"),
                Kaynak = kaynak,
            };

            (row.YevmiyeOnay, row.YevmiyeDurum, row.YevmiyeKind) = Evaluate(berats, m, "Y", deadline);
            (row.KebirOnay, row.KebirDurum, row.KebirKind) = Evaluate(berats, m, "K", deadline);

            // Identifier and signature columns stay at their defaults when the record is absent,
            // matching the "missing" status from Evaluate.
            if (berats.TryGetValue((m, "Y"), out var by))
            {
                row.YevmiyeUuid = by.Uuid;
                row.YevmiyeBeratNo = by.DocNo;
                row.YevmiyeMukellefOnay = FormatTime(by.MukellefSigningTime);
                (row.YevmiyeImza, row.YevmiyeImzaKind) = FormatSignature(by);
                row.YevmiyeImzaDetay = FormatSignatureTooltip(by);
            }
            if (berats.TryGetValue((m, "K"), out var bk))
            {
                row.KebirUuid = bk.Uuid;
                row.KebirBeratNo = bk.DocNo;
                row.KebirMukellefOnay = FormatTime(bk.MukellefSigningTime);
                (row.KebirImza, row.KebirImzaKind) = FormatSignature(bk);
                row.KebirImzaDetay = FormatSignatureTooltip(bk);
            }

            Rows.Add(row);
        }

        // These count rows, not records: a month with "Y" late and "K" missing adds one to both
        // late and miss.
        int late = Rows.Count(r => r.YevmiyeKind == "late" || r.KebirKind == "late");
        int miss = Rows.Count(r => r.YevmiyeKind == "missing" || r.KebirKind == "missing");
        int xOk = Rows.Count(r => r.YevmiyeImzaKind == "ok" || r.KebirImzaKind == "ok");
        int xFail = Rows.Count(r => r.YevmiyeImzaKind == "fail" || r.KebirImzaKind == "fail");
        var kaynakOzet = gibCount > 0
            ? $"{gibCount} ayın son günü resmi GİB takviminden"
            : "GİB verisi yok — 'GİB Takviminden Güncelle' ile resmi tarihleri çekebilirsiniz";

        Summary = $"{Rows.Count} ay   |   Geç yüklenen: {late}   Berat bulunamayan: {miss}   |   " +
                  $"XAdES geçerli: {xOk}   geçersiz: {xFail}   |   " +
                  $"Tercih: {(GeciciVergiTercihi ? "Geçici vergi dönemleri" : "Aylık")}   |   " +
                  $"Mükellef: {(kurumlar ? "Kurumlar vergisi" : "Gelir vergisi")}   |   " +
                  kaynakOzet;
    }

    private static (string Text, string Kind) FormatSignature(BeratInfoRow b)
    {
        // A value of 1 is valid, 0 is invalid, and anything else counts as unverified; stored
        // detail text replaces the default label.
        return b.SignatureOk switch
        {
            1 => (string.IsNullOrWhiteSpace(b.SignatureDetail) ? "Geçerli" : b.SignatureDetail, "ok"),
            0 => (string.IsNullOrWhiteSpace(b.SignatureDetail) ? "Geçersiz" : b.SignatureDetail, "fail"),
            _ => ("Doğrulanmadı", "unknown"),
        };
    }

    private static string FormatSignatureTooltip(BeratInfoRow b)
    {
        var l = new List<string>();
        if (!string.IsNullOrWhiteSpace(b.SignerSubject))
            l.Add("İmzalayan: " + b.SignerSubject);
        if (!string.IsNullOrWhiteSpace(b.SignatureDetail))
            l.Add(b.SignatureDetail);
        // Each present part goes on its own line; with neither present the tooltip gives the fixed
        // no-result text.
        return l.Count > 0 ? string.Join(Environment.NewLine, l) : "XAdES doğrulama sonucu yok";
    }

    [RelayCommand]
    private async Task GibGuncelleAsync()
    {
        // IsBusy is shared with VerifySignaturesAsync, so neither can start while the other is
        // running.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var gelen = await GibTakvimService.FetchAsync();
            // An empty fetch only warns and leaves _takvim unchanged.
            if (gelen.Count == 0)
            {
                MessageBox.Show("GİB takviminden berat kaydı alınamadı (yanıt boş).", "GİB Vergi Takvimi",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _takvim = BeratTakvimi.MergeGib(_takvim, gelen);
            Load();   // ekranı birleşik takvimle yeniden kur

            // gelen is non-empty here, so First and Last cannot throw; "yyyyMM" strings sort
            // chronologically, e.g. "202401" shows as "2024-01".
            var aylar = gelen.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();
            MessageBox.Show(
                $"{gelen.Count} resmi berat kaydı alındı ve takvime işlendi.\n" +
                $"GİB'in yayınladığı dönemler: {aylar.First()[..4]}-{aylar.First()[4..]} … " +
                $"{aylar.Last()[..4]}-{aylar.Last()[4..]}\n" +
                "(GİB takvimi daha eski dönemleri içermez; onlar kural + sirküler listesinden hesaplanır.)\n\n" +
                $"Tüm takvim {BeratTakvimi.FilePath} dosyasında tutulur; elle düzenlenebilir ve çevrimdışı kullanılır.",
                "GİB Vergi Takvimi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Errors from the fetch, merge or reload end up here; the finally block clears IsBusy
            // on every path, including the early return.
            MessageBox.Show("GİB takvimi alınamadı: " + ex.Message +
                            "\n\nİnternet bağlantısını kontrol edin; son günler kayıtlı takvimden/hesaptan gösterilmeye devam eder.",
                "GİB Vergi Takvimi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string FormatTime(string? isoTime)
    {
        // Null or unparsable times give an empty cell; parsing uses invariant culture and keeps
        // the timestamp's own offset.
        if (!DateTimeOffset.TryParse(isoTime, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dto)) return "";
        return dto.ToString("dd.MM.yyyy HH:mm");
    }

    private static (string Text, string Status, string Kind) Evaluate(
        Dictionary<(string, string), BeratInfoRow> berats, string month, string type, DateTime deadline)
    {
        // An absent record gets an empty approval cell and kind "missing".
        if (!berats.TryGetValue((month, type), out var b))
            return ("", "Berat bulunamadı", "missing");

        var iso = b.GibSigningTime;
        // An unreadable signing time returns the raw text with kind "missing", so it is counted as
        // not found in the summary.
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dto))
            return (iso, "İmza zamanı okunamadı", "missing");

        var local = dto.ToString("dd.MM.yyyy HH:mm");
        var signedDate = dto.Date;
        // Only calendar dates are compared, so a signature at 23:59 on the deadline day is on
        // time.
        if (signedDate <= deadline.Date)
            return (local, "Zamanında", "ok");

        // Example: deadline 15.04.2024 and signing time 2024-04-17T09:00+03:00 give 2 days and
        // "GEÇ (2 gün)".
        var gun = (signedDate - deadline.Date).Days;
        return (local, $"GEÇ ({gun} gün)", "late");
    }

    private static List<string> GetFiscalMonths(CompanyRow company)
    {
        DateTime start, end;
        // If either fiscal date fails to parse, the current calendar year is used for both ends.
        if (!DateTime.TryParse(company.FiscalStart, out start) || !DateTime.TryParse(company.FiscalEnd, out end))
        {
            var y = DateTime.Now.Year;
            start = new DateTime(y, 1, 1);
            end = new DateTime(y, 12, 31);
        }
        var months = new List<string>();
        // Starts at the first day of the start month and includes every month whose first day is
        // not after end; 2024-03-15 to 2024-12-31 yields "202403" through "202412".
        for (var d = new DateTime(start.Year, start.Month, 1); d <= end; d = d.AddMonths(1))
            months.Add(d.ToString("yyyyMM"));
        return months;
    }

    [RelayCommand]
    private void ToggleUzatmaPaneli() => UzatmaPaneliAcik = !UzatmaPaneliAcik;

    [RelayCommand]
    private void AddUzatma() => Uzatmalar.Add(new UzatmaRow
    {
        AsilTarih = DateTime.Now.ToString("yyyy-MM-dd"),
        UzatilanTarih = "",
        Aciklama = "",
    });

    [RelayCommand]
    private void RemoveUzatma()
    {
        if (SelectedUzatma != null)
            Uzatmalar.Remove(SelectedUzatma);
    }

    [RelayCommand]
    private void SaveUzatmalar()
    {
        var records = new List<UzatmaKaydi>();
        foreach (var u in Uzatmalar)
        {
            // Rows with both dates blank are skipped rather than treated as errors.
            if (string.IsNullOrWhiteSpace(u.AsilTarih) && string.IsNullOrWhiteSpace(u.UzatilanTarih)) continue;
            // One bad row aborts the whole save before anything is written.
            if (!DateTime.TryParse(u.AsilTarih, out _) || !DateTime.TryParse(u.UzatilanTarih, out _))
            {
                MessageBox.Show($"Geçersiz tarih: '{u.AsilTarih}' / '{u.UzatilanTarih}'. " +
                                "Tarihler yyyy-AA-gg biçiminde olmalı (örn. 2026-06-15).",
                    "Uzatma Listesi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            records.Add(new UzatmaKaydi
            {
                AsilTarih = u.AsilTarih,
                UzatilanTarih = u.UzatilanTarih,
                Donemler = u.Donemler,
                Aciklama = u.Aciklama,
            });
        }
        DeadlineService.SaveUzatmalar(records);
        // Reloads so the table reflects the saved extension list.
        Load();
    }

    [RelayCommand]
    private async Task VerifySignaturesAsync()
    {
        if (!_main.Db.IsOpen || IsBusy) return;

        // The dialog opens before IsBusy is set, so cancelling leaves the busy state untouched.
        var dlg = new OpenFolderDialog
        {
            Title = "GİB berat XML dosyalarının bulunduğu klasörü seçin (GIB-…-YB/KB-*.xml)",
        };
        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        try
        {
            var folder = dlg.FolderName;
            // Searches subfolders on a worker thread for "GIB-*.xml" names containing "-YB-" or
            // "-KB-", ignoring case.
            var files = await Task.Run(() => Directory.EnumerateFiles(folder, "GIB-*.xml", SearchOption.AllDirectories)
                .Where(f =>
                {
                    var name = Path.GetFileName(f);
                    return name.Contains("-YB-", StringComparison.OrdinalIgnoreCase)
                           || name.Contains("-KB-", StringComparison.OrdinalIgnoreCase);
                })
                .ToList());

            if (files.Count == 0)
            {
                MessageBox.Show("Klasörde GIB-…-YB/KB berat dosyası bulunamadı.", "XAdES Doğrulama",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int ok = 0, fail = 0, updated = 0;
            // Files are verified one after another on a single background task, so the counters
            // are updated sequentially and read only after the await.
            await Task.Run(() =>
            {
                foreach (var file in files)
                {
                    var result = XadesVerificationService.VerifyFile(file);
                    if (result.Ok)
                        ok++;
                    else
                        fail++;

                    var fileName = Path.GetFileName(file);
                    // Records are matched by file name; the returned count is added up, so one
                    // file can update several records or none.
                    updated += _main.Query.UpdateBeratSignature(fileName, result);
                }
            });

            // Reloads so the table and summary show the newly stored signature results.
            Load();
            MessageBox.Show(
                $"{files.Count} berat dosyası tarandı.\n" +
                $"Geçerli: {ok}   Geçersiz: {fail}\n" +
                $"Veritabanında güncellenen kayıt: {updated}\n\n" +
                "Not: İmza bütünlüğü + KamuSM mali mühür zinciri doğrulanır; CRL çevrimiçi denenir.",
                "XAdES Doğrulama",
                MessageBoxButton.OK,
                fail > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("İmza doğrulama hatası: " + ex.Message, "XAdES Doğrulama",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ExportExcel()
    {
        // Headers and row values are matched by position; "Hesaplanan Son Gün" holds YasalSonGun.
        ExcelExportService.Export("Berat Kontrol",
            new[] { "Dönem", "Yevmiye GİB Onayı", "Yevmiye Durum", "Yevmiye XAdES", "Kebir GİB Onayı", "Kebir Durum", "Kebir XAdES",
                "Hesaplanan Son Gün", "Geçerli Son Gün", "Kaynak", "Yevmiye Berat No (UUID)", "Yevmiye Belge No", "Kebir Berat No (UUID)", "Kebir Belge No" },
            Rows.Select(r => (IReadOnlyList<object>)new object[] { r.Month, r.YevmiyeOnay, r.YevmiyeDurum, r.YevmiyeImza, r.KebirOnay, r.KebirDurum, r.KebirImza,
                r.YasalSonGun, r.GecerliSonGun, r.Kaynak, r.YevmiyeUuid, r.YevmiyeBeratNo, r.KebirUuid, r.KebirBeratNo }));
    }

    [RelayCommand]
    private void ExportPdf()
    {
        PdfExportService.Preview("Berat Kontrol", _main.CompanyInfo, PdfHeaders,
            PdfRows());
    }

    /// <summary>
    /// Nine columns that must stay in the same order as the values in PdfRows; the base deadline
    /// and identifiers are left out.
    /// </summary>
    private static readonly string[] PdfHeaders =
    {
        "Dönem", "Yevmiye Onay", "Yevmiye Durum", "Yevmiye XAdES", "Kebir Onay", "Kebir Durum", "Kebir XAdES", "Geçerli Son Gün", "Kaynak"
    };

    /// <summary>
    /// Built lazily from Rows, so the rows are read when the preview enumerates them.
    /// </summary>
    private IEnumerable<IReadOnlyList<object>> PdfRows()
        => Rows.Select(r => (IReadOnlyList<object>)new object[]
        { r.Month, r.YevmiyeOnay, r.YevmiyeDurum, r.YevmiyeImza, r.KebirOnay, r.KebirDurum, r.KebirImza, r.GecerliSonGun, r.Kaynak });
}
