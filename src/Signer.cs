using System.Formats.Asn1;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using static VelocityPDF.PdfXref;

namespace VelocityPDF;

/// <summary>
/// Digital signatures: this user's digital IDs, signing a PDF in an incremental update that
/// leaves everything before it as it was, the validation data that keeps a signature checkable
/// later (LTV), and checking the signatures in a file.
/// </summary>
internal static class Signer
{
    private const string OidTimeStampToken = "1.2.840.113549.1.9.16.2.14";
    private const string OidSha256 = "2.16.840.1.101.3.4.2.1";

    /// <summary>What signing or adding validation data made: the new file, and what to show.</summary>
    public sealed class Result
    {
        public byte[] Pdf = [];
        public JsonObject Json = new();
        /// <summary>
        /// A copy, so callers cannot change what Result holds.
        /// </summary>
        public JsonObject ToJson() => (JsonObject)Json.DeepClone();
    }

    /// <summary>
    /// The IDs opened or made in this run, by thumbprint, with the chain certificates that came
    /// with them. They last until the program ends.
    /// </summary>
    private static readonly Dictionary<string, (X509Certificate2 Cert, X509Certificate2Collection Chain)> Ids = [];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // ---------------------------------------------------------------- digital IDs

    public static JsonArray List()
    {
        var list = new JsonArray();
        var seen = new HashSet<string>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // The store's IDs come first, so an ID both there and in Ids shows as kept.
            foreach (var c in store.Certificates)
                if (CanSign(c) && seen.Add(c.Thumbprint)) list.Add(Ident(c, true));
        }
        catch (CryptographicException) { /* no store for this user: only this run's IDs */ }
        lock (Ids)
            foreach (var (thumb, id) in Ids)
                if (seen.Add(thumb)) list.Add(Ident(id.Cert, false));
        return list;
    }

    /// <summary>A key that may sign documents, on a certificate that has not run out.</summary>
    private static bool CanSign(X509Certificate2 c)
    {
        var usage = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        // A certificate with no key usage extension is not restricted.
        return c.HasPrivateKey && c.NotAfter > DateTime.Now && (usage == null ||
            (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0);
    }

    private static JsonObject Ident(X509Certificate2 c, bool kept) => new()
    {
        ["thumb"] = c.Thumbprint,
        ["name"] = Revocation.Name(c),
        ["email"] = c.GetNameInfo(X509NameType.EmailName, false),
        ["issuer"] = c.GetNameInfo(X509NameType.SimpleName, true),
        ["expires"] = c.NotAfter.ToString("yyyy-MM-dd"),
        ["selfSigned"] = Revocation.SelfSigned(c),
        ["kept"] = kept,
    };

    public static JsonObject CreateId(string name, string email, string org, bool keep)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("A digital ID needs a name.");
        var dn = new X500DistinguishedNameBuilder();
        dn.AddCommonName(name.Trim());
        if (!string.IsNullOrWhiteSpace(email)) dn.AddEmailAddress(email.Trim());
        if (!string.IsNullOrWhiteSpace(org)) dn.AddOrganizationName(org.Trim());
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(dn.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        // E-mail protection and Microsoft's document signing: what readers look for in a signer.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.4"), new Oid("1.3.6.1.4.1.311.10.3.12")], false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // Valid from five minutes back, so a clock slightly behind does not see it as not yet
        // valid.
        using var made = req.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(5));
        // Loaded again from its own export, so the key is one the system keeps (or forgets) as asked.
        var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null,
            keep ? X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.EphemeralKeySet);
        if (keep)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }
        else lock (Ids) Ids[cert.Thumbprint] = (cert, []);
        // An ID that is not kept lives only in Ids, with an empty chain.
        return Ident(cert, keep);
    }

    public static JsonObject OpenPfx(string path, string password)
    {
        X509Certificate2Collection all;
        try { all = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password, X509KeyStorageFlags.EphemeralKeySet); }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("The password is wrong, or " + Path.GetFileName(path) + " is not a digital ID file.");
        }
        // The first certificate with its key is the signer; the others become its chain.
        var cert = all.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new InvalidOperationException(Path.GetFileName(path) + " holds no digital ID with its private key.");
        var chain = new X509Certificate2Collection();
        foreach (var c in all) if (c != cert) chain.Add(c);
        lock (Ids) Ids[cert.Thumbprint] = (cert, chain);
        return Ident(cert, false);
    }

    /// <summary>An ID of this run, or one in this user's store with the chain Windows knows for it.</summary>
    private static (X509Certificate2 Cert, X509Certificate2Collection Chain) Find(string thumb)
    {
        // An ID of this run is preferred to the store's copy.
        lock (Ids) if (Ids.TryGetValue(thumb ?? "", out var id)) return id;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var cert = store.Certificates.Find(X509FindType.FindByThumbprint, thumb ?? "", false)
                       .FirstOrDefault(c => c.HasPrivateKey)
                   ?? throw new InvalidOperationException("That digital ID is no longer on this PC.");
        using var chain = new X509Chain();
        // No revocation check: this only gathers the intermediates to embed.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.Build(cert);
        var rest = new X509Certificate2Collection();
        // The signer is left out: CmsSigner puts it in itself.
        foreach (var e in chain.ChainElements) if (e.Certificate.Thumbprint != cert.Thumbprint) rest.Add(e.Certificate);
        return (cert, rest);
    }

    // ---------------------------------------------------------------- signing

    public static Result Sign(byte[] pdf, string thumb, string tsa, bool ltv)
    {
        var (cert, chain) = Find(thumb);
        return Sign(pdf, cert, chain, tsa, ltv);
    }

    /// <summary>Signs with the ID given; the self-test signs with a throwaway one this way.</summary>
    internal static Result Sign(byte[] pdf, X509Certificate2 cert, X509Certificate2Collection chain, string? tsa, bool ltv)
    {
        var x = Read(pdf);
        var root = (Ref)x.Trailer("Root")!;
        // A copy, so the edits never reach the dictionary x parsed.
        var catalog = new Dictionary<string, object>(x.Dict(root) ?? throw Unreadable());
        var pageRef = FirstPage(x, catalog);
        // The field and the signature dictionary take the first two free numbers.
        int next = NextNumber(x);
        var field = new Ref(next, 0);
        var sig = new Ref(next + 1, 0);
        var objects = new List<(int N, int G, byte[] Body)>();

        // The widget goes on the first page, invisible: a signature, not a picture of one.
        var page = new Dictionary<string, object>(x.Dict(pageRef) ?? throw Unreadable());
        // An Annots array that is an object of its own is rewritten instead, and the page stays as
        // it was.
        if (!AddTo(x, page, "Annots", field, objects)) objects.Add(Obj(pageRef, page));

        var formAt = Get(catalog, "AcroForm") as Ref;
        var form = new Dictionary<string, object>(x.Dict(Get(catalog, "AcroForm")) ?? []);
        var names = Fields(x, form).Select(f => Text(Get(f.Dict, "T") as byte[])).ToHashSet();
        // Signature1, Signature2 and so on, taking the first unused name. First throws if all
        // 10,000 are taken.
        string fieldName = Enumerable.Range(1, 10_000).Select(i => "Signature" + i).First(n => !names.Contains(n));
        // The return value is ignored because the form is written below in either case.
        AddTo(x, form, "Fields", field, objects);
        // SigFlags 3: SignaturesExist and AppendOnly.
        form["SigFlags"] = 3m;
        if (formAt != null) objects.Add(Obj(formAt, form));
        else { catalog["AcroForm"] = form; objects.Add(Obj(root, catalog)); }

        // F 132 is Print plus Locked. The zero Rect keeps the widget invisible.
        objects.Add((field.N, 0, Latin1(Write(new Dictionary<string, object>
        {
            ["FT"] = new Name("Sig"), ["Type"] = new Name("Annot"), ["Subtype"] = new Name("Widget"),
            ["T"] = Encoding.ASCII.GetBytes(fieldName), ["F"] = 132m, ["Rect"] = new List<object> { 0m, 0m, 0m, 0m },
            ["P"] = pageRef, ["V"] = sig,
        }))));

        // Taken once, so every attempt of the loop below carries the same signing time.
        var now = DateTimeOffset.UtcNow;
        // The Contents is reserved as zeros and filled in once the bytes around it are final; a
        // signature that does not fit is made again in a larger space.
        for (int reserve = 16384; ; )
        {
            var sigDict = new Dictionary<string, object>
            {
                ["Type"] = new Name("Sig"), ["Filter"] = new Name("Adobe.PPKLite"),
                ["SubFilter"] = new Name("adbe.pkcs7.detached"),
                ["ByteRange"] = new List<object> { 0m, 1111111111m, 2222222222m, 3333333333m },
                ["Contents"] = new byte[reserve],
                ["M"] = Encoding.ASCII.GetBytes($"D:{now:yyyyMMddHHmmss}Z"),
                ["Name"] = PdfText(Revocation.Name(cert)),
            };
            var all = new List<(int N, int G, byte[] Body)>(objects) { (sig.N, 0, Latin1(Write(sigDict))) };
            byte[] file = Append(pdf, x, all);
            // The placeholder is exactly 36 characters wide, and the real ByteRange is padded to
            // the same width, so writing it in place moves no byte of the file. The search starts
            // at the old file's end, so only the appended update is searched.
            int range = IndexOf(file, "[0 1111111111 2222222222 3333333333]", pdf.Length);
            // "/Contents <" is 11 characters, so adding 10 lands on the '<'. The search starts at
            // the ByteRange, so Write has to put Contents after ByteRange, in the order the keys
            // were added, and write the bytes as a hex string.
            int hole = IndexOf(file, "/Contents <", range) + 10;
            // The hole is the hex string with its angle brackets: 2 digits per reserved byte plus
            // '<' and '>'. For example, hole 1000 and reserve 16384 give after = 1000 + 32768 + 2
            // = 33770.
            int after = hole + reserve * 2 + 2;
            // Each of the three numbers has at most ten digits, so "[0 a b c]" never exceeds 36
            // characters. PadRight fills what is left with spaces.
            string byteRange = $"[0 {hole} {after} {file.Length - after}]".PadRight(36);
            Encoding.ASCII.GetBytes(byteRange).CopyTo(file, range);

            // Everything in the file except the hole: the bytes before '<' and the bytes after
            // '>'.
            byte[] signedBytes = new byte[hole + file.Length - after];
            Array.Copy(file, signedBytes, hole);
            Array.Copy(file, after, signedBytes, hole, file.Length - after);
            var cms = new SignedCms(new ContentInfo(signedBytes), detached: true);
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                DigestAlgorithm = new Oid(OidSha256),
                IncludeOption = X509IncludeOption.EndCertOnly,
            };
            // EndCertOnly puts in the signer's certificate; the rest of the chain is added here.
            signer.Certificates.AddRange(chain);
            signer.SignedAttributes.Add(new Pkcs9SigningTime(now.UtcDateTime));
            cms.ComputeSignature(signer, silent: true);
            DateTimeOffset? stamped = null;
            if (!string.IsNullOrWhiteSpace(tsa)) stamped = Stamp(cms.SignerInfos[0], tsa);
            byte[] der = cms.Encode();
            // A signature larger than the space starts the whole file again with 4096 bytes to
            // spare. The signing time stays the same, but a time stamp is asked for again.
            if (der.Length > reserve) { reserve = der.Length + 4096; continue; }
            // The hex is written just after the '<'. Hex zeros are left behind it, and reading
            // drops them again using the ASN.1 length (see Der).
            Encoding.ASCII.GetBytes(Convert.ToHexString(der)).CopyTo(file, hole + 1);

            var result = new Result { Pdf = file };
            result.Json["signer"] = Revocation.Name(cert);
            result.Json["field"] = fieldName;
            // A time stamp's time is preferred to this computer's clock.
            result.Json["signedAt"] = (stamped ?? now).ToString("o");
            result.Json["timestamped"] = stamped != null;
            result.Json["ltv"] = null;
            if (ltv)
            {
                // The validation data goes in a further update after the signature's %%EOF. The
                // signed range stays whole, and ChangedAfter allows the DSS.
                var v = AddValidation(file);
                result.Pdf = v.Pdf;
                result.Json["ltv"] = v.Json["ltv"]?.DeepClone();
            }
            return result;
        }
    }

    /// <summary>Asks the time stamp authority (RFC 3161) to stamp the signature, and keeps its token in it.</summary>
    private static DateTimeOffset Stamp(SignerInfo si, string tsa)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(8);
        // This clears the top bit so the nonce is a positive INTEGER. It also sets the low bit so
        // the first byte is never zero and all 8 bytes stay in the minimal encoding.
        nonce[0] = (byte)(nonce[0] & 0x7F | 1);
        var req = Rfc3161TimestampRequest.CreateFromSignerInfo(si, HashAlgorithmName.SHA256,
            requestSignerCertificates: true, nonce: nonce);
        byte[] answer = Ask(tsa, req.Encode(), "application/timestamp-query", "time stamp server");
        Rfc3161TimestampToken token;
        try { token = req.ProcessResponse(answer, out _); }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("The time stamp server's answer could not be used, so the document was not signed.");
        }
        // An unsigned attribute: adding the token leaves the signature value, and so the signed
        // bytes, unchanged. It has to happen before Encode below.
        si.AddUnsignedAttribute(new AsnEncodedData(OidTimeStampToken, token.AsSignedCms().Encode()));
        return token.TokenInfo.Timestamp;
    }

    /// <summary>
    /// One request to a time stamp authority or a certificate authority's responder. Not reaching
    /// it is a NetworkException, so the page can say it is offline.
    /// </summary>
    private static byte[] Ask(string url, byte[]? body, string? type, string what)
    {
        HttpResponseMessage res;
        try
        {
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (body != null)
            {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type!);
            }
            res = Http.Send(req);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A timeout of the 30-second limit arrives as TaskCanceledException.
            throw new NetworkException($"The {what} at {url} could not be reached. Check the internet connection and try again.");
        }
        using (res)
        {
            // A refusal is an InvalidOperationException, not a NetworkException, so Validate moves
            // on to the next address.
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException($"The {what} at {url} refused the request ({(int)res.StatusCode}).");
            using var s = res.Content.ReadAsStream();
            var o = new MemoryStream();
            s.CopyTo(o);
            return o.ToArray();
        }
    }

    // ---------------------------------------------------------------- LTV

    public static Result AddValidation(byte[] pdf)
    {
        var x = Read(pdf);
        var sigs = Signatures(x);
        if (sigs.Count == 0) throw new InvalidOperationException("This PDF has no signatures to add validation data for.");
        var certs = new List<X509Certificate2>();
        var pool = new List<X509Certificate2>();
        foreach (var s in sigs)
        {
            if (Cms(s.Contents) is not { } cms || cms.SignerInfos.Count == 0) continue;
            var si = cms.SignerInfos[0];
            pool.AddRange(cms.Certificates);
            if (si.Certificate != null) certs.AddRange(Chain(si.Certificate, pool));
            if (Token(si) is { } token && token.AsSignedCms() is var stamp)
            {
                pool.AddRange(stamp.Certificates);
                if (stamp.SignerInfos.Count > 0 && stamp.SignerInfos[0].Certificate is { } tsaCert)
                    certs.AddRange(Chain(tsaCert, pool));
            }
        }
        // The same certificate may come from several signatures or chains.
        certs = certs.DistinctBy(c => c.Thumbprint).ToList();
        var ocsps = new List<byte[]>();
        var crls = new List<byte[]>();
        // A snapshot, because delegated responders are added to certs inside the loop.
        foreach (var c in certs.ToList())
        {
            if (Revocation.SelfSigned(c) || Issuer(c, pool) is not { } issuer) continue;
            if (Validate(c, issuer, pool, ocsps, crls) is { } responder && certs.All(k => k.Thumbprint != responder.Thumbprint))
                certs.Add(responder);
        }

        // What a DSS there already holds is kept, and what it already holds is not added twice.
        var root = (Ref)x.Trailer("Root")!;
        var catalog = new Dictionary<string, object>(x.Dict(root) ?? throw Unreadable());
        var dssAt = Get(catalog, "DSS") as Ref;
        var dss = new Dictionary<string, object>(x.Dict(Get(catalog, "DSS")) ?? []);
        int next = NextNumber(x);
        var objects = new List<(int N, int G, byte[] Body)>();
        var added = new JsonObject();
        foreach (var (key, items) in new[] { ("Certs", certs.Select(c => c.RawData).ToList()), ("OCSPs", ocsps), ("CRLs", crls) })
        {
            var list = new List<object>(x.Resolve(Get(dss, key)) as List<object> ?? []);
            // Base64 stands for the bytes, so equal data is found already present even under
            // another object.
            var have = Streams(x, list).Select(Convert.ToBase64String).ToHashSet();
            int count = 0;
            foreach (var item in items)
            {
                // This also drops repeats within the list being added.
                if (!have.Add(Convert.ToBase64String(item))) continue;
                // The stream is written raw, with only its Length: no filter.
                objects.Add((next, 0, Latin1($"<< /Length {item.Length} >>\nstream\n").Concat(item).Concat(Latin1("\nendstream")).ToArray()));
                list.Add(new Ref(next++, 0));
                count++;
            }
            dss[key] = list;
            // The keys come out as certs, ocsps and crls, the same names Verify reads from the
            // page.
            added[key.ToLowerInvariant()] = count;
        }
        dss["Type"] = new Name("DSS");
        if (dssAt != null) objects.Add(Obj(dssAt, dss));
        else
        {
            // next is past every stream added above, so the new DSS takes a number of its own.
            objects.Add((next, 0, Latin1(Write(dss))));
            catalog["DSS"] = new Ref(next, 0);
            objects.Add(Obj(root, catalog));
        }
        var result = new Result { Pdf = Append(pdf, x, objects) };
        result.Json["ltv"] = added;
        return result;
    }

    /// <summary>
    /// Asks where the certificate says: its OCSP responders first, then its CRLs. The first answer
    /// that checks out is kept. Returns a delegated responder's certificate, which the DSS needs
    /// too. Only when nothing could be reached at all is that an error.
    /// </summary>
    private static X509Certificate2? Validate(X509Certificate2 cert, X509Certificate2 issuer, List<X509Certificate2> pool,
                                              List<byte[]> ocsps, List<byte[]> crls)
    {
        NetworkException? offline = null;
        foreach (string url in Revocation.OcspUrls(cert))
        {
            try
            {
                byte[] raw = Ask(url, Revocation.OcspRequest(cert, issuer), "application/ocsp-request", "certificate status service");
                if (Revocation.CheckOcsp(raw, cert, issuer, pool, out _) is { } a) { ocsps.Add(raw); return a.Responder; }
            }
            catch (NetworkException ex) { offline = ex; }
            catch (InvalidOperationException) { }
        }
        foreach (var group in Revocation.CrlUrls(cert, out _))
            foreach (string url in group)
            {
                try
                {
                    byte[] raw = Ask(url, null, null, "certificate revocation list");
                    if (Revocation.CheckCrl(raw, cert, issuer, out _) != null) { crls.Add(raw); return null; }
                }
                catch (NetworkException ex) { offline = ex; }
                catch (InvalidOperationException) { }
            }
        // Not reaching any service is an error. Services that answered but failed are passed over.
        if (offline != null) throw offline;
        return null;
    }

    // ---------------------------------------------------------------- verifying

    public static JsonArray Verify(byte[] pdf, JsonObject dss)
    {
        var x = Read(pdf);
        string text = Encoding.Latin1.GetString(pdf);
        var list = new JsonArray();
        // The document's own validation data, and what the page hands in beside it.
        var (dssCerts, dssOcsps, dssCrls) = Dss(x);
        List<byte[]> From(string key) => (dss?[key] as JsonArray ?? []).Select(n => Convert.FromBase64String((string)n!)).ToList();
        var extraCerts = dssCerts.Concat(From("certs")).Select(b => X509CertificateLoader.LoadCertificate(b)).ToList();
        var ocsps = dssOcsps.Concat(From("ocsps")).ToList();
        var crls = dssCrls.Concat(From("crls")).ToList();

        foreach (var s in Signatures(x))
        {
            var o = new JsonObject { ["field"] = s.Field };
            var problems = new List<string>();
            var br = (Get(s.Sig, "ByteRange") as List<object> ?? []).Select(v => v is decimal d ? (long)d : -1).ToArray();
            byte[]? der = Der(s.Contents);
            var cms = Cms(s.Contents);
            var si = cms?.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
            var cert = si?.Certificate;
            o["signer"] = cert != null ? Revocation.Name(cert) : Text(Get(s.Sig, "Name") as byte[]);

            bool intact = false;
            // Example: [0 1000 33770 500] fits a file of at least 34270 bytes. Entries that are
            // not numbers became -1 and fail here.
            bool shaped = br.Length == 4 && br.All(v => v >= 0) && br[0] == 0 && br[1] <= br[2] && br[2] + br[3] <= pdf.Length;
            if (shaped && der != null)
            {
                byte[] signedBytes = new byte[br[1] + br[3]];
                Array.Copy(pdf, 0, signedBytes, 0, br[1]);
                Array.Copy(pdf, br[2], signedBytes, br[1], br[3]);
                try
                {
                    var check = new SignedCms(new ContentInfo(signedBytes), detached: true);
                    check.Decode(der);
                    check.CheckSignature(verifySignatureOnly: true);
                    intact = true;
                }
                catch (CryptographicException) { }
            }
            o["intact"] = intact;
            if (!intact) problems.Add("The signature does not match the document: it was changed after signing, or the signature is damaged.");

            // The signed part must be a whole revision of the file, with nothing left out but the
            // signature's own Contents.
            long end = shaped ? br[2] + br[3] : -1;
            int view = end > 0 ? x.ViewAt(end) : -1;
            // The excluded part must be exactly the Contents hex string, and the signed part must
            // end at an %%EOF of a revision that ViewAt finds.
            bool whole = shaped && view >= 0 && text[(int)br[1]] == '<' && text[(int)br[2] - 1] == '>'
                         && text[..(int)end].TrimEnd().EndsWith("%%EOF", StringComparison.Ordinal);
            o["wholeDocument"] = whole;
            if (!whole) problems.Add("The signature does not cover the whole document as it was signed.");

            var changed = new JsonArray();
            if (whole) foreach (string what in ChangedAfter(x, view)) changed.Add(what);
            o["changedAfter"] = changed;
            if (changed.Count > 0) problems.Add("The document was changed after it was signed: " + string.Join(", ", changed.Select(c => (string)c!)) + ".");

            DateTimeOffset? signedAt = null;
            JsonObject? stamp = null;
            if (si != null)
            {
                foreach (var a in si.SignedAttributes)
                    if (a.Values.Count > 0 && a.Values[0] is Pkcs9SigningTime t) signedAt = t.SigningTime;
                if (Token(si) is { } token)
                {
                    bool fits = token.VerifySignatureForSignerInfo(si, out var tsaCert);
                    stamp = new JsonObject
                    {
                        ["time"] = token.TokenInfo.Timestamp.ToString("o"),
                        ["authority"] = tsaCert != null ? Revocation.Name(tsaCert) : null,
                    };
                    // A time stamp that does not belong to this signature does not replace the
                    // claimed signing time.
                    if (fits) signedAt = token.TokenInfo.Timestamp;
                    else problems.Add("The time stamp does not belong to this signature.");
                }
            }
            o["signedAt"] = signedAt?.ToString("o");
            o["timestamp"] = stamp;

            var pool = (cms?.Certificates.Cast<X509Certificate2>() ?? []).Concat(extraCerts).ToList();
            bool trusted = false, selfSigned = false;
            string revocation = "unknown";
            if (cert != null)
            {
                selfSigned = Revocation.SelfSigned(cert);
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Only the embedded certificates, the DSS and the page's certificates help build
                // the chain. Nothing is fetched.
                chain.ChainPolicy.DisableCertificateDownloads = true;
                chain.ChainPolicy.ExtraStore.AddRange(pool.ToArray());
                // The chain is checked as of the signing time, preferring the time stamp, so a
                // certificate that has expired since still counts.
                if (signedAt is { } at) chain.ChainPolicy.VerificationTime = at.LocalDateTime;
                trusted = chain.Build(cert);
                // An OCSP answer counts only when it says good or revoked. After that, any CRL
                // with a status is taken.
                if (!selfSigned && Issuer(cert, pool) is { } issuer)
                    revocation = ocsps.Select(r => Revocation.CheckOcsp(r, cert, issuer, pool, out _)?.Status)
                        .FirstOrDefault(v => v is "good" or "revoked")
                        ?? crls.Select(r => Revocation.CheckCrl(r, cert, issuer, out _)?.Status).FirstOrDefault(v => v != null)
                        ?? "unknown";
            }
            o["trusted"] = trusted;
            o["selfSigned"] = selfSigned;
            o["revocation"] = revocation;
            if (revocation == "revoked") problems.Add("The signer's certificate has been revoked.");
            if (!trusted) problems.Add("The signer's certificate is not one this computer trusts.");
            // Only the first problem is shown. The order is integrity, coverage, later changes,
            // time stamp, revocation, then trust.
            o["problem"] = problems.FirstOrDefault();
            list.Add(o);
        }
        return list;
    }

    /// <summary>
    /// What later revisions changed in the objects of the signed one, beyond validation data and
    /// further signatures. New objects count only through the old ones that take them in.
    /// </summary>
    private static List<string> ChangedAfter(PdfXref x, int view)
    {
        var changed = new List<string>();
        // Chain is newest first, so the first view sections are the updates after the signed
        // revision. Only objects those updates rewrote are compared.
        foreach (int n in x.Chain.Take(view).SelectMany(s => s.Rows.Keys).Distinct().Order())
        {
            object? then = x.Get(n, view), now = x.Get(n);
            // Objects the signed revision did not have yet are skipped here. They matter only
            // through the old objects that point to them.
            if (then == null || x.Canon(then) == x.Canon(now)) continue;
            // Validation data and other signatures may change after signing.
            if (x.Dict(then) is { } d && Get(d, "Type") is Name { V: "DSS" or "Sig" }) continue;
            if (!OnlySignaturesAdded(x, now, then, view))
                changed.Add(Get(x.Dict(then), "Type") is Name type ? $"object {n} ({type.V})" : $"object {n}");
        }
        return changed;
    }

    private static bool OnlySignaturesAdded(PdfXref x, object? now, object? then, int view)
    {
        if (x.Canon(now) == x.Canon(then)) return true;
        // An array the signed revision did not have yet counts as an empty one.
        if (now is List<object> a && (then ?? new List<object>()) is List<object> b)
        {
            // Sets, so the number of repeats is not compared: each old item only has to still be
            // present, and every new one must be a signature field.
            var had = b.Select(x.Canon).ToHashSet();
            var has = a.Select(x.Canon).ToList();
            return had.All(has.Contains) &&
                   a.Where((_, i) => !had.Contains(has[i])).All(i => IsSignature(x, x.Dict(i)));
        }
        if (now is not Dictionary<string, object> d1 || then is not Dictionary<string, object> d0) return false;
        foreach (string key in d1.Keys.Union(d0.Keys))
        {
            // Adding validation data or a signature changes these two keys, so they are not
            // compared.
            if (key is "DSS" or "SigFlags") continue;
            object? v1 = Get(d1, key), v0 = Get(d0, key);
            // The new value is resolved in the newest revision, the old one as of the signed
            // revision.
            bool same = key is "Annots" or "Fields" or "AcroForm"
                ? OnlySignaturesAdded(x, x.Resolve(v1), x.Resolve(v0, view), view)
                : x.Canon(v1) == x.Canon(v0);
            if (!same) return false;
        }
        return true;
    }

    private static bool IsSignature(PdfXref x, Dictionary<string, object>? d) =>
        d != null && (Get(d, "FT") is Name { V: "Sig" } || IsSignature(x, Get(d, "Parent") is Ref p ? x.Dict(p) : null));

    // ---------------------------------------------------------------- reading

    private static PdfXref Read(byte[] pdf)
    {
        var x = new PdfXref(Encoding.Latin1.GetString(pdf), pdf);
        if (x.Chain.Count == 0 || x.Trailer("Root") is not Ref)
            throw new InvalidOperationException("This file could not be read as a PDF" + (x.Error != null ? ": " + x.Error + "." : "."));
        if (x.Trailer("Encrypt") != null)
            throw new InvalidOperationException("This PDF is encrypted, so Eldano PDF can't sign it or add to its signatures.");
        return x;
    }

    private static InvalidOperationException Unreadable() =>
        new("This PDF's pages could not be read, so Eldano PDF can't sign it.");

    private static Ref FirstPage(PdfXref x, Dictionary<string, object> catalog)
    {
        object? at = Get(catalog, "Pages");
        // At most 64 levels, so a loop of Kids ends; the first kid is taken at each level.
        for (int depth = 0; depth < 64 && at is Ref r; depth++)
        {
            var d = x.Dict(r) ?? throw Unreadable();
            if (Get(d, "Type") is Name { V: "Page" }) return r;
            at = (Get(d, "Kids") is var kids && x.Resolve(kids) is List<object> { Count: > 0 } list) ? list[0] : null;
        }
        throw Unreadable();
    }

    /// <summary>The first object number no section of the file uses.</summary>
    private static int NextNumber(PdfXref x) => Math.Max(
        x.Trailer("Size") is decimal size ? (int)size : 0,
        x.Chain.SelectMany(s => s.Rows.Keys).DefaultIfEmpty(0).Max() + 1);

    /// <summary>
    /// Adds an item to an array in a dictionary. An array that is an object of its own is written
    /// anew and true comes back; otherwise the dictionary holds it and has to be written.
    /// </summary>
    private static bool AddTo(PdfXref x, Dictionary<string, object> d, string key, Ref item,
                              List<(int N, int G, byte[] Body)> objects)
    {
        if (Get(d, key) is Ref at && x.Get(at.N) is List<object> own)
        {
            objects.Add(Obj(at, new List<object>(own) { item }));
            return true;
        }
        d[key] = new List<object>(Get(d, key) as List<object> ?? []) { item };
        return false;
    }

    private static (int N, int G, byte[] Body) Obj(Ref at, object value) => (at.N, at.G, Latin1(Write(value)));

    private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);

    /// <summary>A PDF text string: UTF-16 with its byte order mark, or the plain bytes.</summary>
    private static string Text(byte[]? b) => b == null ? ""
        : b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2)
        : Encoding.Latin1.GetString(b);

    private static byte[] PdfText(string s) => s.All(char.IsAscii) ? Encoding.ASCII.GetBytes(s)
        : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(s)];

    private static int IndexOf(byte[] data, string what, int from)
    {
        byte[] w = Encoding.ASCII.GetBytes(what);
        // A negative start counts as the start of the data.
        int i = data.AsSpan(Math.Max(0, from)).IndexOf(w);
        return i < 0 ? throw new InvalidOperationException("The signature's place could not be found.") : i + Math.Max(0, from);
    }

    /// <summary>The form's fields, with their kids, each once.</summary>
    private static List<(Ref? At, Dictionary<string, object> Dict)> Fields(PdfXref x, Dictionary<string, object> form)
    {
        var found = new List<(Ref?, Dictionary<string, object>)>();
        var seen = new HashSet<int>();
        void Walk(object? items, int depth)
        {
            if (depth > 32 || x.Resolve(items) is not List<object> list) return;
            foreach (var item in list)
            {
                // Object numbers are remembered, so a field listed twice or a Kids loop is walked
                // once.
                if (item is Ref r && !seen.Add(r.N)) continue;
                if (x.Dict(item) is not { } d) continue;
                found.Add((item as Ref, d));
                Walk(Get(d, "Kids"), depth + 1);
            }
        }
        Walk(Get(form, "Fields"), 0);
        return found;
    }

    /// <summary>Every signature field that holds a signature, with its Contents as signed.</summary>
    private static List<(string Field, Dictionary<string, object> Sig, byte[] Contents)> Signatures(PdfXref x)
    {
        var catalog = x.Dict(x.Trailer("Root"));
        var form = x.Dict(Get(catalog, "AcroForm"));
        var sigs = new List<(string, Dictionary<string, object>, byte[])>();
        if (form == null) return sigs;
        foreach (var (_, d) in Fields(x, form))
            if (Get(d, "FT") is Name { V: "Sig" } && x.Dict(Get(d, "V")) is { } sig && Get(sig, "Contents") is byte[] contents)
                sigs.Add((Text(Get(d, "T") as byte[]), sig, contents));
        return sigs;
    }

    /// <summary>The CMS signature in a Contents string, without the zeros that pad its space.</summary>
    private static byte[]? Der(byte[] contents)
    {
        try
        {
            // This reads exactly one BER element, and its length tells where the zero padding
            // begins. For example, a 5000-byte signature in a 16384-byte space leaves 11384 zero
            // bytes, which are cut off here.
            AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out int used);
            return contents[..used];
        }
        catch (AsnContentException) { return null; }
    }

    private static SignedCms? Cms(byte[] contents)
    {
        if (Der(contents) is not { } der) return null;
        try
        {
            var cms = new SignedCms();
            cms.Decode(der);
            return cms;
        }
        catch (CryptographicException) { return null; }
    }

    private static Rfc3161TimestampToken? Token(SignerInfo si)
    {
        foreach (var a in si.UnsignedAttributes)
            if (a.Oid.Value == OidTimeStampToken && a.Values.Count > 0 &&
                Rfc3161TimestampToken.TryDecode(a.Values[0].RawData, out var token, out _))
                return token;
        return null;
    }

    /// <summary>The certificate's issuer among those at hand: named as its issuer, and its signer.</summary>
    private static X509Certificate2? Issuer(X509Certificate2 c, IEnumerable<X509Certificate2> pool) =>
        pool.FirstOrDefault(i => i.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData) &&
                                 Revocation.VerifySigned(c.RawData, i));

    private static List<X509Certificate2> Chain(X509Certificate2 c, IEnumerable<X509Certificate2> pool)
    {
        var chain = new List<X509Certificate2> { c };
        // At most 10 certificates; it stops at a self-signed one or one it already has.
        while (chain.Count < 10 && !Revocation.SelfSigned(chain[^1]) && Issuer(chain[^1], pool) is { } up
               && chain.All(k => k.Thumbprint != up.Thumbprint))
            chain.Add(up);
        return chain;
    }

    private static (List<byte[]> Certs, List<byte[]> Ocsps, List<byte[]> Crls) Dss(PdfXref x)
    {
        var dss = x.Dict(Get(x.Dict(x.Trailer("Root")), "DSS"));
        return (Streams(x, Get(dss, "Certs")), Streams(x, Get(dss, "OCSPs")), Streams(x, Get(dss, "CRLs")));
    }

    /// <summary>The bytes of each stream an array (or a reference to one) lists.</summary>
    private static List<byte[]> Streams(PdfXref x, object? array) =>
        (x.Resolve(array) as List<object> ?? []).Select(r => x.Decode(x.Resolve(r) as PdfXref.Stream))
            .Where(b => b != null).Select(b => b!).ToList();

    // ---------------------------------------------------------------- writing

    /// <summary>
    /// Appends an incremental update with these objects. Its cross-reference section is of the
    /// same kind as the file's newest, a table after a table and a stream after a stream, and
    /// points back to it with Prev.
    /// </summary>
    internal static byte[] Append(byte[] pdf, PdfXref x, List<(int N, int G, byte[] Body)> objects)
    {
        var o = new MemoryStream();
        o.Write(pdf);
        // The first "obj" line of the update has to start on a line of its own.
        if (pdf.Length > 0 && pdf[^1] != '\n' && pdf[^1] != '\r') o.WriteByte((byte)'\n');
        var places = new SortedDictionary<int, (long At, int G)>();
        foreach (var (n, g, body) in objects)
        {
            places[n] = (o.Length, g);
            o.Write(Latin1($"{n} {g} obj\n"));
            o.Write(body);
            o.Write(Latin1("\nendobj\n"));
        }
        var trailer = new Dictionary<string, object>();
        // Example: NextNumber 131 and new objects up to 132 give Size 133. A stream section then
        // numbers itself 133 and grows Size to 134.
        int size = Math.Max(NextNumber(x), places.Keys.Max() + 1);
        long at = o.Length;
        var rows = new MemoryStream();
        if (x.Chain[0].IsStream)
        {
            // The cross-reference stream is an object too. It takes the next free number and lists
            // itself.
            places[size] = (at, 0);
            size++;
            var index = new List<object>();
            foreach (var (n, (place, g)) in places)
            {
                index.Add((decimal)n);
                index.Add(1m);
                // Each row is type 1 (in use), a 4-byte big-endian offset and a 2-byte generation,
                // matching W [1 4 2]. Offsets must fit in 4 bytes.
                rows.Write([1, (byte)(place >> 24), (byte)(place >> 16), (byte)(place >> 8), (byte)place, (byte)(g >> 8), (byte)g]);
            }
            trailer["Type"] = new Name("XRef");
            trailer["Size"] = (decimal)size;
            trailer["W"] = new List<object> { 1m, 4m, 2m };
            trailer["Index"] = index;
            trailer["Length"] = (decimal)rows.Length;
        }
        else trailer["Size"] = (decimal)size;
        foreach (string key in new[] { "Root", "Info", "ID" })
            if (x.Trailer(key) is { } v) trailer[key] = v;
        // Chain[0] is the newest section, so the new one points back to it.
        trailer["Prev"] = (decimal)x.Chain[0].At;
        if (x.Chain[0].IsStream)
        {
            o.Write(Latin1($"{size - 1} 0 obj\n{Write(trailer)}\nstream\n"));
            o.Write(rows.ToArray());
            o.Write(Latin1("\nendstream\nendobj\n"));
        }
        else
        {
            var table = new StringBuilder("xref\n");
            // Each object is its own one-entry subsection. Every entry is 20 bytes: 10 + 1 + 5 + 1
            // + 1 and CR LF.
            foreach (var (n, (place, g)) in places) table.Append($"{n} 1\n{place:D10} {g:D5} n\r\n");
            o.Write(Latin1(table + $"trailer\n{Write(trailer)}\n"));
        }
        // at is the offset of the new table, or of the xref stream object.
        o.Write(Latin1($"startxref\n{at}\n%%EOF\n"));
        return o.ToArray();
    }
}
