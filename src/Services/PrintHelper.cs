using System.Collections.Generic;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// Yazdırma: görünen tablo/liste PDF'e dökülür ve sistemin PDF görüntüleyicisinde
/// yazdırma iletişim kutusuyla açılır (Windows kendi PDF altyapısını kullanır).
/// </summary>
public static class PrintHelper
{
    /// <summary>Başlık + sütun adları + satırlardan oluşan bir taslağı yazdırır.</summary>
    public static void PrintGrid(string title, string? subtitle,
        IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        // A null subtitle passes through the null-forgiving operator. The table builder checks it
        // with IsNullOrWhiteSpace, so a missing subtitle just drops the line.
        PdfExportService.Print(title, subtitle!, headers, rows);
    }

    /// <summary>Bölümlü rapor belgesini (ör. Mizan) yazdırır.</summary>
    public static void PrintDocument(Models.ReportDocument doc) => PdfExportService.PrintDocument(doc);
}
