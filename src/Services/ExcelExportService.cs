using System.Diagnostics;
using System.IO;
using System.Windows;
using ClosedXML.Excel;
using EdefterGoruntuleyici.Models;
using Microsoft.Win32;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Excel'e (.xlsx) gönderim: tablo ya da bölümlü rapor ClosedXML ile çalışma
/// kitabına yazılır, kaydedilir ve açılır. Sayılar ve tarihler hücreye kendi
/// türüyle yazılır, böylece Excel'de hesaplanabilir.
/// </summary>
public static class ExcelExportService
{
    private const string MoneyFormat = "#,##0.00";

    /// <summary>Başlık + sütun adları + satırlardan oluşan tabloyu Excel'e aktarır.</summary>
    public static bool Export(string title, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows) =>
        Save(title, (ws, row) => WriteTable(ws, row, headers, rows));

    /// <summary>Hazır rapor belgesini (bölümler alt alta) Excel'e aktarır.</summary>
    public static bool ExportDocument(ReportDocument doc) =>
        Save(doc.Title, (ws, row) =>
        {
            foreach (var section in doc.Sections)
            {
                ws.Cell(row, 1).Value = section.Heading;
                ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
                row++;
                // As in the Word and PDF exports, a table section ignores its Fields.
                if (section.IsTable)
                    row = WriteTable(ws, row, section.Headers, section.Rows);
                else if (section.Fields != null)
                    foreach (var (label, value) in section.Fields)
                    {
                        ws.Cell(row, 1).Value = label;
                        ws.Cell(row, 1).Style.Font.Bold = true;
                        ws.Cell(row, 2).Value = value;
                        row++;
                    }
                if (!string.IsNullOrWhiteSpace(section.Note))
                {
                    ws.Cell(row, 1).Value = section.Note;
                    ws.Cell(row, 1).Style.Font.Italic = true;
                    row++;
                }
                // One empty row separates the sections.
                row++;
            }
            return row;
        }, doc.Subtitle);

    /// <summary>
    /// Kaydetme diyaloğunu gösterir, başlığı yazar, gövdeyi <paramref name="writeBody"/>
    /// ile doldurur, dosyayı kaydedip açar.
    /// </summary>
    private static bool Save(string title, Func<IXLWorksheet, int, int> writeBody, string? subtitle = null)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Excel Çalışma Kitabı (*.xlsx)|*.xlsx",
            FileName = PdfExportService.Sanitize(title) + ".xlsx"
        };
        if (dlg.ShowDialog() != true) return false;

        try
        {
            using var wb = new XLWorkbook();
            // Sheet names allow at most 31 characters and none of : \ / ? * [ ].
            var sheetName = string.Concat(title.Select(c => ":\\/?*[]".Contains(c) ? '_' : c));
            if (sheetName.Length > 31) sheetName = sheetName[..31];
            var ws = wb.Worksheets.Add(string.IsNullOrWhiteSpace(sheetName) ? "Rapor" : sheetName);

            ws.Cell(1, 1).Value = title;
            ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
            int row = 2;
            if (!string.IsNullOrWhiteSpace(subtitle))
                ws.Cell(row++, 1).Value = subtitle;
            // The body starts after one empty row; the widths are fitted from there on, so the long
            // title in A1 does not widen the first column.
            int bodyStart = row + 1;
            writeBody(ws, bodyStart);
            ws.Columns().AdjustToContents(bodyStart);
            // Long headings and notes would make their column very wide; such text overflows into
            // the empty cells beside it instead.
            foreach (var column in ws.ColumnsUsed())
                if (column.Width > 60) column.Width = 60;

            wb.SaveAs(dlg.FileName);
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            // A typical cause is the same file still being open in Excel.
            MessageBox.Show("Excel dosyası oluşturulamadı: " + ex.Message, "Excel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Verilen satırdan başlayarak başlık satırını ve veri satırlarını yazar;
    /// sonraki boş satırın numarasını döndürür.
    /// </summary>
    private static int WriteTable(IXLWorksheet ws, int row, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        for (int c = 0; c < headers.Count; c++)
            ws.Cell(row, c + 1).Value = headers[c];
        if (headers.Count > 0)
        {
            var style = ws.Range(row, 1, row, headers.Count).Style;
            style.Font.Bold = true;
            style.Fill.BackgroundColor = XLColor.FromArgb(232, 238, 247);
        }
        row++;

        foreach (var cells in rows)
        {
            // A row longer than the headers keeps its extra cells; a shorter one leaves the rest
            // empty.
            for (int c = 0; c < cells.Count; c++)
            {
                var cell = ws.Cell(row, c + 1);
                switch (cells[c])
                {
                    case null: break;
                    case decimal d:
                        cell.Value = d;
                        cell.Style.NumberFormat.Format = MoneyFormat;
                        break;
                    case int i: cell.Value = i; break;
                    case long l: cell.Value = l; break;
                    case double x: cell.Value = x; break;
                    case DateTime t:
                        cell.Value = t;
                        // A value with a time of day keeps it; a plain date shows only the day.
                        cell.Style.DateFormat.Format = t.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
                        break;
                    case var v: cell.Value = v.ToString(); break;
                }
            }
            row++;
        }
        return row;
    }
}
