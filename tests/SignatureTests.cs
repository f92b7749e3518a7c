/*
 * Checks how signatures are read and judged, using signed.pdf and copies of it. A self-signed file
 * is a Warning and changed bytes make it Invalid. Bytes appended after signing leave it intact but
 * not covering the whole file. Re-signing over narrower byte ranges gives the same result, and a
 * signer chained to a trusted root is Valid. Cert makes short-lived ECDSA certificates. Sign
 * computes a detached CMS signature over the file's ByteRange and writes it into the /Contents
 * placeholder. ReadSignature opens the bytes through a temporary file.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfCentral.Cross;
using static PdfCentral.Cross.Tests.TestApp;

namespace PdfCentral.Cross.Tests;

public class SignatureTests
{
    private static async Task<PdfSignature> ReadSignature(byte[] pdf)
    {
        // OpenAsync takes a path, so the bytes go through a temporary file.
        string path = Path.GetTempFileName();
        await File.WriteAllBytesAsync(path, pdf);
        using var doc = await PdfEngine.OpenAsync(path);
        var signature = Assert.Single(await doc.GetSignaturesAsync());
        File.Delete(path);
        return signature;
    }

    [Fact]
    public async Task Self_signed_is_a_warning_and_changed_bytes_are_invalid()
    {
        var signed = await File.ReadAllBytesAsync(Data("signed.pdf"));
        var s = await ReadSignature(signed);
        Assert.Equal(("Jane Signer", "Jane Signer", "Approved by the board"), (s.SignerName, s.IssuerName, s.Reason));
        Assert.True(s.ContentIntact && s.CoversWholeDocument && !s.SignerTrusted);
        Assert.Equal(SignatureStatus.Warning, s.Status);
        Assert.NotNull(s.SignedTimeLocal);

        var tampered = (byte[])signed.Clone();
        // One byte inside the signed content is changed, which must make the signature Invalid.
        tampered[IndexOf(tampered, "A signed contract")] = (byte)'B';
        Assert.Equal(SignatureStatus.Invalid, (await ReadSignature(tampered)).Status);

        // Bytes after the signed range keep the content intact but leave part of the file
        // unsigned.
        var appended = await ReadSignature([.. signed, .. "\n% appended after signing\n"u8]);
        Assert.True(appended.ContentIntact);
        Assert.False(appended.CoversWholeDocument);
        Assert.Equal(SignatureStatus.Warning, appended.Status);

        // Signed again over ranges that leave the first 10 bytes, or 14 bytes before the signature
        // value, unsigned.
        foreach (var ranges in new[] { "[0000000010 0000000704", "[0000000000 0000000700" })
        {
            // Latin1 maps every byte to one char, and each replacement is as long as the original
            // text, so every other byte offset stays the same.
            var pdf = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(signed).Replace("[0000000000 0000000714", ranges));
            // Signing again over the new ranges keeps the content check passing, so only coverage
            // fails.
            var partial = await ReadSignature(Sign(pdf, new CmsSigner(Cert("CN=Partial", null))));
            Assert.Equal((true, false), (partial.ContentIntact, partial.CoversWholeDocument));
        }

        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        Assert.Empty(await doc.GetSignaturesAsync());
    }

    [Fact]
    public async Task A_trusted_signer_makes_the_signature_valid()
    {
        // Our own root, trusted on this machine, issues an intermediate that only the signature
        // carries; the signature ends in an attribute whose last encoded byte is zero.
        using var root = Cert("CN=Test Root", null);
        using var intermediate = Cert("CN=Test Intermediate", root);
        // EndCertOnly together with the added intermediate means the signature carries the signer
        // and the intermediate, but not the root.
        var signer = new CmsSigner(Cert("CN=Test Root Signer", intermediate, ca: false)) { IncludeOption = X509IncludeOption.EndCertOnly };
        signer.Certificates.Add(intermediate);
        signer.UnsignedAttributes.Add(new Pkcs9DocumentDescription("Approved"));
        var pdf = Sign(await File.ReadAllBytesAsync(Data("signed.pdf")), signer);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Only a public copy of the root, without its private key, goes into the store.
        using var publicRoot = X509CertificateLoader.LoadCertificate(root.RawData);
        store.Add(publicRoot);
        try
        {
            // The chain engine reads the user's root store again only every few seconds.
            PdfSignature s;
            // Reads again up to 80 times, 100 ms apart, so the check waits about 8 seconds at
            // most.
            for (int i = 0; (s = await ReadSignature(pdf)).Status != SignatureStatus.Valid && i < 80; i++) await Task.Delay(100);
            Assert.Equal(("Test Root Signer", true), (s.SignerName, s.SignerTrusted));
            Assert.Equal(SignatureStatus.Valid, s.Status);
        }
        finally { store.Remove(publicRoot); }
    }

    [Fact]
    public void Overall_is_decided_by_the_worst_signature()
    {
        PdfSignature With(SignatureStatus status) => new() { Status = status };
        // An empty list gives Unknown.
        Assert.Equal(SignatureStatus.Unknown, PdfSignatureValidator.Overall([]));
        Assert.Equal(SignatureStatus.Valid, PdfSignatureValidator.Overall([With(SignatureStatus.Valid)]));
        Assert.Equal(SignatureStatus.Warning, PdfSignatureValidator.Overall([With(SignatureStatus.Valid), With(SignatureStatus.Warning)]));
        Assert.Equal(SignatureStatus.Invalid, PdfSignatureValidator.Overall([With(SignatureStatus.Warning), With(SignatureStatus.Invalid), With(SignatureStatus.Valid)]));
    }

    private static X509Certificate2 Cert(string name, X509Certificate2? issuer, bool ca = true)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA or not, as a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
        // Valid from yesterday for three days, so the certificates hold now in any time zone.
        var from = DateTimeOffset.UtcNow.Date.AddDays(-1);
        return issuer == null ? request.CreateSelfSigned(from, from.AddDays(3))
            : request.Create(issuer, from, from.AddDays(3), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    /// <summary>Signs the bytes that the file's ByteRange names again, into its placeholder.</summary>
    private static byte[] Sign(byte[] pdf, CmsSigner signer)
    {
        // The four numbers are the offset and length of the two signed ranges.
        var r = Regex.Match(Encoding.Latin1.GetString(pdf), @"/ByteRange \[(\d+) (\d+) (\d+) (\d+)").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The two ranges are joined into the detached content that the signature covers.
        var cms = new SignedCms(new ContentInfo([.. pdf[r[0]..(r[0] + r[1])], .. pdf[r[2]..(r[2] + r[3])]]), detached: true);
        cms.ComputeSignature(signer);
        // start skips the 11 characters of "/Contents <"; end is the next '>'.
        int start = IndexOf(pdf, "/Contents <") + 11, end = Array.IndexOf(pdf, (byte)'>', start);
        // The placeholder is zero-filled first, so a signature shorter than the placeholder leaves
        // zeros after it.
        Array.Fill(pdf, (byte)'0', start, end - start);
        Encoding.ASCII.GetBytes(Convert.ToHexString(cms.Encode())).CopyTo(pdf, start);
        return pdf;
    }

    /// <summary>
    /// Returns the index of the first ASCII match, or -1.
    /// </summary>
    private static int IndexOf(byte[] data, string text) => data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text));
}
