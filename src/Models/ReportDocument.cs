namespace EdefterGoruntuleyici.Models;

/// <summary>Word/Excel/PDF çıktısı için bölümlü rapor belgesi.</summary>
public sealed class ReportDocument
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public List<ReportSection> Sections { get; } = new();

    /// <summary>Etiket–değer alanlarından oluşan bölüm ekler.</summary>
    public ReportSection AddFieldSection(string heading)
    {
        var s = new ReportSection { Heading = heading, Fields = new() };
        Sections.Add(s);
        return s;
    }

    /// <summary>Verilen sütun başlıklarıyla tablo bölümü ekler.</summary>
    public ReportSection AddTableSection(string heading, params string[] headers)
    {
        var s = new ReportSection { Heading = heading, IsTable = true, Headers = headers };
        Sections.Add(s);
        return s;
    }
}

/// <summary>Rapor bölümü: ya alan listesi ya tablo, altında isteğe bağlı not.</summary>
public sealed class ReportSection
{
    public string Heading { get; set; } = "";
    public bool IsTable { get; set; }
    public List<(string Label, string Value)>? Fields { get; set; }
    public IReadOnlyList<string> Headers { get; set; } = Array.Empty<string>();
    public List<IReadOnlyList<object?>> Rows { get; } = new();
    public string Note { get; set; } = "";

    public void AddField(string label, string value) => (Fields ??= new()).Add((label, value));

    public void AddRow(params object?[] cells) => Rows.Add(cells);
}
