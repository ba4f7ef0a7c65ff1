/*
 * Holds four string properties, each empty by default, with no behaviour of its own.
 */
namespace EdefterGoruntuleyici.Services;

public sealed class UzatmaKaydi
{
    public string AsilTarih { get; set; } = "";
    public string UzatilanTarih { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string Donemler { get; set; } = "";
}
