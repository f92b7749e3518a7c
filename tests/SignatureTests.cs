using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfCentral.Cross;
using static PdfCentral.Cross.Tests.TestApp;

namespace PdfCentral.Cross.Tests;

public class SignatureTests
{
    private static async Task<PdfSignature> ReadSignature(byte[] pdf)
    {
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
        tampered[IndexOf(tampered, "A signed contract")] = (byte)'B';
        Assert.Equal(SignatureStatus.Invalid, (await ReadSignature(tampered)).Status);

        var appended = await ReadSignature([.. signed, .. "\n% appended after signing\n"u8]);
        Assert.True(appended.ContentIntact);
        Assert.False(appended.CoversWholeDocument);
        Assert.Equal(SignatureStatus.Warning, appended.Status);

        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        Assert.Empty(await doc.GetSignaturesAsync());
    }

    [Fact]
    public async Task A_trusted_signer_makes_the_signature_valid()
    {
        // A fresh root of our own signs signed.pdf's placeholder again, over the same byte range.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Root Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var pdf = await File.ReadAllBytesAsync(Data("signed.pdf"));
        int start = IndexOf(pdf, "/Contents <") + 10, end = Array.IndexOf(pdf, (byte)'>', start) + 1;
        var cms = new SignedCms(new ContentInfo([.. pdf[..start], .. pdf[end..]]), detached: true);
        cms.ComputeSignature(new CmsSigner(cert));
        Array.Fill(pdf, (byte)'0', start + 1, end - start - 2);
        Encoding.ASCII.GetBytes(Convert.ToHexString(cms.Encode())).CopyTo(pdf, start + 1);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var publicCert = X509CertificateLoader.LoadCertificate(cert.RawData);
        store.Add(publicCert);
        try
        {
            // The chain engine reads the user's root store again only every few seconds.
            PdfSignature s;
            for (int i = 0; (s = await ReadSignature(pdf)).Status != SignatureStatus.Valid && i < 80; i++) await Task.Delay(100);
            Assert.Equal(("Test Root Signer", true), (s.SignerName, s.SignerTrusted));
            Assert.Equal(SignatureStatus.Valid, s.Status);
        }
        finally { store.Remove(publicCert); }
    }

    [Fact]
    public void Overall_is_decided_by_the_worst_signature()
    {
        PdfSignature With(SignatureStatus status) => new() { Status = status };
        Assert.Equal(SignatureStatus.Unknown, PdfSignatureValidator.Overall([]));
        Assert.Equal(SignatureStatus.Valid, PdfSignatureValidator.Overall([With(SignatureStatus.Valid)]));
        Assert.Equal(SignatureStatus.Warning, PdfSignatureValidator.Overall([With(SignatureStatus.Valid), With(SignatureStatus.Warning)]));
        Assert.Equal(SignatureStatus.Invalid, PdfSignatureValidator.Overall([With(SignatureStatus.Warning), With(SignatureStatus.Invalid), With(SignatureStatus.Valid)]));
    }

    private static int IndexOf(byte[] data, string text) => data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text));
}
