namespace EdefterGoruntuleyici.Models;

/// <summary>Bir mali oran satırı.</summary>
public sealed class RatioRow
{
    /// <summary>Oran adı.</summary>
    public string Name { get; set; } = "";

    /// <summary>Oranın hesaplanma yöntemi.</summary>
    public string Formula { get; set; } = "";

    /// <summary>Hesaplanan değer.</summary>
    public decimal? Value { get; set; }

    /// <summary>Gösterim metni.</summary>
    public string Display { get; set; } = "";

    /// <summary>Yorum.</summary>
    public string Comment { get; set; } = "";

    /// <summary>Bölüm başlık satırı.</summary>
    public bool IsHeader { get; set; }
}
