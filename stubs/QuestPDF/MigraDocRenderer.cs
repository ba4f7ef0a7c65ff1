// Replacement for QuestPDF written for this project: only the API that PdfExportService uses,
// rendered through MigraDocCore.
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using MdDocument = MigraDocCore.DocumentObjectModel.Document;

namespace QuestPDF;

/// <summary>Translates the described pages into a MigraDoc document and renders it to PDF.</summary>
internal static class MigraDocRenderer
{
    static MigraDocRenderer()
    {
        // PdfSharpCore allows the resolver to be set only before its first use; if another part of
        // the process used PdfSharpCore first, its resolver stays.
        try { GlobalFontSettings.FontResolver = new FallbackFontResolver(); }
        catch (InvalidOperationException) { }
    }

    public static void Save(Fluent.Document document, string path)
    {
        var doc = new MdDocument();
        foreach (var page in document.Pages)
            AddSection(doc, page);
        // Unicode encoding keeps letters outside Latin-1 (ş, ğ, ı, İ) intact.
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = doc };
        renderer.RenderDocument();
        renderer.Save(path);
    }

    private static void AddSection(MdDocument doc, PageDescriptor page)
    {
        double width = page.PageSize.Width - 2 * page.PageMargin;
        var section = doc.AddSection();
        // MigraDoc does not move the body below a tall header, so the top and bottom margins are
        // widened by the measured header and footer heights; these then sit inside the page margin.
        SetupPage(section.PageSetup, page,
            page.PageMargin + Measure(page.HeaderSlot, page, width),
            page.PageMargin + Measure(page.FooterSlot, page, width));
        Render(section.Headers.Primary.Elements, page.HeaderSlot, width, page.TextStyle, inCell: false);
        Render(section.Elements, page.ContentSlot, width, page.TextStyle, inCell: false);
        Render(section.Footers.Primary.Elements, page.FooterSlot, width, page.TextStyle, inCell: false);
    }

    private static void SetupPage(PageSetup setup, PageDescriptor page, double top, double bottom)
    {
        // Landscape sizes come with the long side as width, so the orientation stays portrait.
        setup.Orientation = Orientation.Portrait;
        setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
        setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
        setup.LeftMargin = setup.RightMargin = Unit.FromPoint(page.PageMargin);
        setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(page.PageMargin);
        setup.TopMargin = Unit.FromPoint(top);
        setup.BottomMargin = Unit.FromPoint(bottom);
    }

    // Height of a header or footer, found by laying it out alone as body text at the page top
    // followed by a 1 pt marker line; the result includes that 1 pt as a small gap.
    private static double Measure(Container slot, PageDescriptor page, double width)
    {
        if (slot.Child is null && slot.Top + slot.Bottom <= 0) return 0;
        var doc = new MdDocument();
        var section = doc.AddSection();
        SetupPage(section.PageSetup, page, 0, 0);
        Render(section.Elements, slot, width, page.TextStyle, inCell: false);
        AddSpace(section.Elements, 1);
        var renderer = new DocumentRenderer(doc);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)
            .Max(info => info.LayoutInfo.ContentArea.Y.Point + info.LayoutInfo.ContentArea.Height.Point);
    }

    private static void Render(DocumentElements target, Container slot, double width, TextStyle style, bool inCell)
    {
        double inner = width - slot.Left - slot.Right;
        switch (slot.Child)
        {
            case TextDescriptor text:
                AddParagraph(target, slot, text, style, inCell);
                break;
            case ColumnDescriptor column:
                AddSpace(target, slot.Top);
                for (int i = 0; i < column.Items.Count; i++)
                {
                    if (i > 0) AddSpace(target, column.SpacingValue);
                    Render(target, column.Items[i], inner, style, inCell);
                }
                AddSpace(target, slot.Bottom);
                break;
            case TableDescriptor table:
                AddSpace(target, slot.Top);
                AddTable(target, table, inner, style);
                AddSpace(target, slot.Bottom);
                break;
            default:
                AddSpace(target, slot.Top + slot.Bottom);
                break;
        }
    }

    private static void AddParagraph(DocumentElements target, Container slot, TextDescriptor text, TextStyle style, bool inCell)
    {
        var paragraph = target.AddParagraph();
        var format = paragraph.Format;
        var baseStyle = style.With(text.Style);
        ApplyFont(format.Font, baseStyle);
        format.Alignment = slot.AlignRight ? ParagraphAlignment.Right : ParagraphAlignment.Left;
        format.SpaceBefore = Unit.FromPoint(slot.Top);
        format.SpaceAfter = Unit.FromPoint(slot.Bottom);
        format.LeftIndent = Unit.FromPoint(slot.Left);
        format.RightIndent = Unit.FromPoint(slot.Right);
        // Inside a table the cell itself carries the background and border.
        if (!inCell && slot.Background is not null)
            format.Shading.Color = ToColor(slot.Background);
        if (!inCell && slot.BorderBottom > 0)
        {
            format.Borders.Bottom.Width = Unit.FromPoint(slot.BorderBottom);
            format.Borders.Bottom.Color = ToColor(slot.BorderColor);
        }

        foreach (var span in text.Spans)
        {
            var run = paragraph.AddFormattedText();
            ApplyFont(run.Font, baseStyle.With(span.Style));
            // The page fields are filled in by MigraDoc once the page count is known.
            if (span.Kind == SpanKind.PageNumber) run.AddPageField();
            else if (span.Kind == SpanKind.TotalPages) run.AddNumPagesField();
            else run.AddText(span.Text);
        }
    }

    private static void AddTable(DocumentElements target, TableDescriptor table, double width, TextStyle style)
    {
        var md = target.AddTable();
        md.Borders.Width = 0;
        md.LeftPadding = md.RightPadding = md.TopPadding = md.BottomPadding = 0;
        float total = table.Columns.Sum();
        foreach (var relative in table.Columns)
            md.AddColumn(Unit.FromPoint(width * relative / total));

        int count = table.Columns.Count;
        AddRows(md, table.HeaderCells, count, style, heading: true);
        AddRows(md, table.Cells, count, style, heading: false);
    }

    private static void AddRows(Table md, List<Container> cells, int columns, TextStyle style, bool heading)
    {
        Row? row = null;
        for (int i = 0; i < cells.Count; i++)
        {
            int c = i % columns;
            if (c == 0)
            {
                row = md.AddRow();
                // Heading rows repeat at the top of every page the table continues on.
                row.HeadingFormat = heading;
            }
            var slot = cells[i];
            var cell = row!.Cells[c];
            if (slot.Background is not null)
                cell.Shading.Color = ToColor(slot.Background);
            if (slot.BorderBottom > 0)
            {
                cell.Borders.Bottom.Width = Unit.FromPoint(slot.BorderBottom);
                cell.Borders.Bottom.Color = ToColor(slot.BorderColor);
            }
            Render(cell.Elements, slot, md.Columns[c].Width.Point, style, inCell: true);
        }
    }

    // An empty paragraph of exactly the given height.
    private static void AddSpace(DocumentElements target, double points)
    {
        if (points <= 0) return;
        var format = target.AddParagraph().Format;
        format.LineSpacingRule = LineSpacingRule.Exactly;
        format.LineSpacing = Unit.FromPoint(points);
    }

    private static void ApplyFont(Font font, TextStyle style)
    {
        if (style.Size is { } size) font.Size = Unit.FromPoint(size);
        if (style.Family is { } family) font.Name = family;
        if (style.Color is { } color) font.Color = ToColor(color);
        if (style.Bold is { } bold) font.Bold = bold;
        if (style.Italic is { } italic) font.Italic = italic;
    }

    // "#RRGGBB" (or "#AARRGGBB") to a MigraDoc color.
    private static Color ToColor(string hex)
    {
        uint value = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(hex.Length <= 7 ? 0xFF000000 | value : value);
    }
}

/// <summary>
/// PdfSharpCore's system font resolver, but a family that is not installed (e.g. "Segoe UI" on
/// Linux) falls back to a common sans-serif family, then to any installed font.
/// </summary>
internal sealed class FallbackFontResolver : IFontResolver
{
    private static readonly string[] Fallbacks = { "Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans" };
    private readonly PdfSharpCore.Utils.FontResolver _system = new() { NullIfFontNotFound = true };

    public string DefaultFontName => _system.DefaultFontName;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var info = _system.ResolveTypeface(familyName, isBold, isItalic);
        foreach (var family in Fallbacks)
            info ??= _system.ResolveTypeface(family, isBold, isItalic);
        // Last resort: the first installed font (throws when the machine has none).
        return info ?? new PdfSharpCore.Utils.FontResolver().ResolveTypeface(familyName, isBold, isItalic);
    }

    public byte[] GetFont(string faceName) => _system.GetFont(faceName);
}
