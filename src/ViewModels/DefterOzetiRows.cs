/*
 * Plain row classes whose string properties default to empty rather than null, so bindings and
 * exports never meet a null string in them.
 */
namespace EdefterGoruntuleyici.ViewModels;

/// <summary>
/// Per-period ledger file entry with its voucher count and debit and credit totals.
/// </summary>
public sealed class DefterDosyaRow
{
    public string Donem { get; set; } = "";
    public int FisSayisi { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
    public string Parca { get; set; } = "";
    public string Yazilim { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Aktarim { get; set; } = "";
}

/// <summary>
/// Per-period berat submission entry; every field is kept as display text, dates included.
/// </summary>
public sealed class BeratGonderimRow
{
    public string Donem { get; set; } = "";
    public string Tur { get; set; } = "";
    public string GibOnay { get; set; } = "";
    public string YasalSonGun { get; set; } = "";
    public string Durum { get; set; } = "";
    public string DurumKind { get; set; } = "";
    public string MukellefImza { get; set; } = "";
    public string BeratNo { get; set; } = "";
    public string Uuid { get; set; } = "";
}
