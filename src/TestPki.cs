using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace VelocityPDF;

/// <summary>
/// The self-test's signature cases ("testpki"), in the manner of TestUpdate's: a throwaway ID
/// made for the call signs a small PDF built here, and the signed file is checked as it is, with
/// one byte changed and with an update appended. Nothing made here is kept, or listed among this
/// user's digital IDs.
/// </summary>
internal static class TestPki
{
    public static JsonObject Command(JsonObject m)
    {
        var cases = new JsonObject();
        try
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=Eldano PDF self-test (throwaway)", rsa,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var now = DateTimeOffset.UtcNow;
            using var id = req.CreateSelfSigned(now.AddMinutes(-5), now.AddHours(1));
            byte[] signed = Signer.Sign(SmallPdf(), id, [], null, false).Pdf;

            var mine = (JsonObject)Signer.Verify(signed, null)[0]!;
            cases["signed"] = (bool)mine["intact"]! && (bool)mine["wholeDocument"]! && mine["changedAfter"]!.AsArray().Count == 0
                ? "ok" : mine.ToJsonString();

            // A byte inside the signed range: the MediaBox's 612 becomes 712.
            byte[] altered = (byte[])signed.Clone();
            int at = Encoding.Latin1.GetString(signed).IndexOf("612", StringComparison.Ordinal);
            altered[at] = (byte)'7';
            cases["changedByte"] = (bool)Signer.Verify(altered, null)[0]!["intact"]! ? "accepted" : "refused";

            // An update after signing that turns the page.
            var x = new PdfXref(Encoding.Latin1.GetString(signed), signed);
            byte[] turned = Signer.Append(signed, x, [(3, 0, Encoding.Latin1.GetBytes(PdfXref.Write(
                new Dictionary<string, object>(x.Dict(new PdfXref.Ref(3, 0))!) { ["Rotate"] = 90m })))]);
            var after = Signer.Verify(turned, null)[0]!;
            cases["appended"] = after["changedAfter"]!.AsArray().Count > 0 && (bool)after["intact"]!
                ? "noticed" : after.ToJsonString();

            // A serial as some certificates carry it, not minimally encoded.
            var w = new AsnWriter(AsnEncodingRules.DER);
            Revocation.WriteSerial(w, new byte[] { 0, 0, 0x7F });
            cases["paddedSerial"] = Convert.ToHexString(w.Encode());

            cases["badOcsp"] = Revocation.CheckOcsp([0x30, 0x03, 0x0A, 0x01, 0x00], id, id, null, out string why) == null
                ? "refused: " + why : "accepted";
        }
        catch (Exception ex) { cases["error"] = ex.Message; }
        return new JsonObject { ["type"] = "testpki", ["id"] = (string?)m["id"], ["cases"] = cases };
    }

    /// <summary>A one-page PDF with a classic cross-reference table.</summary>
    private static byte[] SmallPdf()
    {
        var sb = new StringBuilder("%PDF-1.7\n");
        var places = new List<int>();
        foreach (string body in new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        })
        {
            places.Add(sb.Length);
            sb.Append($"{places.Count} 0 obj\n{body}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append("xref\n0 4\n0000000000 65535 f\r\n");
        foreach (int p in places) sb.Append($"{p:D10} 00000 n\r\n");
        sb.Append($"trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
