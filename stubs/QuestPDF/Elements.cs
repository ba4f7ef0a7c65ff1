// Replacement for QuestPDF written for this project: only the API that PdfExportService uses,
// rendered through MigraDocCore.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// The one implementation of IContainer. The decoration calls (padding, border, background,
/// alignment) all set properties of the same slot, so their order does not matter: padding always
/// sits inside a cell's border and background, and outside a paragraph's bottom border.
/// </summary>
internal sealed class Container : IContainer
{
    internal float Top, Bottom, Left, Right;
    internal string? Background;
    internal float BorderBottom;
    internal string BorderColor = "#000000";
    internal bool AlignRight;
    // A ColumnDescriptor, TableDescriptor or TextDescriptor, or null for an empty (spacer) slot.
    internal object? Child;

    internal void SetChild(object child)
    {
        if (Child is not null) throw new InvalidOperationException("The container already has content.");
        Child = child;
    }
}

public sealed class ColumnDescriptor
{
    internal float SpacingValue;
    internal List<Container> Items { get; } = new();

    internal ColumnDescriptor() { }

    /// <summary>Vertical space, in points, between consecutive items.</summary>
    public void Spacing(float value) => SpacingValue = value;

    public IContainer Item()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }
}

public sealed class TableDescriptor
{
    internal List<float> Columns { get; } = new();
    internal List<Container> HeaderCells { get; } = new();
    internal List<Container> Cells { get; } = new();

    internal TableDescriptor() { }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Columns));

    /// <summary>Header cells form rows that repeat at the top of every page the table spans.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(HeaderCells));

    /// <summary>Cells fill the rows left to right, one column each.</summary>
    public IContainer Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;

    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;

    /// <summary>A column whose width is its share of the sum of all relative widths.</summary>
    public void RelativeColumn(float width = 1) => _columns.Add(width);
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;

    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell()
    {
        var cell = new Container();
        _cells.Add(cell);
        return cell;
    }
}

internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed record Span(SpanKind Kind, string Text, TextStyle Style);

/// <summary>One paragraph made of spans.</summary>
public sealed class TextDescriptor
{
    internal TextStyle Style { get; private set; } = new();
    internal List<Span> Spans { get; } = new();

    internal TextDescriptor() { }

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());

    public TextStyle Span(string text) => Add(SpanKind.Text, text);

    public TextStyle CurrentPageNumber() => Add(SpanKind.PageNumber, "");

    public TextStyle TotalPages() => Add(SpanKind.TotalPages, "");

    private TextStyle Add(SpanKind kind, string text)
    {
        var span = new Span(kind, text, new TextStyle());
        Spans.Add(span);
        return span.Style;
    }
}

public static class ContainerExtensions
{
    private static Container Slot(IContainer container) => (Container)container;

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Slot(container).SetChild(column);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Slot(container).SetChild(table);
    }

    /// <summary>A one-span paragraph; the returned style applies to that span.</summary>
    public static TextStyle Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        Slot(container).SetChild(descriptor);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Slot(container).SetChild(descriptor);
    }

    /// <summary>Right-aligns text content; other content is left as it is.</summary>
    public static IContainer AlignRight(this IContainer container)
    {
        Slot(container).AlignRight = true;
        return container;
    }

    public static IContainer PaddingTop(this IContainer container, float value)
    {
        Slot(container).Top += value;
        return container;
    }

    public static IContainer PaddingBottom(this IContainer container, float value)
    {
        Slot(container).Bottom += value;
        return container;
    }

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        container.PaddingTop(value).PaddingBottom(value);

    public static IContainer PaddingHorizontal(this IContainer container, float value)
    {
        Slot(container).Left += value;
        Slot(container).Right += value;
        return container;
    }

    public static IContainer Background(this IContainer container, string color)
    {
        Slot(container).Background = color;
        return container;
    }

    public static IContainer BorderBottom(this IContainer container, float width)
    {
        Slot(container).BorderBottom = width;
        return container;
    }

    public static IContainer BorderColor(this IContainer container, string color)
    {
        Slot(container).BorderColor = color;
        return container;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) { style.Size = value; return style; }

    public static TextStyle FontFamily(this TextStyle style, string value) { style.Family = value; return style; }

    public static TextStyle FontColor(this TextStyle style, string value) { style.Color = value; return style; }

    public static TextStyle Bold(this TextStyle style) { style.Bold = true; return style; }

    // MigraDoc has no weights between regular and bold, so semi-bold is drawn bold.
    public static TextStyle SemiBold(this TextStyle style) { style.Bold = true; return style; }

    public static TextStyle Italic(this TextStyle style) { style.Italic = true; return style; }
}
