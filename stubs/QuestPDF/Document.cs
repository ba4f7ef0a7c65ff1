// Replacement for QuestPDF written for this project: only the API that PdfExportService uses,
// rendered through MigraDocCore.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    internal List<PageDescriptor> Pages { get; } = new();

    private Document() { }

    /// <summary>Runs the composer at once and keeps the described pages for GeneratePdf.</summary>
    public static Document Create(Action<DocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document));
        return document;
    }
}

public sealed class DocumentContainer
{
    private readonly Document _document;

    internal DocumentContainer(Document document) => _document = document;

    /// <summary>Adds a page set: its content flows over as many pages as it needs.</summary>
    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _document.Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float PageMargin { get; private set; }
    internal TextStyle TextStyle { get; private set; } = new();
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    internal PageDescriptor() { }

    public void Size(PageSize size) => PageSize = size;

    /// <summary>The same margin, in points, on all four sides.</summary>
    public void Margin(float value) => PageMargin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(new TextStyle());

    /// <summary>Repeated at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    /// <summary>Repeated at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}

public static class GenerateExtensions
{
    /// <summary>Lays the document out and writes it as a PDF file, replacing any file at the path.</summary>
    public static void GeneratePdf(this IDocument document, string filePath)
    {
        if (document is not Document built)
            throw new NotSupportedException("Only documents made by Document.Create can be generated.");
        MigraDocRenderer.Save(built, filePath);
    }
}
