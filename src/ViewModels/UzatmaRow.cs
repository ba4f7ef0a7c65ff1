namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Berat kontrol ekranındaki düzenlenebilir süre uzatma satırı (tarihler yyyy-AA-gg metni).</summary>
public sealed class UzatmaRow
{
    public string AsilTarih { get; set; } = "";
    public string UzatilanTarih { get; set; } = "";
    public string Donemler { get; set; } = "";
    public string Aciklama { get; set; } = "";
}
