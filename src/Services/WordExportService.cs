/*
 * Writes a report as a hand-built RTF file at a path the user picks, then opens it with the
 * shell's default handler. ExportDocument emits the title, subtitle, timestamp and each section.
 * Table sections go through AppendTable and AppendRow. All user text passes through Esc, which
 * escapes braces, backslashes and non-ASCII characters so the output stays plain ASCII.
 */
using System.Globalization;
using System.IO;
using System.Text;
using EdefterGoruntuleyici.Models;
using Microsoft.Win32;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Word'e (.rtf) gönderim: rapor verisinden RTF belgesi üretir, kaydeder ve
/// açar. Kullanıcı Word içinde Farklı Kaydet'le .docx'e çevirebilir.
/// </summary>
public static class WordExportService
{
    /// <summary>
    /// Table width in twips (1440 per inch), i.e. 6.25 inches, split evenly across the columns.
    /// </summary>
    private const int PageWidthTwips = 9000;

    public static bool ExportDocument(ReportDocument doc)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Word Belgesi (*.rtf)|*.rtf",
            FileName = Sanitize(doc.Title) + ".rtf"
        };
        // Cancelling the dialog returns false and writes nothing.
        if (dlg.ShowDialog() != true) return false;

        var sb = new StringBuilder();
        sb.Append(@"{\rtf1\ansi\ansicpg1254\deff0{\fonttbl{\f0\fnil\fcharset162 Segoe UI;}}");
        sb.Append(@"\viewkind4\uc1\f0\fs20 ");
        // Font sizes are in half-points: a 15 pt title, then back to 10 pt body text.
        sb.Append(@"\fs30\b ").Append(Esc(doc.Title)).Append(@"\b0\fs20\par");
        if (!string.IsNullOrWhiteSpace(doc.Subtitle))
            sb.Append(@"\fs18 ").Append(Esc(doc.Subtitle)).Append(@"\fs20\par");
        sb.Append(@"\fs16 ").Append(Esc($"Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm} — E-Defter Görüntüleyici")).Append(@"\fs20\par\par");

        foreach (var section in doc.Sections)
        {
            sb.Append(@"\fs24\b ").Append(Esc(section.Heading)).Append(@"\b0\fs20\par");
            if (section.IsTable)
                AppendTable(sb, section);
            else if (section.Fields != null)
                foreach (var (label, value) in section.Fields)
                    sb.Append(@"{\b ").Append(Esc(label)).Append(@":}\tab ").Append(Esc(value)).Append(@"\par");
            if (!string.IsNullOrWhiteSpace(section.Note))
                sb.Append(@"\fs16\i ").Append(Esc(section.Note)).Append(@"\i0\fs20\par");
            sb.Append(@"\par");
        }
        sb.Append('}');

        // ASCII encoding is enough because Esc has already turned every non-ASCII character into
        // an escape.
        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.ASCII);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        return true;
    }

    private static void AppendTable(StringBuilder sb, ReportSection section)
    {
        var headers = section.Headers;
        var rows = section.Rows;
        int n = headers.Count;
        var numeric = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // A column's type is judged from its first non-null cell. A column that is null in
            // every row is treated as text.
            var sample = rows.Select(row => i < row.Count ? row[i] : null).FirstOrDefault(v => v != null);
            numeric[i] = sample is decimal or int or long;
        }

        var edges = new int[n];
        // Right edges of equal-width columns, e.g. 3 columns give 3000, 6000 and 9000.
        for (int i = 0; i < n; i++)
            edges[i] = PageWidthTwips * (i + 1) / n;

        AppendRow(sb, headers, edges, numeric, bold: true);
        foreach (var row in rows)
            AppendRow(sb, row, edges, numeric, bold: false);
    }

    private static void AppendRow(StringBuilder sb, IReadOnlyList<object?> cells, int[] edges, bool[] numeric, bool bold)
    {
        sb.Append(@"\trowd\trgaph108");
        for (int i = 0; i < edges.Length; i++)
            sb.Append(@"\clbrdrt\brdrs\brdrw10\clbrdrb\brdrs\brdrw10\cellx").Append(edges[i]);
        // The cell count follows the header count: missing cells print empty and extra cells are
        // dropped.
        for (int i = 0; i < edges.Length; i++)
        {
            object? v = i < cells.Count ? cells[i] : null;
            string text = v switch
            {
                null => "",
                decimal d => d.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
                _ => v.ToString() ?? ""
            };
            sb.Append(@"\intbl");
            sb.Append(numeric[i] ? @"\qr " : @"\ql ");
            if (bold) sb.Append(@"\b ");
            sb.Append(Esc(text));
            if (bold) sb.Append(@"\b0");
            sb.Append(@"\cell");
        }
        sb.Append(@"\row");
    }

    private static string Esc(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 16);
        foreach (char c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '{': sb.Append(@"\{"); break;
                case '}': sb.Append(@"\}"); break;
                case '\n': sb.Append(@"\line "); break;
                // Carriage returns are dropped so that a CRLF pair yields a single \line.
                case '\r': break;
                case '\t': sb.Append(@"\tab "); break;
                default:
                    if (c < 128) sb.Append(c);
                    else sb.Append(@"\u").Append((int)c).Append('?');
                    break;
            }
        }
        return sb.ToString();
    }

    private static string Sanitize(string s)
    {
        // Each character that is invalid in file names is replaced with '_' in the suggested name.
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
