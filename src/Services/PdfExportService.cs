/*
 * Turns either a flat table (headers plus rows of objects) or a sectioned report document into a
 * QuestPDF document, then shows it in a preview window or sends it to the system's print verb.
 * Both routes share the same builders, `BuildTableDocument` and `BuildReportDocument`, so
 * previewed and printed output look the same. Preview only opens the window and hands it a
 * deferred builder delegate. Print generates the PDF at once into a uniquely named temp file and
 * lets the shell print it. Numeric columns are found by the first non-null value in each column
 * and are right-aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Views;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace EdefterGoruntuleyici.Services;

/// <summary>PDF rapor ve tablo çıktısı üretir (QuestPDF).</summary>
public static class PdfExportService
{
    /// <summary>
    /// The static constructor runs before any member of this class is used, so the QuestPDF license
    /// is set before any document is generated.
    /// </summary>
    static PdfExportService() =>  QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

    /// <summary>Hazır rapor belgesini (başlık/satır/tablo) PDF'e aktarır.</summary>
    public static bool ExportDocument(ReportDocument doc)
    {
        // Artık diyaloga sormuyoruz — her çıktı otomatik önizlemede açılır,
        // oradan kaydet ya da geri dön.
        PreviewDocument(doc);
        // The result is always true because the preview opens without any dialog that could be
        // cancelled.
        return true;
    }

    /// <summary>Tablo/liste PDF'e aktarır.</summary>
    public static bool Export(string title, string subtitle,
        IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        // Diyalogsuz — önizleme açılır.
        Preview(title, subtitle, headers, rows);
        return true;
    }

    // ------------------------------------------------------------------
    //  Önizleme + yazdırma
    // ------------------------------------------------------------------

    /// <summary>
    /// Tabloyu/listeyi bir önizleme penceresi içinde gösterir. Hemen boş açılır,
    /// PDF arka planda üretilip hazır olunca gösterilir.
    /// </summary>
    public static void Preview(string title, string subtitle,
        IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        // The rows are enumerated only when the window invokes the builder. `ToList` materializes
        // them once, because `BuildTableDocument` walks the data twice: once for numeric detection
        // and once for the cells.
        ShowPreviewAsync(title, Sanitize(title) + ".pdf",
            () => { var data = rows.ToList(); return BuildTableDocument(title, subtitle, headers, data); });
    }

    /// <summary>Hazır rapor belgesini (bölümler) bir önizleme penceresinde gösterir.</summary>
    public static void PreviewDocument(ReportDocument doc)
    {
        // The suggested file name comes from the title with invalid file-name characters replaced,
        // for example "A/B" becomes "A_B.pdf".
        ShowPreviewAsync(doc.Title, Sanitize(doc.Title) + ".pdf", () => BuildReportDocument(doc));
    }

    /// <summary>
    /// Önizleme penceresini açar ve belge üretimini başlatır — önizleme hemen
    /// boş açılır, bitince PDF görünür.
    /// </summary>
    private static void ShowPreviewAsync(string title, string suggestedName,
        Func<IDocument> buildDocument)
    {
        // Clears any wait cursor left by the caller, because generation no longer blocks this
        // thread once the window is open.
        System.Windows.Input.Mouse.OverrideCursor = null;
        // The owner is null when there is no current application or main window, and the preview
        // then opens unowned.
        var owner = System.Windows.Application.Current?.MainWindow;
        var win = new PdfPreviewWindow(title, suggestedName) { Owner = owner };
        // The window is shown before generation starts so it appears empty right away, and the PDF
        // fills in when the builder finishes.
        win.Show();
        win.BeginGenerate(buildDocument);
    }

    /// <summary>Tabloyu yazdırır — sistemin PDF görüntüleyicisinde açıp yazdırma iletişim kutusunu gösterir.</summary>
    public static void Print(string title, string subtitle,
        IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        // A wait cursor is shown because generation here runs synchronously on the calling thread.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var data = rows.ToList();
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EdefterGoruntuleyici", "pdf-print");
            System.IO.Directory.CreateDirectory(dir);
            // A fresh GUID name means repeated prints never overwrite a file the PDF viewer may
            // still have open.
            var path = System.IO.Path.Combine(dir, $"{Guid.NewGuid():N}.pdf");
            BuildTableDocument(title, subtitle, headers, data).GeneratePdf(path);
            // The "print" verb needs `UseShellExecute`, so the shell hands the file to whatever
            // application is associated with PDF printing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                Verb = "print",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Yazdırma başlatılamadı: " + ex.Message, "Yazdır",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    /// <summary>Hazır rapor belgesini yazdırır.</summary>
    public static void PrintDocument(ReportDocument doc)
    {
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EdefterGoruntuleyici", "pdf-print");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, $"{Guid.NewGuid():N}.pdf");
            // Same temp-file and print-verb path as `Print`, but built from the sectioned report
            // layout.
            BuildReportDocument(doc).GeneratePdf(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                Verb = "print",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Yazdırma başlatılamadı: " + ex.Message, "Yazdır",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    // ------------------------------------------------------------------
    //  Düz tablo
    // ------------------------------------------------------------------

    private static IDocument BuildTableDocument(string title, string subtitle,
        IReadOnlyList<string> headers, List<IReadOnlyList<object?>> data)
    {
        // Rakam hücreleri sağa hizalanır; sütun sayısına göre yön seçilir
        var numeric = new bool[headers.Count];
        for (int c = 0; c < headers.Count; c++)
        {
            // The type of a column's first non-null value decides whether it is numeric. Rows
            // shorter than the header list count as null there. Example: the values null, then
            // 12.5m, make the column numeric. If the first non-null value is "x", the column is
            // text even if decimals follow. Empty data leaves every column non-numeric.
            var first = data.Select(r => c < r.Count ? r[c] : null).FirstOrDefault(v => v is not null);
            numeric[c] = first is decimal or int or long;
        }

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                // More than six columns switches to landscape, so seven headers print on a rotated
                // A4 page.
                page.Size(headers.Count > 6 ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(t => t.FontSize(8).FontFamily("Segoe UI"));

                page.Header().Column(col =>
                {
                    col.Item().Text(title).FontSize(13).Bold();
                    if (!string.IsNullOrWhiteSpace(subtitle))
                        col.Item().Text(subtitle).FontSize(8.5f).FontColor(Colors.Grey.Darken1);
                    // The timestamp is taken when the document is composed, not when it is
                    // displayed.
                    col.Item().PaddingTop(2).Text($"Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm}  —  E-Defter Görüntüleyici")
                        .FontSize(7.5f).FontColor(Colors.Grey.Medium);
                    col.Item().PaddingTop(4);
                });

                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        for (int c = 0; c < headers.Count; c++)
                            columns.RelativeColumn(numeric[c] ? 1.1f : (c == 0 ? 0.9f : 2.2f));
                    });

                    // QuestPDF repeats the table header on every page the table spans.
                    table.Header(header =>
                    {
                        foreach (var h in headers)
                        {
                            header.Cell().Background(Colors.Grey.Lighten3)
                                .BorderBottom(0.8f).BorderColor(Colors.Grey.Darken1)
                                .PaddingVertical(3).PaddingHorizontal(4)
                                .Text(h).Bold().FontSize(8);
                        }
                    });

                    foreach (var row in data)
                    {
                        // Each row emits exactly `headers.Count` cells, so the table wraps cells
                        // into rows correctly. Missing values render empty and extra values are
                        // ignored.
                        for (int c = 0; c < headers.Count; c++)
                        {
                            var val = c < row.Count ? row[c] : null;
                            var cell = table.Cell().BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2)
                                .PaddingVertical(2).PaddingHorizontal(4);
                            // A decimal goes through `FormatMoney` and an int or long through
                            // `FormatInteger`. Anything else uses `ToString`, and null becomes an
                            // empty string.
                            var text = val switch
                            {
                                decimal d => AppCulture.FormatMoney(d),
                                int i => AppCulture.FormatInteger(i),
                                long l => AppCulture.FormatInteger(l),
                                _ => val?.ToString() ?? "",
                            };
                            // Alignment follows the column flag, not the cell's own type, so a
                            // text value in a numeric column is still right-aligned.
                            if (numeric[c]) cell.AlignRight().Text(text);
                            else cell.Text(text);
                        }
                    }
                });

                page.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Colors.Grey.Medium));
                    t.Span("Sayfa ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    // The footer reads "Sayfa n / total". The total is resolved by QuestPDF after
                    // layout.
                    t.TotalPages();
                });
            });
        });
    }

    // ------------------------------------------------------------------
    //  Bölümlü rapor
    // ------------------------------------------------------------------

    private static IDocument BuildReportDocument(ReportDocument doc)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI"));

                page.Header().Column(col =>
                {
                    col.Item().Text(doc.Title).FontSize(15).Bold();
                    if (!string.IsNullOrWhiteSpace(doc.Subtitle))
                        col.Item().Text(doc.Subtitle).FontSize(9).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingTop(2).Text($"Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm}  —  E-Defter Görüntüleyici")
                        .FontSize(7.5f).FontColor(Colors.Grey.Medium);
                });

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Spacing(12);

                    foreach (var section in doc.Sections)
                    {
                        col.Item().Column(sec =>
                        {
                            sec.Item().PaddingBottom(4)
                                .BorderBottom(0.8f).BorderColor(Colors.Grey.Darken1)
                                .Text(section.Heading).FontSize(11).Bold();

                            // `IsTable` takes precedence over `Fields`. A section with neither
                            // shows only its heading and an optional note.
                            if (section.IsTable)
                            {
                                RenderTable(sec, section);
                            }
                            else if (section.Fields != null)
                            {
                                RenderFields(sec, section);
                            }

                            if (!string.IsNullOrWhiteSpace(section.Note))
                            {
                                // The note is placed after the table or field list, inside the
                                // same section column.
                                sec.Item().PaddingTop(3).Text(section.Note).FontSize(7.5f).FontColor(Colors.Grey.Darken1).Italic();
                            }
                        });
                    }
                });

                page.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Colors.Grey.Medium));
                    t.Span("Sayfa ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        });
    }

    private static void RenderFields(ColumnDescriptor col, ReportSection section)
    {
        col.Item().PaddingTop(4).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // The label and value columns split the width 1.1 to 2.4.
                c.RelativeColumn(1.1f);
                c.RelativeColumn(2.4f);
            });
            // The null-forgiving operator relies on the caller having checked `Fields` for null
            // before calling. Each pair fills one row: a semibold label on the left and its value
            // on the right.
            foreach (var (label, value) in section.Fields!)
            {
                table.Cell().PaddingVertical(1.5f).Text(label).SemiBold();
                table.Cell().PaddingVertical(1.5f).Text(value);
            }
        });
    }

    private static void RenderTable(ColumnDescriptor col, ReportSection section)
    {
        var headers = section.Headers;
        var data = section.Rows;
        var numeric = new bool[headers.Count];
        for (int c = 0; c < headers.Count; c++)
        {
            // Same first-non-null rule as in the flat table, applied to the section's own headers
            // and rows.
            var first = data.Select(r => c < r.Count ? r[c] : null).FirstOrDefault(v => v is not null);
            numeric[c] = first is decimal or int or long;
        }

        col.Item().PaddingTop(4).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                for (int c = 0; c < headers.Count; c++)
                    columns.RelativeColumn(numeric[c] ? 1.1f : 1.8f);
            });

            table.Header(header =>
            {
                foreach (var h in headers)
                {
                    header.Cell().Background(Colors.Grey.Lighten3)
                        .BorderBottom(0.8f).BorderColor(Colors.Grey.Darken1)
                        .PaddingVertical(3).PaddingHorizontal(4)
                        .Text(h).Bold().FontSize(8);
                }
            });

            foreach (var row in data)
            {
                for (int c = 0; c < headers.Count; c++)
                {
                    var val = c < row.Count ? row[c] : null;
                    var cell = table.Cell().BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2)
                        .PaddingVertical(2).PaddingHorizontal(4);
                    var text = val switch
                    {
                        decimal d => AppCulture.FormatMoney(d),
                        int i => AppCulture.FormatInteger(i),
                        long l => AppCulture.FormatInteger(l),
                        _ => val?.ToString() ?? "",
                    };
                    // Cells are set to font size 8 explicitly because the report's default text
                    // size is 9.
                    if (numeric[c]) cell.AlignRight().Text(text).FontSize(8);
                    else cell.Text(text).FontSize(8);
                }
            }
        });
    }

    internal static string Sanitize(string s)
    {
        // Each invalid file-name character is replaced with '_'. Dots and spaces are kept
        // unchanged.
        foreach (var ch in System.IO.Path.GetInvalidFileNameChars())
            s = s.Replace(ch, '_');
        return s;
    }
}
