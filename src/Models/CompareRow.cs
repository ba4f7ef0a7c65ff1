namespace EdefterGoruntuleyici.Models;

/// <summary>Yan yana karşılaştırmalı tablo satırı.</summary>
public sealed class CompareRow
{
    /// <summary>Hesap kodu.</summary>
    public string Code { get; set; } = "";

    /// <summary>Hesap adı.</summary>
    public string Name { get; set; } = "";

    /// <summary>Birinci dönem tutarı.</summary>
    public decimal? Amount1 { get; set; }

    /// <summary>İkinci dönem tutarı.</summary>
    public decimal? Amount2 { get; set; }

    /// <summary>Fark = Amount1 − Amount2.</summary>
    public decimal? Fark => (Amount1 is null && Amount2 is null)
        ? null
        : (Amount1 ?? 0) - (Amount2 ?? 0);

    /// <summary>Fark yüzdesi: Fark/|Amount2| × 100.</summary>
    public decimal? FarkYuzde => (Amount2 is null or 0 || Fark is null)
        ? null
        : Math.Round(Fark!.Value / Math.Abs(Amount2!.Value) * 100, 1);

    /// <summary>Başlık satırı (kod yok, sadece isim).</summary>
    public bool IsHeader { get; set; }

    /// <summary>Toplam satırı (kalın render edilecek).</summary>
    public bool IsTotal { get; set; }

    /// <summary>Girinti seviyesi.</summary>
    public int Indent { get; set; }
}
