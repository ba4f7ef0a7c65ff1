// Replacement for QuestPDF written for this project: only the API that PdfExportService uses,
// rendered through MigraDocCore.
namespace QuestPDF;

/// <summary>Global settings; the license is recorded only, because this replacement has none to check.</summary>
public static class Settings
{
    public static Infrastructure.LicenseType? License { get; set; }
}
