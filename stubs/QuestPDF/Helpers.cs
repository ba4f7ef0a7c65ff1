// Replacement for QuestPDF written for this project: only the API that PdfExportService uses,
// rendered through MigraDocCore.
namespace QuestPDF.Helpers;

/// <summary>Page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height)
{
    /// <summary>The same size with the long side horizontal.</summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

/// <summary>Colors as "#RRGGBB" strings (Material Design palette).</summary>
public static class Colors
{
    public static class Grey
    {
        public const string Lighten3 = "#EEEEEE";
        public const string Lighten2 = "#E0E0E0";
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
    }
}
