/*
 * Verifies every XML signature in a file and condenses the outcome into one XadesVerifyResult with
 * a passed/total count, signer names and a summary. VerifyFile loads the document, then runs each
 * top-level ds:Signature and then each counter-signature through VerifySignatureElement. That
 * method reads the embedded certificates, checks cryptographic integrity with an Id-aware
 * SignedXml, and then validates the signer's chain against bundled roots. Chain building tries
 * online revocation first. It falls back to a build without revocation only when every reported
 * status is NoError, RevocationStatusUnknown or OfflineRevocation. The bundled roots and
 * intermediates are read from assembly resources once, on first use, and shared by all calls.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// XAdES-enveloped imza doğrulama: kriptografik bütünlük + KamuSM kök zinciri.
/// TÜBİTAK/KamuSM (Kamu SM Kök Sertifika Hizmeti Sağlayıcısı Kök-1) kökleri
/// tümleşik olarak gömülüdür — PC'ye ekstra kurulum gerekmez.
/// </summary>
public static class XadesVerificationService
{
    public const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

    /// <summary>
    /// Returns a failed result rather than throwing for a missing path or any load or parse error.
    /// Otherwise the result counts one entry per signature found, counter-signatures included.
    /// </summary>
    public static XadesVerifyResult VerifyFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return XadesVerifyResult.Fail("Dosya bulunamadı.");
        try
        {
            // PreserveWhitespace must stay on. Canonicalization keeps whitespace text nodes, so
            // dropping them on load would change the digested content and make valid signatures
            // fail.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            // Signatures nested in a CounterSignature are excluded here and checked in the second
            // pass, so none is counted twice. A file without any top-level signature fails before
            // counter-signatures are looked at.
            var nodes = doc.SelectNodes("//ds:Signature[not(ancestor::ds:CounterSignature)]", nsmgr);
            if (nodes == null || nodes.Count == 0)
                return XadesVerifyResult.Fail("XML içinde ds:Signature bulunamadı.");

            var details = new List<string>();
            var signers = new List<string>();
            var good = 0;
            foreach (XmlElement el in nodes)
            {
                var r = VerifySignatureElement(doc, el);
                if (r.Ok) good++;
                if (!string.IsNullOrWhiteSpace(r.SignerSubject)) signers.Add(r.SignerSubject);
                details.Add(r.Detail);
            }

            // Counter-signature details get a prefix so the summary tells them apart from the
            // top-level ones.
            var counters = doc.SelectNodes("//ds:CounterSignature/ds:Signature", nsmgr);
            if (counters != null)
                foreach (XmlElement el in counters)
                {
                    var r = VerifySignatureElement(doc, el);
                    if (r.Ok) good++;
                    if (!string.IsNullOrWhiteSpace(r.SignerSubject)) signers.Add(r.SignerSubject);
                    details.Add("Counter: " + r.Detail);
                }

            var total = nodes.Count + (counters?.Count ?? 0);
            var allOk = total > 0 && good == total;
            var signer = signers.Count > 0 ? string.Join(" | ", signers.Distinct()) : "";
            string summary;
            if (allOk)
            {
                // The note scans all details. If any signature needed the no-revocation fallback,
                // the whole file is marked as not CRL-checked, even when others passed online.
                // Example: two signatures pass and one detail ends in "(CRL kontrol edilemedi)",
                // giving "2/2 imza geçerli (zincir OK, CRL kontrol edilemedi)".
                var note = details.Any(d => d.Contains("CRL kontrol edilemedi", StringComparison.OrdinalIgnoreCase))
                    ? " (zincir OK, CRL kontrol edilemedi)"
                    : details.Any(d => d.Contains("zincir OK", StringComparison.OrdinalIgnoreCase))
                        ? " (zincir+CRL)"
                        : "";
                summary = $"{good}/{total} imza geçerli{note}";
            }
            else
            {
                // Hata önceliği: kriptografi/zincir; uzantı mesajlarını sona bırak
                var failures = details.Where(IsFailureDetail).Take(3).ToList();
                // Up to three details matching IsFailureDetail are shown; if none match, the first
                // four details of any kind are used. Example: two signatures, one with a broken
                // digest, give "1/2 imza geçerli — imza bütünlüğü geçersiz".
                summary = failures.Count > 0
                    ? $"{good}/{total} imza geçerli — " + string.Join("; ", failures)
                    : $"{good}/{total} imza geçerli — " + string.Join("; ", details.Take(4));
                if (string.IsNullOrWhiteSpace(summary) || !summary.Contains('—'))
                    summary = string.Join("; ", details.Take(4));
            }

            return new XadesVerifyResult(allOk, total, good, signer, summary);
        }
        catch (Exception ex)
        {
            return XadesVerifyResult.Fail("Doğrulama hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Recognises failures by substrings of the messages built in VerifySignatureElement and
    /// VerifyChain. Any change to those texts must be mirrored here, or the summary falls back to
    /// unfiltered details.
    /// </summary>
    private static bool IsFailureDetail(string d) =>
        d.Contains("bütünlüğü geçersiz", StringComparison.OrdinalIgnoreCase) ||
        d.Contains("zincir geçersiz", StringComparison.OrdinalIgnoreCase) ||
        d.Contains("iptal edilmiş", StringComparison.OrdinalIgnoreCase) ||
        d.Contains("Sertifika yok", StringComparison.OrdinalIgnoreCase) ||
        d.StartsWith("hata:", StringComparison.OrdinalIgnoreCase) ||
        d.Contains("kök sertifikası yok", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every return reports a total of one, and the order of checks decides the message: integrity
    /// first, then presence of a certificate, then the chain. The certificates read from the
    /// element are disposed in the finally block, after the chain build that uses them has
    /// finished.
    /// </summary>
    private static XadesVerifyResult VerifySignatureElement(XmlDocument doc, XmlElement sigEl)
    {
        var certs = ReadCertificates(sigEl);
        try
        {
            // The first certificate under the element in document order is taken as the signer;
            // the rest are only offered to chain building as intermediates. The subject is the
            // simple name, or the full subject when that is empty.
            var leaf = certs.Count > 0 ? certs[0] : null;
            var subject = leaf is null
                ? ""
                : leaf.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } cn
                    ? cn
                    : leaf.Subject;

            // Integrity is checked even without a certificate, using whatever key SignedXml finds
            // in KeyInfo. A missing certificate is therefore reported only for a signature whose
            // integrity holds.
            var integrityOk = CheckIntegrity(doc, sigEl, leaf);
            if (!integrityOk)
                return new XadesVerifyResult(false, 1, 0, subject, "imza bütünlüğü geçersiz");

            if (leaf is null)
                return new XadesVerifyResult(false, 1, 0, subject, "Sertifika yok / okunamadı");

            var (chainOk, chainDetail) = VerifyChain(leaf, certs.Skip(1));
            if (!chainOk)
                return new XadesVerifyResult(false, 1, 0, subject, chainDetail);

            return new XadesVerifyResult(true, 1, 1, subject, chainDetail);
        }
        catch (Exception ex)
        {
            return new XadesVerifyResult(false, 1, 0, "", "hata: " + ex.Message);
        }
        finally
        {
            foreach (var c in certs)
                c.Dispose();
        }
    }

    /// <summary>
    /// Any exception while loading or checking counts as invalid instead of propagating.
    /// </summary>
    private static bool CheckIntegrity(XmlDocument doc, XmlElement sigEl, X509Certificate2? leaf)
    {
        try
        {
            var sx = new IdAwareSignedXml(doc);
            sx.LoadXml(sigEl);
            if (leaf is null)
            {
                try { return sx.CheckSignature(); }
                catch { return false; }
            }
            // Passing true checks only the signature value and references against the
            // certificate's key; trust in the certificate is decided separately by VerifyChain.
            try { return sx.CheckSignature(leaf, true); }
            catch
            {
                // If the certificate-based check throws, a newly loaded SignedXml is retried with
                // the raw RSA or, failing that, ECDSA public key. A certificate with neither key
                // yields false.
                sx = new IdAwareSignedXml(doc);
                sx.LoadXml(sigEl);
                var key = leaf.GetRSAPublicKey() as AsymmetricAlgorithm ?? leaf.GetECDsaPublicKey();
                return key is not null && sx.CheckSignature(key);
            }
        }
        catch { return false; }
    }

    // ---------- KamuSM kök zinciri (gömülü /Resources/KamusmTrust/*.cer) ----------

    /// <summary>Revocation Online+CRL denenir; erişilemezse iptal kontrolü olmadan tekrar bakılır.</summary>
    private static (bool ok, string detail) VerifyChain(X509Certificate2 leaf, IEnumerable<X509Certificate2> extraFromXml)
    {
        // Reading Trust.Value triggers the one-time resource load on first use.
        var (roots, intermediates) = Trust.Value;
        if (roots.Count == 0)
            return (false, "zincir: gömülü KamuSM kök sertifikası yok");

        // Example: an unreachable CRL server makes the online build report only
        // RevocationStatusUnknown and OfflineRevocation. That is not a hard failure, so the
        // NoCheck build runs, and if it succeeds the result carries "CRL kontrol edilemedi".
        var online = BuildChain(leaf, roots, intermediates, extraFromXml, X509RevocationMode.Online);
        if (online.chainOk)
            return (true, "geçerli + zincir OK (CRL)");

        if (HasHardChainFailure(online.statuses))
            return (false, "zincir geçersiz: " + FormatStatuses(online.statuses));

        var offline = BuildChain(leaf, roots, intermediates, extraFromXml, X509RevocationMode.NoCheck);
        if (!offline.chainOk)
            return (false, "zincir geçersiz: " + FormatStatuses(offline.statuses));

        if (online.statuses.Any(s => s == X509ChainStatusFlags.Revoked))
            return (false, "sertifika iptal edilmiş");

        return (true, "geçerli + zincir OK (CRL kontrol edilemedi)");
    }

    /// <summary>
    /// A list counts as soft only when every entry is NoError or one of the two
    /// revocation-unavailable flags. Anything else, Revoked included, blocks the fallback. An empty
    /// list is soft.
    /// </summary>
    private static bool HasHardChainFailure(IReadOnlyList<X509ChainStatusFlags> statuses)
    {
        foreach (var s in statuses)
        {
            switch (s)
            {
                case X509ChainStatusFlags.NoError:
                case X509ChainStatusFlags.RevocationStatusUnknown:
                case X509ChainStatusFlags.OfflineRevocation:
                    continue;
                default:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each call uses its own X509Chain that trusts only the bundled roots, since CustomRootTrust
    /// ignores the machine store. Bundled intermediates and the certificates from the XML are added
    /// as extra candidates.
    /// </summary>
    private static (bool chainOk, List<X509ChainStatusFlags> statuses) BuildChain(X509Certificate2 leaf,
        X509Certificate2Collection roots, X509Certificate2Collection intermediates, IEnumerable<X509Certificate2> extraFromXml, X509RevocationMode revocationMode)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(roots);
        chain.ChainPolicy.ExtraStore.AddRange(intermediates);
        foreach (var extra in extraFromXml) chain.ChainPolicy.ExtraStore.Add(extra);
        chain.ChainPolicy.RevocationMode = revocationMode;
        // ExcludeRoot skips revocation lookups for the root itself, and each URL retrieval waits
        // at most twelve seconds.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(12);
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

        var ok = chain.Build(leaf);
        var statuses = chain.ChainStatus.Select(s => s.Status).ToList();
        // A successful build can report no statuses. NoError is added so success never yields an
        // empty list, and FormatStatuses filters it out again.
        if (statuses.Count == 0 && ok) statuses.Add(X509ChainStatusFlags.NoError);
        return (ok, statuses);
    }

    private static string FormatStatuses(IReadOnlyList<X509ChainStatusFlags> statuses)
    {
        // Duplicates are removed after translation, so several chain elements with the same flag
        // yield one phrase.
        return string.Join(", ", statuses.Where(s => s != X509ChainStatusFlags.NoError).Select(DescribeStatus).Distinct());
    }

    private static string DescribeStatus(X509ChainStatusFlags s) => s switch
    {
        X509ChainStatusFlags.NotTimeValid => "süresi dolmuş/geçersiz",
        X509ChainStatusFlags.Revoked => "iptal",
        X509ChainStatusFlags.NotSignatureValid => "imza geçersiz",
        X509ChainStatusFlags.UntrustedRoot => "güvenilmeyen kök",
        X509ChainStatusFlags.PartialChain => "eksik ara sertifika",
        X509ChainStatusFlags.CtlNotTimeValid => "CTL süresi geçersiz",
        X509ChainStatusFlags.OfflineRevocation => "CRL çevrimdışı",
        X509ChainStatusFlags.RevocationStatusUnknown => "CRL bilinmiyor",
        _ => s.ToString()
    };

    private sealed class IdAwareSignedXml : SignedXml
    {
        public IdAwareSignedXml(XmlDocument document) : base(document) { }

        /// <summary>
        /// Resolves a reference fragment by scanning every element for an Id, ID or id attribute,
        /// in that order, comparing only the first non-empty one. The base lookup is used only when
        /// nothing matches.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            if (document?.DocumentElement is null || string.IsNullOrEmpty(idValue))
                return null;
            XmlElement? found = null;
            foreach (var node in document.GetElementsByTagName("*").Cast<XmlNode>())
            {
                if (node is not XmlElement elem) continue;
                var id = elem.GetAttribute("Id");
                if (id.Length == 0) id = elem.GetAttribute("ID");
                if (id.Length == 0) id = elem.GetAttribute("id");
                if (id != idValue) continue;
                // An Id held by two elements makes the reference ambiguous: the signed one could be
                // checked while the other is read, so the reference fails as in SignedXml itself.
                if (found is not null) throw new CryptographicException("Yinelenen Id: " + idValue);
                found = elem;
            }
            return found ?? base.GetIdElement(document, idValue);
        }
    }

    private static List<X509Certificate2> ReadCertificates(XmlElement sigEl)
    {
        var list = new List<X509Certificate2>();
        // Matches X509Certificate elements anywhere below the signature element. Whitespace is
        // stripped before Base64 decoding, and entries that fail to decode or load are skipped
        // silently.
        foreach (XmlNode n in sigEl.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#"))
        {
            try
            {
                var clean = string.Concat(n.InnerText.Where(c => !char.IsWhiteSpace(c)));
                list.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(clean)));
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Assembly içine gömülü KamuSM (Kamu SM Kök Sertifika Hizmeti Sağlayıcısı Kök-1) kökleri.
    /// Kaynak: https://www.kamusm.gov.tr/en/root_certificates
    /// Self-signed ama dosya adı kok olmayan (ör. eticaret) sertifikalar da tek başına trust
    /// root olarak kullanılır — exchange subCA'ları ayrı pin'lemeye gerek kalmaz.
    /// </summary>
    private static readonly Lazy<(X509Certificate2Collection roots, X509Certificate2Collection intermediates)> Trust = new(LoadBundledTrust);

    /// <summary>
    /// Only resources whose names contain KamusmTrust and end in .cer are read. A certificate
    /// becomes a root when its resource name contains kok or root, or when its subject equals its
    /// issuer; every other certificate is an intermediate.
    /// </summary>
    private static (X509Certificate2Collection roots, X509Certificate2Collection intermediates) LoadBundledTrust()
    {
        var roots = new X509Certificate2Collection();
        var intermediates = new X509Certificate2Collection();
        var asm = typeof(XadesVerificationService).Assembly;
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (!name.Contains("KamusmTrust", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
                continue;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var cert = X509CertificateLoader.LoadCertificate(ms.ToArray());
            if (name.Contains("kok", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("root", StringComparison.OrdinalIgnoreCase) ||
                IsSelfSigned(cert))
                roots.Add(cert);
            else
                intermediates.Add(cert);
        }

        return (roots, intermediates);
    }

    /// <summary>
    /// Compares subject and issuer as ordinal strings; the certificate's own signature is not
    /// checked.
    /// </summary>
    private static bool IsSelfSigned(X509Certificate2 cert) =>
        string.Equals(cert.Subject, cert.Issuer, StringComparison.Ordinal);
}
