/*
 * Immutable result of a signature check, with signature counts, signer subject and detail text,
 * turned into a numeric code and a Turkish status label.
 */
namespace EdefterGoruntuleyici.Services;

public sealed record XadesVerifyResult(
    bool   Ok,
    int    SignatureCount,
    int    ValidCount,
    string SignerSubject,
    string Detail)
{
    public static XadesVerifyResult Fail(string detail) => new(false, 0, 0, "", detail);

    /// <summary>
    /// Zero signatures gives -1 before Ok is read, so a Fail result also gives -1 and "İmza yok"
    /// rather than invalid.
    /// </summary>
    public int OkCode => SignatureCount == 0 ? -1 : Ok ? 1 : 0;
    public string StatusText =>
        SignatureCount == 0 ? "İmza yok" :
        Ok                  ? $"Geçerli ({ValidCount}/{SignatureCount})"
                            : $"Geçersiz ({ValidCount}/{SignatureCount})";
}
