namespace EdefterGoruntuleyici.Models;

/// <summary>Berat takviminde bir dönemin resmi son yükleme günü (GİB takviminden ya da elle girilmiş).</summary>
public sealed class GibBeratKaydi
{
    /// <summary>Dönem (YYYYAA).</summary>
    public string Month { get; set; } = "";

    /// <summary>Geçici vergi dönemleri tercihine ait kayıt mı (değilse aylık).</summary>
    public bool GeciciVergi { get; set; }

    /// <summary>Gelir vergisi mükellefine ait kayıt mı (değilse kurumlar vergisi).</summary>
    public bool GelirVergisi { get; set; }

    /// <summary>Son yükleme günü (yyyy-AA-gg).</summary>
    public string Deadline { get; set; } = "";

    /// <summary>Kaydın kaynağı (örn. "GİB takvimi").</summary>
    public string Kaynak { get; set; } = "";
}
