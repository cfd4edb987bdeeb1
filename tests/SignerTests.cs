/*
 * Exercises signing and verification of PDF files, and the OCSP and CRL checks behind them,
 * against a local certificate authority with its own OCSP responder, CRL and time stamp authority.
 * PkiFixture starts that stub once on a free port and writes its certificates and PFX files into a
 * temporary folder. Every test in SignerTests shares it through the class fixture, and it is
 * disposed afterwards. Tests sign with Signer.Sign, read the result back through Signer.Verify and
 * check the returned JSON fields, including on files changed by hand or by an appended update.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using VelocityPDF.Stubs;

namespace VelocityPDF.Tests;

/// <summary>The certificate authority, its responder and CRL, and the time stamp authority of stubs/.</summary>
public sealed class PkiFixture : IDisposable
{
    public readonly int Port = Local.FreePort();
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    readonly PkiStub _pki;

    public PkiFixture() => _pki = new PkiStub(Port, Folder, "test");

    public string Pfx(string name) => Path.Combine(Folder, name + ".pfx");
    public X509Certificate2 Ca => X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Folder, "ca.cer"));
    public X509Certificate2 Cert(string name) =>
        X509CertificateLoader.LoadPkcs12CollectionFromFile(Pfx(name), "test").First(c => c.HasPrivateKey);

    public void Dispose() => _pki.Dispose();
}

public class SignerTests(PkiFixture pki) : IClassFixture<PkiFixture>
{
    string Tsa => $"http://127.0.0.1:{pki.Port}/tsa";

    /// <summary>
    /// Fails the test unless the file holds exactly one signature, and returns that signature's
    /// verification result.
    /// </summary>
    static JsonObject Only(byte[] pdf) => Assert.Single(Signer.Verify(pdf, null))!.AsObject();

    /// <summary>
    /// Each call makes a new identity and returns its thumbprint, the value Sign takes to pick the
    /// signer.
    /// </summary>
    static string SelfSigned() => (string)Signer.CreateId("Ada Test", "ada@example.org", "Tests", false)["thumb"]!;

    [Fact]
    public void AMadeIdIsListed()
    {
        string thumb = SelfSigned();
        var id = Signer.List().Single(i => (string?)i!["thumb"] == thumb)!;
        Assert.Equal(("Ada Test", "ada@example.org", true, false),
            ((string?)id["name"], (string?)id["email"], (bool)id["selfSigned"]!, (bool)id["kept"]!));
    }

    [Fact]
    public void APfxOpensWithItsPasswordOnly()
    {
        var id = Signer.OpenPfx(pki.Pfx("good"), "test");
        Assert.Equal(("Eldano Stand-in CA", false), ((string?)id["issuer"], (bool)id["selfSigned"]!));
        Assert.Throws<InvalidOperationException>(() => Signer.OpenPfx(pki.Pfx("good"), "wrong"));
    }

    [Fact]
    public void ASignatureIsAnUpdateThatVerifies()
    {
        byte[] pdf = Pdfs.Classic();
        var signed = Signer.Sign(pdf, SelfSigned(), null!, false);
        // The original bytes are an unchanged prefix of the result, so signing appends an
        // incremental update rather than rewriting the file.
        Assert.Equal(pdf, signed.Pdf[..pdf.Length]);
        Assert.Equal(("Ada Test", false), ((string?)signed.ToJson()["signer"], (bool)signed.ToJson()["timestamped"]!));
        var v = Only(signed.Pdf);
        // With no time stamp address given, the self-signed signature verifies as intact and
        // covering the whole file, while its revocation stays unknown.
        Assert.Equal(("Signature1", "Ada Test", true, true, true, "unknown"), ((string?)v["field"], (string?)v["signer"],
            (bool)v["intact"]!, (bool)v["wholeDocument"]!, (bool)v["selfSigned"]!, (string?)v["revocation"]));
        Assert.Empty(v["changedAfter"]!.AsArray());
        Assert.Null(v["timestamp"]);
    }

    [Fact]
    public void ATimeStampAndLtvMakeASignatureCheckableLater()
    {
        string thumb = (string)Signer.OpenPfx(pki.Pfx("good"), "test")["thumb"]!;
        // Signing with the CA-issued identity, a time stamp and the last flag set embeds
        // revocation answers and certificates, counted under ltv.
        var signed = Signer.Sign(Pdfs.Classic(), thumb, Tsa, true);
        var json = signed.ToJson();
        Assert.True((bool)json["timestamped"]!);
        Assert.True((int)json["ltv"]!["ocsps"]! >= 2);   // the signer's and the time stamp's
        Assert.True((int)json["ltv"]!["certs"]! >= 3);
        var v = Only(signed.Pdf);
        Assert.Equal((true, true, "good", false), ((bool)v["intact"]!, (bool)v["wholeDocument"]!,
            (string?)v["revocation"], (bool)v["selfSigned"]!));
        Assert.Equal("Eldano Stand-in Time Stamps", (string?)v["timestamp"]!["authority"]);
        Assert.Empty(v["changedAfter"]!.AsArray());
    }

    [Fact]
    public void ARevokedIdsSignatureSaysSo()
    {
        string thumb = (string)Signer.OpenPfx(pki.Pfx("revoked"), "test")["thumb"]!;
        // The stub's revoked identity can still sign; verification then reports the revoked status
        // and the problem text.
        var v = Only(Signer.Sign(Pdfs.Classic(), thumb, null!, true).Pdf);
        Assert.Equal(("revoked", "The signer's certificate has been revoked."), ((string?)v["revocation"], (string?)v["problem"]));
    }

    [Fact]
    public void AChangedByteOrALaterChangeIsNoticed()
    {
        byte[] signed = Signer.Sign(Pdfs.Classic(), SelfSigned(), null!, false).Pdf;
        byte[] altered = (byte[])signed.Clone();
        // Latin1 maps each byte to one character, so the string index is the byte offset, and the
        // first "612" becomes "712" inside the signed bytes.
        altered[Encoding.Latin1.GetString(signed).IndexOf("612")] = (byte)'7';
        Assert.False((bool)Only(altered)["intact"]!);

        // An appended update that rewrites page object 3 leaves the signed bytes intact, yet
        // verification lists that object as changed after signing.
        var v = Only(Pdfs.Update(signed, [(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Rotate 90 >>")], 6));
        Assert.True((bool)v["intact"]!);
        Assert.Equal("object 3 (Page)", (string?)Assert.Single(v["changedAfter"]!.AsArray()));
    }

    [Fact]
    public void SigningHereOnAPageWithoutAnnotsLeavesAnEarlierSignatureUnchanged()
    {
        // The input already carries a signature in the field Elsewhere, made with the CA-issued
        // identity, and a second signature is added on top.
        byte[] signed = Signer.Sign(Pdfs.SignedOnPage2(pki.Cert("good")), SelfSigned(), null!, false).Pdf;
        // Picks the earlier signature by its field name, since the file now holds two.
        JsonNode First(byte[] pdf) => Signer.Verify(pdf, null).Single(s => (string?)s!["field"] == "Elsewhere")!;
        var v = First(signed);
        Assert.Equal((true, true), ((bool)v["intact"]!, (bool)v["wholeDocument"]!));
        Assert.Empty(v["changedAfter"]!.AsArray());

        // A note put on page 1 after that is a change all the same.
        byte[] noted = Pdfs.Update(signed, [(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [7 0 R 9 0 R] >>"),
            (9, "<< /Type /Annot /Subtype /Text /Rect [0 0 20 20] /Contents (Note) >>")], 10);
        // Only the rewritten page object is listed, not the newly added annotation object 9.
        Assert.Equal("object 3 (Page)", (string?)Assert.Single(First(noted)["changedAfter"]!.AsArray()));
    }

    [Fact]
    public void ATimeStampAuthorityThatIsntThereIsOffline()
    {
        Assert.Throws<NetworkException>(() =>
            Signer.Sign(Pdfs.Classic(), SelfSigned(), $"http://127.0.0.1:{Local.FreePort()}/tsa", false));
    }

    [Fact]
    public void AFileWithACrossReferenceStreamSignsToo()
    {
        byte[] signed = Signer.Sign(Pdfs.WithObjectStream(), SelfSigned(), null!, false).Pdf;
        // The signed file's cross-reference chain starts with a stream section.
        Assert.True(new PdfXref(Encoding.Latin1.GetString(signed), signed).Chain[0].IsStream);
        var v = Only(signed);
        Assert.Equal((true, true), ((bool)v["intact"]!, (bool)v["wholeDocument"]!));
    }

    [Fact]
    public async Task OcspAnswersThatDontCheckOutAreRefused()
    {
        var (ca, good, revoked) = (pki.Ca, pki.Cert("good"), pki.Cert("revoked"));
        using var http = new HttpClient();
        // The request is built from the signer's certificate and its issuer, and is posted to the
        // stub's responder over HTTP.
        var ask = new ByteArrayContent(Revocation.OcspRequest(good, ca));
        ask.Headers.ContentType = new("application/ocsp-request");
        byte[] answer = await (await http.PostAsync($"http://127.0.0.1:{pki.Port}/ocsp", ask)).Content.ReadAsByteArrayAsync();
        Assert.Equal("good", Revocation.CheckOcsp(answer, good, ca, null, out _)!.Status);

        // The same genuine answer is refused for a different certificate; the bytes are altered
        // only after these checks, so their order matters.
        Assert.Null(Revocation.CheckOcsp(answer, revoked, ca, null, out string why));
        Assert.Equal("it is about another certificate", why);
        answer[^1] ^= 1;   // the last byte is the signature's
        Assert.Null(Revocation.CheckOcsp(answer, good, ca, null, out why));
        Assert.Equal("its signature does not check out", why);
    }

    [Fact]
    public void CrlsFromAnotherAuthorityOrWithOnlyTheLatestChangesAreRefused()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=Another CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
        using var other = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var good = pki.Cert("good");

        // A CRL signed by the unrelated CA is checked against the stub's CA, so the issuer does
        // not match.
        byte[] crl = new CertificateRevocationListBuilder().Build(other, BigInteger.One, DateTimeOffset.UtcNow.AddDays(1),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Assert.Null(Revocation.CheckCrl(crl, good, pki.Ca, out string why));
        Assert.Equal("it comes from another authority", why);

        // A delta CRL of the other authority's, checked against it: version 2, its name, the
        // times, and the delta CRL indicator.
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            tbs.WriteInteger(1);
            // The algorithm identifier is sha256WithRSAEncryption with NULL parameters, matching
            // the RSA PKCS#1 SHA-256 signature made below.
            using (tbs.PushSequence()) { tbs.WriteObjectIdentifier("1.2.840.113549.1.1.11"); tbs.WriteNull(); }
            tbs.WriteEncodedValue(other.SubjectName.RawData);
            tbs.WriteUtcTime(DateTimeOffset.UtcNow);
            tbs.WriteUtcTime(DateTimeOffset.UtcNow.AddDays(1));
            // Context tag 0 wraps the extensions sequence; there is no list of revoked
            // certificates, which a CRL may leave out when empty.
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (tbs.PushSequence())
            using (tbs.PushSequence())
            {
                tbs.WriteObjectIdentifier("2.5.29.27");
                tbs.WriteBoolean(true);
                // The value is a DER INTEGER 1, the number of the base CRL this delta builds on.
                tbs.WriteOctetString([0x02, 0x01, 0x01]);
            }
        }
        byte[] signedPart = tbs.Encode();
        var delta = new AsnWriter(AsnEncodingRules.DER);
        using (delta.PushSequence())
        {
            // The outer CRL is the signed part, then the same algorithm identifier again, then the
            // signature as a bit string.
            delta.WriteEncodedValue(signedPart);
            using (delta.PushSequence()) { delta.WriteObjectIdentifier("1.2.840.113549.1.1.11"); delta.WriteNull(); }
            delta.WriteBitString(key.SignData(signedPart, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        // It is checked against the CA that really issued it, so issuer and signature pass and
        // only the delta indicator is left to cause the refusal.
        Assert.Null(Revocation.CheckCrl(delta.Encode(), good, other, out why));
        Assert.Equal("it is a delta CRL, which lists only the latest changes", why);
    }
}

public class TestPkiTests
{
    [Fact]
    public void TheSelfTestsSignatureCasesPass()
    {
        // The self-test runs as a command with an id and returns one result per case under cases.
        var cases = TestPki.Command(new JsonObject { ["id"] = "t" })["cases"]!;
        Assert.Equal(("ok", "refused", "noticed", "020300007F"), ((string?)cases["signed"], (string?)cases["changedByte"],
            (string?)cases["appended"], (string?)cases["paddedSerial"]));
        Assert.StartsWith("refused: ", (string?)cases["badOcsp"]);
    }
}
