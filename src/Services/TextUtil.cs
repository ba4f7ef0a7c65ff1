using System.Text;

namespace EdefterGoruntuleyici.Services;

public static class TextUtil
{
    /// <summary>
    /// Türkçe karakterleri ASCII eşdeğerlerine katlayıp büyük harfe çevirir
    /// (örn. "Şaban" → "SABAN"). 'I', 'i', 'İ' ve 'ı' hepsi 'I' olarak katlanır.
    /// </summary>
    public static string Fold(string? s)
    {
        // Null and empty input both give an empty string, so callers can compare results without
        // null checks.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case 'Ç': case 'ç': sb.Append('C'); break;
                case 'Ğ': case 'ğ': sb.Append('G'); break;
                case 'I' or 'i' or 'İ' or 'ı': sb.Append('I'); break;
                case 'Ö' or 'ö': sb.Append('O'); break;
                case 'Ş' or 'ş': sb.Append('S'); break;
                case 'Ü' or 'ü': sb.Append('U'); break;
                // Any other character is uppercased with the invariant culture, which avoids
                // Turkish-culture i to İ mapping.
                default: sb.Append(char.ToUpperInvariant(c)); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hesap kodunu eşleştirme anahtarına çevirir: boşluk / nokta / tire
    /// ayırıcıları atılır.
    /// </summary>
    public static string AccountKey(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        var sb = new StringBuilder(code.Length);
        foreach (var c in code)
            if (!char.IsWhiteSpace(c) && c != '.' && c != '-') sb.Append(c);
        return sb.ToString();
    }
}
