namespace EdefterGoruntuleyici.Models;

/// <summary>
/// Aylık KDV özeti.
/// </summary>
public sealed class KdvOzetRow
{
    /// <summary>Ay anahtarı (YYYY-MM).</summary>
    public string Month { get; set; } = "";

    /// <summary>İndirilecek KDV.</summary>
    public decimal Indirilecek { get; set; }

    /// <summary>Hesaplanan KDV.</summary>
    public decimal Hesaplanan { get; set; }

    /// <summary>Fark = Hesaplanan − Indirilecek.</summary>
    public decimal Fark => Hesaplanan - Indirilecek;

    /// <summary>Ödenecek KDV.</summary>
    public decimal Odenecek { get; set; }

    /// <summary>Devreden KDV.</summary>
    public decimal Devreden { get; set; }
}
