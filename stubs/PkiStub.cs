/*
 * Acts as a certificate authority, its OCSP responder and CRL, and an RFC 3161 time stamp
 * authority over local HTTP, with a new authority key at each start. Unlike real servers, a
 * request it cannot read gets an HTTP 400 or a dropped connection, not an error status inside a
 * protocol answer.
 */
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace VelocityPDF.Stubs;

/// <summary>
/// A stand-in for the outside servers that signatures need: a certificate authority that issues
/// signing IDs, its OCSP responder and its CRL, and a time stamp authority (RFC 3161). At start
/// it writes good.pfx and revoked.pfx (the second one revoked) and ca.cer into the folder it is
/// given; the IDs' certificates name this stand-in's /ocsp, /ca.crl and /ca.cer. Every answer is
/// computed from its request and signed by the authority's own key, made anew at each start.
/// </summary>
public sealed class PkiStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly X509Certificate2 _ca, _tsa;
    private readonly RSA _caKey = RSA.Create(2048);
    /// <summary>Every certificate issued, by serial in hex, and whether it is revoked.</summary>
    private readonly Dictionary<string, bool> _issued = [];

    public PkiStub(int port, string folder, string password)
    {
        string at = $"http://127.0.0.1:{port}";
        var now = DateTimeOffset.UtcNow;
        var caReq = new CertificateRequest("CN=Eldano Stand-in CA, O=Stand-in", _caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        _ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        _tsa = Issue("CN=Eldano Stand-in Time Stamps", at, now, new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true), false);

        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "ca.cer"), _ca.RawData);
        foreach (var (name, revoked) in new[] { ("good", false), ("revoked", true) })
        {
            var id = Issue($"CN=Stand-in {name} signer, E={name}@stand-in.example", at, now,
                new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.4")], false), revoked);
            var file = new X509Certificate2Collection { id, X509CertificateLoader.LoadCertificate(_ca.RawData) };
            File.WriteAllBytes(Path.Combine(folder, name + ".pfx"), file.Export(X509ContentType.Pkcs12, password)!);
        }

        _listener.Prefixes.Add(at + "/");
        _listener.Start();
        _ = Serve();
    }

    /// <summary>A certificate of this authority's, with its key, naming where to ask about it.</summary>
    private X509Certificate2 Issue(string subject, string at, DateTimeOffset now, X509Extension usage, bool revoked)
    {
        var key = RSA.Create(2048);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        req.CertificateExtensions.Add(usage);
        req.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([at + "/ocsp"], [at + "/ca.cer"]));
        req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([at + "/ca.crl"]));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var cert = req.Create(_ca, now.AddDays(-1), now.AddYears(2), serial);
        lock (_issued) _issued[Convert.ToHexString(cert.SerialNumberBytes.Span)] = revoked;
        return cert.CopyWithPrivateKey(key);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(c));
        }
    }

    private void Answer(HttpListenerContext c)
    {
        var res = c.Response;
        try
        {
            var body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            (byte[] data, string type)? answer = (c.Request.HttpMethod, c.Request.Url?.AbsolutePath) switch
            {
                ("GET", "/ca.cer") => (_ca.RawData, "application/pkix-cert"),
                ("GET", "/ca.crl") => (Crl(), "application/pkix-crl"),
                ("POST", "/ocsp") => (Ocsp(body.ToArray()), "application/ocsp-response"),
                ("POST", "/tsa") => Timestamp(body.ToArray()) is { } token ? (token, "application/timestamp-reply") : null,
                _ => null,
            };
            if (answer is not { } a) { res.StatusCode = 400; res.Close(); return; }
            res.ContentType = a.type;
            res.Close(a.data, willBlock: true);
        }
        catch (Exception)
        {
            res.Abort();
        }
    }

    /// <summary>The CRL, with every revoked certificate in it.</summary>
    private byte[] Crl()
    {
        var crl = new CertificateRevocationListBuilder();
        lock (_issued)
            foreach (var (serial, revoked) in _issued)
                if (revoked) crl.AddEntry(Convert.FromHexString(serial), DateTimeOffset.UtcNow.AddHours(-1));
        // Every CRL built here carries number one and dates each revocation an hour before the CRL
        // is built, not when the certificate was revoked.
        return crl.Build(_ca, BigInteger.One, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// An OCSP answer for the first certificate the request asks about, signed by the authority:
    /// good or revoked for one it issued, unknown otherwise.
    /// </summary>
    private byte[] Ocsp(byte[] request)
    {
        var tbsRequest = new AsnReader(request, AsnEncodingRules.DER).ReadSequence().ReadSequence();
        while (tbsRequest.PeekTag().TagClass == TagClass.ContextSpecific) tbsRequest.ReadEncodedValue();
        // Only the first certificate asked about is answered, whereas an OCSP responder answers
        // each one in the request.
        ReadOnlyMemory<byte> certId = tbsRequest.ReadSequence().ReadSequence().ReadEncodedValue();
        var id = new AsnReader(certId, AsnEncodingRules.DER).ReadSequence();
        string hashOid = id.ReadSequence().ReadObjectIdentifier();
        byte[] nameHash = id.ReadOctetString(), keyHash = id.ReadOctetString();
        string serial = Convert.ToHexString(id.ReadIntegerBytes().Span);
        // Any hash algorithm other than SHA-1 is taken as SHA-256, where a responder would match
        // the algorithm the request names.
        HashAlgorithmName hash = hashOid == "1.3.14.3.2.26" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
        bool ours = nameHash.AsSpan().SequenceEqual(CryptographicOperations.HashData(hash, _ca.SubjectName.RawData))
                    && keyHash.AsSpan().SequenceEqual(CryptographicOperations.HashData(hash, _ca.PublicKey.EncodedKeyValue.RawData));
        bool? revoked = null;
        lock (_issued) if (ours && _issued.TryGetValue(serial, out bool r)) revoked = r;

        var now = DateTimeOffset.UtcNow;
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2, true)))
                tbs.WriteOctetString(SHA1.HashData(_ca.PublicKey.EncodedKeyValue.RawData));
            tbs.WriteGeneralizedTime(now, true);
            using (tbs.PushSequence())
            using (tbs.PushSequence())
            {
                tbs.WriteEncodedValue(certId.Span);
                if (revoked == true)
                    using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                        tbs.WriteGeneralizedTime(now.AddHours(-1), true);
                else tbs.WriteNull(new Asn1Tag(TagClass.ContextSpecific, revoked == false ? 0 : 2));
                tbs.WriteGeneralizedTime(now, true);
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    tbs.WriteGeneralizedTime(now.AddDays(1), true);
            }
        }
        byte[] tbsBytes = tbs.Encode();
        var basic = new AsnWriter(AsnEncodingRules.DER);
        using (basic.PushSequence())
        {
            basic.WriteEncodedValue(tbsBytes);
            using (basic.PushSequence())
            {
                basic.WriteObjectIdentifier("1.2.840.113549.1.1.11");
                basic.WriteNull();
            }
            basic.WriteBitString(_caKey.SignData(tbsBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteEncodedValue([0x0A, 0x01, 0x00]);    // responseStatus ENUMERATED: successful
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.1");
                w.WriteOctetString(basic.Encode());
            }
        }
        return w.Encode();
    }

    /// <summary>A time stamp token over the request's hash, with its nonce, signed by the time stamp key.</summary>
    private byte[]? Timestamp(byte[] request)
    {
        if (!Rfc3161TimestampRequest.TryDecode(request, out var req, out _)) return null;
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            info.WriteInteger(1);
            // The policy written is this fixed identifier whatever policy the request names, and
            // the token has no accuracy field.
            info.WriteObjectIdentifier("2.5.29.32.0");
            using (info.PushSequence())
            {
                using (info.PushSequence()) info.WriteObjectIdentifier(req.HashAlgorithmId.Value!);
                info.WriteOctetString(req.GetMessageHash().Span);
            }
            info.WriteInteger(RandomNumberGenerator.GetBytes(8).Prepend((byte)1).ToArray());
            info.WriteGeneralizedTime(DateTimeOffset.UtcNow, true);
            if (req.GetNonce() is { } nonce) info.WriteInteger(nonce.Span);
        }
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        var signer = new CmsSigner(_tsa) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
        // The signing certificate attribute (v2) that RFC 3161 asks for: the hash of the signer's
        // certificate.
        var ess = new AsnWriter(AsnEncodingRules.DER);
        using (ess.PushSequence())
        using (ess.PushSequence())
        using (ess.PushSequence())
            ess.WriteOctetString(SHA256.HashData(_tsa.RawData));
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", ess.Encode()));
        signer.IncludeOption = req.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None;
        if (req.RequestSignerCertificate) signer.Certificates.Add(X509CertificateLoader.LoadCertificate(_ca.RawData));
        cms.ComputeSignature(signer);
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            // The status is always granted; a request that does not decode never reaches here and
            // gets an HTTP 400 instead of a rejection.
            using (w.PushSequence()) w.WriteInteger(0);
            w.WriteEncodedValue(cms.Encode());
        }
        return w.Encode();
    }

    public void Dispose() => _listener.Close();
}
