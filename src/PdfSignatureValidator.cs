using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PdfCentral.Cross;

public enum SignatureStatus { Unknown, Valid, Warning, Invalid }

/// <summary>
/// A digital signature found in the document, with a validation result.
/// </summary>
public sealed class PdfSignature
{
    public int Index;
    public string SignerName = "Unknown signer";
    public string IssuerName = "";
    public string Reason = "";
    public DateTime? SignedTimeLocal;

    /// <summary>The signature is cryptographically sound.</summary>
    public bool ContentIntact;
    /// <summary>The signer's certificate chains to a trusted root.</summary>
    public bool SignerTrusted;
    /// <summary>The signature covers the whole document (no later changes).</summary>
    public bool CoversWholeDocument;

    public SignatureStatus Status = SignatureStatus.Unknown;
    public string StatusSummary = "";
}

/// <summary>
/// Validates embedded PDF digital signatures.
///
/// PDF signatures (typically /adbe.pkcs7.detached) are a
/// PKCS#7 / CMS object stored in the document, plus a /ByteRange that
/// says *which bytes* the signature covers. Validation is the same
/// regardless of who signed it:
///  1. Cryptographic check — does the signature match the signed bytes?
///  2. Trust — does the signer's certificate chain to a trusted root?
///  3. Coverage — does it cover the whole file, or were bytes appended
///     after signing (a sign of possible tampering)?
/// </summary>
public static class PdfSignatureValidator
{
    public static PdfSignature Validate(IntPtr sigObj, byte[] fileBytes, int index)
    {
        var s = new PdfSignature { Index = index };

        try
        {
            s.Reason     = Pdfium.GetSignatureReason(sigObj);
            s.SignedTimeLocal = ParsePdfDate(Pdfium.GetSignatureTime(sigObj));

            var contents = Pdfium.GetSignatureContents(sigObj);
            var range    = Pdfium.GetSignatureByteRange(sigObj);
            // range = [start0, len0, start1, len1, ...] — the unsigned gap
            // is between the end of range #0 and the start of range #1.
            if (contents.Length == 0 || range.Length < 2)
            {
                s.Status = SignatureStatus.Invalid;
                s.StatusSummary = "The signature could not be read.";
                return s;
            }

            // The signed bytes are the ranges joined in order, skipping the gap that holds the
            // signature value.
            var signedData = ConcatByteRange(fileBytes, range);
            // Coverage needs at least two ranges: the first starts at byte 0, the only gap is the
            // hex-encoded signature value with its angle brackets, each later range starts where
            // the one before ends, and the last range ends within two bytes of the file end; for a
            // 1000-byte file, 900 + 98 counts as covering it.
            s.CoversWholeDocument =
                range.Length >= 4 && range[0] == 0 &&
                Enumerable.Range(1, range.Length / 2 - 1).All(i =>
                    range[2 * i] == range[2 * i - 2] + range[2 * i - 1] + (i == 1 ? contents.Length * 2 + 2 : 0)) &&
                range[^2] + range[^1] >= fileBytes.Length - 2;

            // The zero padding after the CMS structure is removed first so the decoder does not
            // see bytes that are not part of it.
            var raw = TrimZeros(contents);

            // PKCS#7 detached signature
            var cms = new SignedCms(new ContentInfo(signedData), detached: true);
            // A decode failure throws to the outer catch, which marks the signature Invalid.
            cms.Decode(raw);
            try
            {
                // Only the signature value is checked here; the certificate chain is checked on
                // its own in Trusted.
                cms.CheckSignature(verifySignatureOnly: true);
                s.ContentIntact = true;
            }
            catch { s.ContentIntact = false; }

            // Only the first signer is used; with no signer the name stays "Unknown signer" and
            // trust stays false.
            var info = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
            var cert = info?.Certificate;

            if (cert != null)
            {
                s.SignerName = Name(cert, X509NameType.SimpleName, false)
                               ?? cert.Subject;
                s.IssuerName = Name(cert, X509NameType.SimpleName, true)
                               ?? cert.Issuer;
                var t = SigningTime(info);
                // A signing-time attribute in the CMS replaces the date read from the PDF
                // dictionary.
                if (t != null) s.SignedTimeLocal = t.Value.ToLocalTime();
                // Trust is only granted when the content check has already passed.
                s.SignerTrusted = s.ContentIntact && Trusted(cert, cms.Certificates);
            }

            // A broken signature makes the status Invalid; Valid needs both trust and full
            // coverage; anything else is a Warning.
            s.Status =
                !s.ContentIntact ? SignatureStatus.Invalid :
                s.SignerTrusted && s.CoversWholeDocument ? SignatureStatus.Valid :
                SignatureStatus.Warning;

            s.StatusSummary =
                s.Status == SignatureStatus.Valid
                    ? "Signed and all checks passed."
                : s.Status == SignatureStatus.Invalid
                    ? "The document has been modified since it was signed."
                : !s.SignerTrusted
                    ? "Signed and unchanged, but the signer's identity is not trusted."
                : "Signed by a trusted identity, with changes made after signing.";
        }
        catch
        {
            s.Status = SignatureStatus.Invalid;
            s.StatusSummary = "The signature could not be validated.";
        }

        return s;
    }

