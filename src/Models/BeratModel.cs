namespace EdefterGoruntuleyici.Models;

/// <summary>Bir BERAT XML paketinde taşınan bilgileri temsil eder.</summary>
public sealed class BeratRow
{
    /// <summary>Beratın ait olduğu ay (YYYY-MM).</summary>
    public string Month { get; set; } = "";

    /// <summary>Yevmiye defteri onay tarih/saati metni.</summary>
    public string YevmiyeOnay { get; set; } = "";

    /// <summary>Kebir defteri onay tarih/saati metni.</summary>
    public string KebirOnay { get; set; } = "";

    /// <summary>Yasal son gün (YYYY-MM-DD).</summary>
    public string YasalSonGun { get; set; } = "";

    /// <summary>Geçerli son gün (YYYY-MM-DD).</summary>
    public string GecerliSonGun { get; set; } = "";

    /// <summary>Beratın kaynağı.</summary>
    public string Kaynak { get; set; } = "";

    /// <summary>Yevmiye durum bayrağı.</summary>
    public string YevmiyeDurum { get; set; } = "";

    /// <summary>Kebir durum bayrağı.</summary>
    public string KebirDurum { get; set; } = "";

    /// <summary>Yevmiye berat türü.</summary>
    public string YevmiyeKind { get; set; } = "";

    /// <summary>Kebir berat türü.</summary>
    public string KebirKind { get; set; } = "";

    /// <summary>Yevmiye UUID.</summary>
    public string YevmiyeUuid { get; set; } = "";

    /// <summary>Kebir UUID.</summary>
    public string KebirUuid { get; set; } = "";

    /// <summary>Yevmiye berat no.</summary>
    public string YevmiyeBeratNo { get; set; } = "";

    /// <summary>Kebir berat no.</summary>
    public string KebirBeratNo { get; set; } = "";

    /// <summary>Yevmiye mükellef onay tarihi.</summary>
    public string YevmiyeMukellefOnay { get; set; } = "";

    /// <summary>Kebir mükellef onay tarihi.</summary>
    public string KebirMukellefOnay { get; set; } = "";

    /// <summary>Yevmiye imza durumu özeti (rozet metni).</summary>
    public string YevmiyeImza { get; set; } = "";

    /// <summary>Kebir imza durumu özeti.</summary>
    public string KebirImza { get; set; } = "";

    /// <summary>Yevmiye imza kategorisi.</summary>
    public string YevmiyeImzaKind { get; set; } = "";

    /// <summary>Kebir imza kategorisi.</summary>
    public string KebirImzaKind { get; set; } = "";

    /// <summary>Yevmiye imza detay mesajı (tooltip için).</summary>
    public string YevmiyeImzaDetay { get; set; } = "";

    /// <summary>Kebir imza detay mesajı (tooltip için).</summary>
    public string KebirImzaDetay { get; set; } = "";
}

/// <summary>Tek bir berat bilgi satırı.</summary>
public sealed class BeratInfoRow
{
    /// <summary>Yıl-ay (örn. 2024-03).</summary>
    public string Month { get; set; } = "";

    /// <summary>Defter türü etiketi.</summary>
    public string Type { get; set; } = "";

    /// <summary>GIB onay zamanı (ham metin).</summary>
    public string GibSigningTime { get; set; } = "";

    /// <summary>Mükellef onay zamanı (ham metin).</summary>
    public string MukellefSigningTime { get; set; } = "";

    /// <summary>UUID.</summary>
    public string Uuid { get; set; } = "";

    /// <summary>Belge no.</summary>
    public string DocNo { get; set; } = "";

    /// <summary>İmza doğrulama sonucu.</summary>
    public long SignatureOk { get; set; } = -1;

    /// <summary>İmzacı adı (Subject).</summary>
    public string SignerSubject { get; set; } = "";

    /// <summary>Detay metin.</summary>
    public string SignatureDetail { get; set; } = "";
}
