// Replacement for QuestPDF written for this project: only the API that PdfExportService uses,
// rendered through MigraDocCore.
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
    Professional,
    Enterprise,
}

/// <summary>A document built by <see cref="Fluent.Document.Create"/>; write it with GeneratePdf.</summary>
public interface IDocument
{
}

/// <summary>A layout slot that takes one piece of content, optionally wrapped in padding, border,
/// background and alignment (see QuestPDF.Fluent.ContainerExtensions).</summary>
public interface IContainer
{
}

/// <summary>
/// Text style. Every value left unset is inherited from the enclosing style (page default, then
/// the text block default). The style methods change this instance and return it.
/// </summary>
public sealed class TextStyle
{
    internal float? Size { get; set; }
    internal string? Family { get; set; }
    internal string? Color { get; set; }
    internal bool? Bold { get; set; }
    internal bool? Italic { get; set; }

    /// <summary>Returns a new style: this one with the values set in <paramref name="over"/> on top.</summary>
    internal TextStyle With(TextStyle? over) => over is null ? this : new TextStyle
    {
        Size = over.Size ?? Size,
        Family = over.Family ?? Family,
        Color = over.Color ?? Color,
        Bold = over.Bold ?? Bold,
        Italic = over.Italic ?? Italic,
    };
}
