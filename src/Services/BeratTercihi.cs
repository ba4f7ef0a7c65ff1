namespace EdefterGoruntuleyici.Services;

/// <summary>Berat listesi gösterim tercihi.</summary>
public enum BeratTercihi
{
    /// <summary>Aylık beratlar.</summary>
    Aylik,
    /// <summary>Geçici vergi dönemi beratları.</summary>
    GeciciVergi
}