    /// <summary>Overall status across all signatures in a file.</summary>
    public static SignatureStatus Overall(IReadOnlyList<PdfSignature> s)
    {
        if (s == null || s.Count == 0)
            return SignatureStatus.Unknown;
        // A single Invalid signature decides the overall result before any Warning is considered.
        if (s.Any(x => x.Status == SignatureStatus.Invalid))
            return SignatureStatus.Invalid;
        if (s.Any(x => x.Status != SignatureStatus.Valid))
            return SignatureStatus.Warning;
        return SignatureStatus.Valid;
    }

    // ---------------- internals ----------------

    /// <summary>Concatenate the bytes named by the ByteRange entries.</summary>
    private static byte[] ConcatByteRange(byte[] file, int[] r)
    {
        using var ms = new MemoryStream();
        for (int i = 0; i + 1 < r.Length; i += 2)
        {
            int start = r[i], len = r[i + 1];
            // A start outside the file is skipped rather than thrown on.
            if (start < 0 || start > file.Length) continue;
            // The length is clipped so it never reads past the end of the file.
            int take = Math.Min(len, file.Length - start);
            ms.Write(file, start, take);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The PDF signature value is a fixed-size placeholder padded with
    /// trailing zero bytes; strip that padding before parsing the CMS.
    /// The length is read from the structure's own header, because the
    /// structure itself may end in zero bytes.
    /// </summary>
    private static byte[] TrimZeros(byte[] d)
    {
        AsnDecoder.ReadEncodedValue(d, AsnEncodingRules.BER, out _, out _, out int n);
        if (n == d.Length) return d;
        var r = new byte[n];
        Array.Copy(d, r, n);
        return r;
    }

    /// <summary>
    /// Build the X.509 chain (with revocation checking disabled — a
    /// non-answer from CRL/OCSP shouldn't fail the signature). Returns
    /// true if the root is the platform's trusted root.
    /// </summary>
    private static bool Trusted(X509Certificate2 cert, X509Certificate2Collection embedded)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Intermediates that the signature carries need not be installed on this machine.
            chain.ChainPolicy.ExtraStore.AddRange(embedded);
            return chain.Build(cert);
        }
        catch { return false; }
    }

    private static DateTime? SigningTime(SignerInfo? s)
    {
        if (s == null) return null;
        foreach (var attr in s.SignedAttributes)
        {
            // 1.2.840.113549.1.9.5 = signing-time
            if (attr.Oid?.Value != "1.2.840.113549.1.9.5") continue;
            foreach (AsnEncodedData data in attr.Values)
                if (data is Pkcs9SigningTime t) return t.SigningTime;
        }
        return null;
    }

    private static string? Name(X509Certificate2 c, X509NameType t, bool issuer)
    {
        try
        {
            var n = c.GetNameInfo(t, issuer);
            return string.IsNullOrWhiteSpace(n) ? null : n;
        }
        catch { return null; }
    }

    /// <summary>PDF date format: D:YYYYMMDDHHmmSS+HH'mm' or similar.</summary>
    private static DateTime? ParsePdfDate(string? d)
    {
        if (string.IsNullOrWhiteSpace(d)) return null;
        d = d.Trim();
        if (d.StartsWith("D:")) d = d[2..];
        // At least YYYYMMDD is needed; time parts that are missing default to zero.
        if (d.Length < 8) return null;
        try
        {
            var t = new DateTime(
                int.Parse(d[..4]),
                int.Parse(d[4..6]),
                int.Parse(d[6..8]),
                d.Length >= 10 ? int.Parse(d[8..10]) : 0,
                d.Length >= 12 ? int.Parse(d[10..12]) : 0,
                d.Length >= 14 ? int.Parse(d[12..14]) : 0,
                DateTimeKind.Local);
            // The signer's zone (Z, +HH'mm' or -HH'mm') turns the time into this machine's local
            // time; a date without one is taken as local already.
            if (d.Length >= 15 && d[14] == 'Z') return new DateTimeOffset(t.Ticks, TimeSpan.Zero).LocalDateTime;
            if (d.Length < 17 || d[14] is not ('+' or '-')) return t;
            var offset = new TimeSpan(int.Parse(d[15..17]), d.Length >= 20 ? int.Parse(d[18..20]) : 0, 0);
            return new DateTimeOffset(t.Ticks, d[14] == '-' ? -offset : offset).LocalDateTime;
        }
        catch { return null; }
    }
}
