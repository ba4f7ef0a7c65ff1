using System.Globalization;

namespace EdefterGoruntuleyici.Services;

/// <summary>Çıktılardaki sayı biçimleri (tr-TR).</summary>
public static class AppCulture
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>12345.6 → "12.345,60".</summary>
    public static string FormatMoney(decimal value) => value.ToString("N2", Tr);

    /// <summary>12345 → "12.345".</summary>
    public static string FormatInteger(long value) => value.ToString("N0", Tr);
}
