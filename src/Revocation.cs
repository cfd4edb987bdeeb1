/*
 * Works out revocation evidence for a certificate from its own extensions and from raw OCSP and
 * CRL bytes. OcspUrls and CrlUrls read responder and distribution-point addresses and keep only
 * http(s) ones, and OcspRequest builds a DER request whose CertID hashes the issuer's name and key
 * with SHA-1. CheckOcsp and CheckCrl parse a fetched answer with AsnReader and find the entry for
 * the certificate by issuer hashes or name and by serials with leading zeros stripped. They accept
 * it only after VerifySigned checks it against the issuer or a delegated responder, and return an
 * Answer, or null with a reason. Parse faults become empty lists, false or null rather than
 * exceptions.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelocityPDF;

/// <summary>
/// Revocation status for a signer's certificate: where to ask (OCSP responders
/// and CRL distribution points named in the certificate), how to ask (an OCSP
/// request), and whether an answer that came back can be trusted (it must be
/// about this certificate and be signed by its issuer or a delegated responder).
/// </summary>
internal static class Revocation
{
    /// <summary>
    /// id-kp-OCSPSigning. A delegated responder has to carry it.
    /// </summary>
    private const string OidOcspSigning = "1.3.6.1.5.5.7.3.9";
    /// <summary>
    /// Response type of a basic OCSP response; CheckOcsp gives up on any other type.
    /// </summary>
    private const string OidBasicOcsp = "1.3.6.1.5.5.7.48.1.1";

    /// <summary>
    /// Compares only the DER bytes of subject and issuer names; no signature is checked, and names
    /// that differ only in encoding count as different.
    /// </summary>
    public static bool SelfSigned(X509Certificate2 c)
    {
        return c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData);
    }

    /// <summary>Who this is, for the verifier's line or the panel; names, not DN syntax.</summary>
    public static string Name(X509Certificate2 c)
    {
        // When the simple name comes back null or empty, the whole subject string is shown
        // instead.
        var n = c.GetNameInfo(X509NameType.SimpleName, false);
        return !string.IsNullOrEmpty(n) ? n : c.Subject;
    }

    /// <summary>The responders an OCSP request can go to.</summary>
    public static List<string> OcspUrls(X509Certificate2 c)
    {
        // Reads the OCSP entries of the authority information access extension; Aia does the
        // filtering.
        return Aia(c, true);
    }

    /// <summary>
    /// Returns the http(s) addresses from the authority information access extension: OCSP entries
    /// when ocsp is true, CA issuer entries otherwise. Duplicates are dropped with an exact,
    /// case-sensitive comparison, and first-seen order is kept. A missing or undecodable extension
    /// gives an empty list, so callers only need to check the count.
    /// </summary>
    private static List<string> Aia(X509Certificate2 c, bool ocsp)
    {
        // The indexer yields null when the certificate has no extension with this OID.
        X509Extension? ext = c.Extensions["1.3.6.1.5.5.7.1.1"];
        if (ext is null)
        {
            return new List<string>();
        }
        try
        {
            // Rebuilt from the raw bytes so the typed OCSP and CA issuer URI accessors can be
            // used.
            var aia = new X509AuthorityInformationAccessExtension(
                ext.RawData, ext.Critical);
            return (ocsp ? aia.EnumerateOcspUris() : aia.EnumerateCAIssuersUris())
                .Where(IsHttp).Distinct().ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static bool IsHttp(string u)
    {
        return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The points a certificate says to ask for its revocation, grouped: each
    /// group is one distribution point with its alternative addresses.
    /// <paramref name="skipped"/> counts addresses that are there but are not
    /// http(s), so they cannot be asked.
    /// </summary>
    public static List<List<string>> CrlUrls(X509Certificate2 c,
    out int skipped)
    {
        // Assigned first so the out parameter is set on every path, including the no-extension
        // return.
        skipped = 0;
        var groups = new List<List<string>>();
        X509Extension? ext = c.Extensions["2.5.29.31"];
        if (ext is null)
        {
            return groups;
        }
        try
        {
            // The extension value is a SEQUENCE of DistributionPoint, each read with its own
            // sub-reader, so fields the loop ignores (reasons, CRL issuer) never have to be
            // stepped over.
            AsnReader points = new AsnReader(ext.RawData, AsnEncodingRules.BER).ReadSequence();
            while (points.HasData)
            {
                AsnReader dp = points.ReadSequence();
                var group = new List<string>();
                // Only a distributionPoint [0] whose name is a fullName [0] yields addresses; a
                // name relative to the CRL issuer, or a point naming only a CRL issuer, leaves the
                // group empty.
                if (dp.HasData && dp.PeekTag().HasSameClassAndValue(Ctx0))
                {
                    AsnReader name = dp.ReadSequence(Ctx0);
                    if (name.HasData && name.PeekTag().HasSameClassAndValue(Ctx0))
                    {
                        AsnReader general = name.ReadSequence(Ctx0);
                        while (general.HasData)
                        {
                            Asn1Tag t = general.PeekTag();
                            // GeneralName [6] is a uniformResourceIdentifier held as an implicitly
                            // tagged IA5String; every other kind of name is skipped whole.
                            if (t.TagClass == TagClass.ContextSpecific && t.TagValue == 6)
                            {
                                string u = general.ReadCharacterString(
                                    UniversalTagNumber.IA5String,
                                    new Asn1Tag(TagClass.ContextSpecific, 6, false));
                                if (IsHttp(u))
                                {
                                    group.Add(u);
                                }
                                else
                                {
                                    skipped++;
                                }
                            }
                            else
                            {
                                general.ReadEncodedValue();
                            }
                        }
                    }
                }
                // Empty groups are dropped, so every returned group has at least one http(s)
                // address.
                if (group.Count > 0)
                {
                    groups.Add(group);
                }
            }
        }
        catch
        {
        }
        // Malformed DER ends the walk silently; groups and the skipped count gathered before the
        // fault are still returned.
        return groups;
    }

    /// <summary>
    /// An OCSP request for one certificate, with the CertID hashed with SHA-1.
    /// </summary>
    public static byte[] OcspRequest(X509Certificate2 cert,
    X509Certificate2 issuer)
    {
        // Nests OCSPRequest, TBSRequest, the request list and one Request, with the CertID inside
        // the last. The optional version, requestor name and extensions are left out, giving a
        // request for a single certificate.
        AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            using (w.PushSequence())
            {
                using (w.PushSequence())
                {
                    using (w.PushSequence())
                    {
                        WriteCertId(w, cert, issuer, HashAlgorithmName.SHA1);
                    }
                }
            }
        }
        // DER bytes ready to send to an address from OcspUrls.
        return w.Encode();
    }

    /// <summary>
    /// Writes a CertID: the hash algorithm identifier with NULL parameters, the hash of the
    /// issuer's DER subject, the hash of the issuer's public key bits, and the certificate's
    /// serial. CheckOcsp recomputes the same two hashes to match response entries against a
    /// certificate.
    /// </summary>
    private static void WriteCertId(AsnWriter w, X509Certificate2 cert,
    X509Certificate2 issuer, HashAlgorithmName h)
    {
        using (w.PushSequence())
        {
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(HashOid(h));
                w.WriteNull();
            }
            w.WriteOctetString(Hash(h, issuer.SubjectName.RawData));
            // EncodedKeyValue holds the subjectPublicKey bits only, so the hash leaves out the
            // algorithm identifier.
            w.WriteOctetString(Hash(h, issuer.PublicKey.EncodedKeyValue.RawData));
            WriteSerial(w, cert.SerialNumberBytes.Span);
        }
    }

    /// <summary>
    /// Writes a serial as an INTEGER. A certificate can carry a serial that is
    /// not minimally encoded, which AsnWriter refuses; such a serial is then
    /// written by hand, byte for byte as the certificate has it.
    /// </summary>
    internal static void WriteSerial(AsnWriter w, ReadOnlySpan<byte> serial)
    {
        try
        {
            w.WriteInteger(serial);
        }
        catch (ArgumentException)
        {
            // Builds the TLV by hand: tag 0x02, a single length byte, then the serial unchanged.
            // Example: serial 00 00 7F gives 02 03 00 00 7F. That one length byte is the short
            // form, which encodes lengths up to 127.
            byte[] padded = new byte[serial.Length + 2];
            padded[0] = 0x02;
            padded[1] = (byte)serial.Length;
            serial.CopyTo(padded.AsSpan(2));
            w.WriteEncodedValue(padded);
        }
    }

    /// <summary>
    /// Any name other than SHA-1, SHA-256 or SHA-384 maps to the SHA-512 OID, the same fallback
    /// Hash uses, so identifier and digest agree.
    /// </summary>
    private static string HashOid(HashAlgorithmName h)
    {
        return h == HashAlgorithmName.SHA1 ? "1.3.14.3.2.26"
        : h == HashAlgorithmName.SHA256 ? "2.16.840.1.101.3.4.2.1"
        : h == HashAlgorithmName.SHA384 ? "2.16.840.1.101.3.4.2.2" : "2.16.840.1.101.3.4.2.3";
    }

    /// <summary>
    /// Reverse of HashOid for the four hashes it knows; null for anything else. CheckOcsp then
    /// skips the entry, and VerifyData keeps SHA-1.
    /// </summary>
    private static HashAlgorithmName? HashByOid(string oid)
    {
        return oid == "1.3.14.3.2.26" ? HashAlgorithmName.SHA1
        : oid == "2.16.840.1.101.3.4.2.1" ? HashAlgorithmName.SHA256
        : oid == "2.16.840.1.101.3.4.2.2" ? HashAlgorithmName.SHA384
        : oid == "2.16.840.1.101.3.4.2.3" ? HashAlgorithmName.SHA512 : null;
    }

    /// <summary>
    /// Falls back to SHA-512 like HashOid, so HashOid(h) always names the algorithm Hash(h, ...)
    /// applied.
    /// </summary>
    private static byte[] Hash(HashAlgorithmName h, ReadOnlySpan<byte> d)
    {
        return h == HashAlgorithmName.SHA1 ? SHA1.HashData(d)
        : h == HashAlgorithmName.SHA256 ? SHA256.HashData(d)
        : h == HashAlgorithmName.SHA384 ? SHA384.HashData(d)
        : SHA512.HashData(d);
    }

    /// <summary>
    /// Drops the leading zero octets of a serial, so a padded and an unpadded
    /// encoding of the same serial compare equal. The loop stops short of the
    /// last byte, so a serial is never stripped down to nothing.
    /// </summary>
    private static ReadOnlySpan<byte> Strip(ReadOnlySpan<byte> s)
    {
        // Example: 00 00 8A 01 becomes 8A 01, a lone 00 stays 00, and an empty span stays empty
        // because the loop bound is then -1.
        int i = 0;
        while (i < s.Length - 1 && s[i] == 0)
        {
            i++;
        }
        return s.Slice(i, s.Length - i);
    }

    /// <summary>
    /// Reads an OCSP response about <paramref name="cert"/>. It is accepted only
    /// if it is signed by the issuer itself, or by a responder certificate the
    /// issuer signed that carries id-kp-OCSPSigning.
    /// </summary>
    /// <returns>null when the response cannot decide; <paramref name="why"/> says why.</returns>
    public static Answer? CheckOcsp(byte[] raw, X509Certificate2 cert,
    X509Certificate2 issuer, IEnumerable<X509Certificate2>? pool, out string why)
    {
        why = "unreadable";
        try
        {
            AsnReader resp = new AsnReader(raw, AsnEncodingRules.BER).ReadSequence();
            // Only a single byte 0 (successful) passes; any other status, or a longer encoding,
            // counts as a refusal.
            ReadOnlySpan<byte> status = resp.ReadEnumeratedBytes().Span;
            if (status.Length != 1 || status[0] != 0)
            {
                why = "the responder refused the request";
                return null;
            }
            // The [0] wrapper around responseBytes is explicit, hence two reads to reach the type
            // OID and the OCTET STRING.
            AsnReader res = resp.ReadSequence(Ctx0).ReadSequence();
            if (res.ReadObjectIdentifier() != OidBasicOcsp)
            {
                why = "unknown answer type";
                return null;
            }
            // The BasicOCSPResponse DER is kept whole: its entries are read from it, and
            // VerifySigned later checks its signature.
            byte[] basic = res.ReadOctetString();
            AsnReader b = new AsnReader(basic, AsnEncodingRules.BER).ReadSequence();
            // tbsResponseData is kept for later; the algorithm and signature are read past only to
            // reach the optional certs, since VerifySigned reads them again.
            AsnReader tbs = b.ReadSequence();
            b.ReadSequence();
            b.ReadBitString(out int _);
            List<X509Certificate2> certs = new List<X509Certificate2>();
            // Certificates attached under [0]; any that fail to load are ignored, and the rest
            // remain delegated-responder candidates.
            if (b.HasData && b.PeekTag().HasSameClassAndValue(Ctx0))
            {
                AsnReader a = b.ReadSequence(Ctx0).ReadSequence();
                while (a.HasData)
                {
                    try
                    {
                        certs.Add(new X509Certificate2(a.ReadEncodedValue().ToArray()));
                    }
                    catch
                    {
                    }
                }
            }
            // Skips an explicit [0] version, so the next tag is the responder ID.
            if (tbs.PeekTag().HasSameClassAndValue(Ctx0))
            {
                tbs.ReadEncodedValue();
            }
            byte[]? byName = null;
            byte[]? byKey = null;
            // Tells whether a certificate is the one the responder ID names: by name, the exact
            // DER of its subject; by key, the SHA-1 of its public key bits. It reads byName and
            // byKey, so it only means something once the responder ID below is parsed.
            bool Named(X509Certificate2 n)
            {
                return byName is null
                    ? SHA1.HashData(n.PublicKey.EncodedKeyValue.RawData).AsSpan()
                        .SequenceEqual(byKey)
                    : n.SubjectName.RawData.AsSpan().SequenceEqual(byName);
            }
            // ResponderID is [1] byName holding a Name or [2] byKey holding a hash OCTET STRING;
            // both wrappers are explicit.
            Asn1Tag rid = tbs.PeekTag();
            if (rid.HasSameClassAndValue(Ctx1))
            {
                byName = tbs.ReadSequence(Ctx1).ReadEncodedValue().ToArray();
            }
            else if (rid.HasSameClassAndValue(Ctx2))
            {
                byKey = tbs.ReadSequence(Ctx2).ReadOctetString();
            }
            else
            {
                why = "no responder named";
                return null;
            }
            // producedAt is read past and not kept.
            tbs.ReadGeneralizedTime();
            AsnReader list = tbs.ReadSequence();
            Answer? found = null;
            // Stops at the first SingleResponse that matches; later entries are not read.
            while (list.HasData && found is null)
            {
                AsnReader one = list.ReadSequence();
                AsnReader id = one.ReadSequence();
                HashAlgorithmName? h =
                    HashByOid(id.ReadSequence().ReadObjectIdentifier());
                byte[] nameHash = id.ReadOctetString();
                byte[] keyHash = id.ReadOctetString();
                // Kept as raw INTEGER bytes so it can be compared after Strip.
                ReadOnlyMemory<byte> serial = id.ReadIntegerBytes();
                // certStatus: [0] good (an implicit NULL), [1] revoked, whose revocation time
                // comes first; any other tag is reported as unknown.
                Asn1Tag how = one.PeekTag();
                string s;
                DateTime? when = null;
                if (how.HasSameClassAndValue(Ctx0))
                {
                    one.ReadEncodedValue();
                    s = "good";
                }
                else if (how.HasSameClassAndValue(Ctx1))
                {
                    // Any revocation reason after the time is left unread in this sub-reader.
                    AsnReader r = one.ReadSequence(Ctx1);
                    when = r.ReadGeneralizedTime().UtcDateTime;
                    s = "revoked";
                }
                else
                {
                    one.ReadEncodedValue();
                    s = "unknown";
                }
                // thisUpdate always follows the status; nextUpdate is optional under an explicit
                // [0].
                DateTime thisUpdate = one.ReadGeneralizedTime().UtcDateTime;
                DateTime? next = null;
                if (one.HasData && one.PeekTag().HasSameClassAndValue(Ctx0))
                {
                    next = one.ReadSequence(Ctx0).ReadGeneralizedTime().UtcDateTime;
                }
                // An entry counts only if its hash is known, its serial equals the certificate's
                // after Strip, and both issuer hashes match when recomputed with that same hash.
                // So an entry with SHA-256 hashes still matches a request sent with SHA-1.
                if (h is null
                    || !Strip(serial.Span).SequenceEqual(Strip(cert.SerialNumberBytes.Span))
                    || !nameHash.AsSpan().SequenceEqual(Hash(h.Value,
                        issuer.SubjectName.RawData))
                    || !keyHash.AsSpan().SequenceEqual(Hash(h.Value,
                        issuer.PublicKey.EncodedKeyValue.RawData)))
                {
                    continue;
                }
                found = new Answer {Kind = "OCSP", Status = s,
                    RevokedAt = when, ThisUpdate = thisUpdate, NextUpdate = next};
            }
            // No entry matched, so a status about some other certificate is never returned.
            if (found is null)
            {
                why = "it is about another certificate";
                return null;
            }
            // The responder ID names the issuer and the issuer's key verifies the response: By is
            // filled and Responder stays null.
            if (Named(issuer) && VerifySigned(basic, issuer))
            {
                found.By = Name(issuer);
                return found;
            }
            // Candidates come first from the response's own certificates, then from the pool; the
            // first that passes every check below signs the answer and is kept as Responder.
            foreach (X509Certificate2 c in certs.Concat(pool ?? Enumerable.Empty<X509Certificate2>()))
            {
                if (!Named(c)
                    || !c.IssuerName.RawData.AsSpan().SequenceEqual(issuer.SubjectName.RawData)
                    || !VerifySigned(c.RawData, issuer))
                {
                    continue;
                }
                // Only the first enhanced key usage extension is consulted; a certificate with
                // none is passed over.
                var eku = c.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
                if (eku is null || !eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == OidOcspSigning))
                {
                    continue;
                }
                if (!VerifySigned(basic, c))
                {
                    continue;
                }
                found.By = Name(c);
                found.Responder = c;
                return found;
            }
            why = "its signature does not check out";
            return null;
        }
        catch (Exception ex)
        {
            // Any parse or crypto fault ends here; its message becomes why, and null is returned
            // instead of an exception.
            why = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads a CRL about <paramref name="cert"/>. It must come from the issuer,
    /// be signed by it, and be a full CRL that covers this certificate.
    /// </summary>
    /// <returns>null when the CRL cannot decide; <paramref name="why"/> says why.</returns>
    public static Answer? CheckCrl(byte[] raw, X509Certificate2 cert,
    X509Certificate2 issuer, out string why)
    {
        why = "unreadable";
        try
        {
            // The CertificateList, then the TBSCertList inside it.
            AsnReader crl = new AsnReader(raw, AsnEncodingRules.BER).ReadSequence().ReadSequence();
            // version is optional, so it is read only when an INTEGER comes first.
            if (crl.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
            {
                crl.ReadInteger();
            }
            // The inner signature algorithm is skipped; VerifySigned reads the outer one.
            crl.ReadSequence();
            ReadOnlyMemory<byte> by = crl.ReadEncodedValue();
            // Exact DER equality first; failing that, decoded string forms are compared, so names
            // whose bytes differ but decode to the same text still pass.
            if (!by.Span.SequenceEqual(issuer.SubjectName.RawData)
                && new X500DistinguishedName(by.ToArray()).Name != issuer.SubjectName.Name)
            {
                why = "it comes from another authority";
                return null;
            }
            DateTime thisUpdate = ReadTime(crl);
            // nextUpdate is optional, so it is read only when the next tag is a time.
            DateTime? nextUpdate = crl.HasData && IsTime(crl.PeekTag()) ? ReadTime(crl) : null;
            string status = "good";
            DateTime? revokedAt = null;
            // revokedCertificates may be absent; then the status stays good.
            if (crl.HasData && crl.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            {
                AsnReader list = crl.ReadSequence();
                byte[] want = Strip(cert.SerialNumberBytes.Span).ToArray();
                while (list.HasData)
                {
                    AsnReader one = list.ReadSequence();
                    ReadOnlyMemory<byte> s = one.ReadIntegerBytes();
                    // revocationDate; entry extensions after it are not read.
                    DateTime when = ReadTime(one);
                    // Both sides are stripped, so serials 00 8A and 8A are equal.
                    if (Strip(s.Span).SequenceEqual(want))
                    {
                        status = "revoked";
                        revokedAt = when;
                        break;
                    }
                }
            }
            // Extensions are examined only when no revocation entry matched, so a revoked result
            // skips the delta and partial checks but still waits for the signature check.
            if (status == "good" && crl.HasData
                && crl.PeekTag().HasSameClassAndValue(Ctx0))
            {
                AsnReader exts = crl.ReadSequence(Ctx0).ReadSequence();
                while (exts.HasData)
                {
                    AsnReader ext = exts.ReadSequence();
                    string oid = ext.ReadObjectIdentifier();
                    // critical is optional, so a BOOLEAN is read only when present.
                    if (ext.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean))
                    {
                        ext.ReadBoolean();
                    }
                    byte[] val = ext.ReadOctetString();
                    // A delta CRL gives no answer unless it listed the certificate above.
                    if (oid == "2.5.29.27")
                    {
                        why = "it is a delta CRL, which lists only the latest changes";
                        return null;
                    }
                    // Issuing distribution point: Covers must find that this CRL's scope includes
                    // the certificate.
                    if (oid == "2.5.29.28" && !Covers(val, cert))
                    {
                        why = "it is a partial CRL that does not cover this certificate";
                        return null;
                    }
                }
            }
            // The signature over the whole CRL is checked after the structural checks; a failure
            // here overrides the status found above.
            if (!VerifySigned(raw, issuer))
            {
                why = "its signature does not check out";
                return null;
            }
            // ThisUpdate and NextUpdate are passed through without being compared with the current
            // time.
            return new Answer {Kind = "CRL", Status = status, RevokedAt = revokedAt,
                ThisUpdate = thisUpdate, NextUpdate = nextUpdate, By = Name(issuer)};
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Whether a CRL's issuing distribution point covers the certificate: its
    /// name must be one the certificate lists, and its restrictions (user or CA
    /// certificates only, some reasons only, indirect, attribute certificates)
    /// must not exclude it.
    /// </summary>
    private static bool Covers(byte[] idp, X509Certificate2 cert)
    {
        try
        {
            // IssuingDistributionPoint fields are all optional and context-tagged, handled one by
            // one in the switch.
            AsnReader r = new AsnReader(idp, AsnEncodingRules.BER).ReadSequence();
            // No basic constraints extension means the certificate is treated as not a CA.
            bool ca = cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault()
                ?.CertificateAuthority ?? false;
            while (r.HasData)
            {
                Asn1Tag tag = r.PeekTag();
                // Reads the current field's BOOLEAN, implicitly tagged with that field's own
                // number.
                bool Flag()
                {
                    return r.ReadBoolean(new Asn1Tag(TagClass.ContextSpecific, tag.TagValue, false));
                }
                if (tag.TagClass != TagClass.ContextSpecific)
                {
                    r.ReadEncodedValue();
                    continue;
                }
                switch (tag.TagValue)
                {
                    case 0:
                        // Only a fullName can be matched; a name relative to the CRL issuer means
                        // no cover.
                        AsnReader name = r.ReadSequence(Ctx0);
                        if (!name.HasData || !name.PeekTag().HasSameClassAndValue(Ctx0))
                        {
                            return false;
                        }
                        AsnReader general = name.ReadSequence(Ctx0);
                        var urls = new List<string>();
                        while (general.HasData)
                        {
                            Asn1Tag t = general.PeekTag();
                            if (t.TagClass == TagClass.ContextSpecific && t.TagValue == 6)
                            {
                                urls.Add(general.ReadCharacterString(UniversalTagNumber.IA5String,
                                    new Asn1Tag(TagClass.ContextSpecific, 6, false)));
                            }
                            else
                            {
                                general.ReadEncodedValue();
                            }
                        }
                        HashSet<string> known = CrlUrls(cert, out _)
                            .SelectMany(u => u)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        if (urls.Count > 0 && !urls.Any(known.Contains))
                        {
                            return false;
                        }
                        break;
                    case 1:
                        // onlyContainsUserCerts excludes CA certificates; the non-short-circuit &
                        // still calls Flag, so the field is consumed either way.
                        if (Flag() & ca)
                        {
                            return false;
                        }
                        break;
                    case 2:
                        // onlyContainsCACerts excludes certificates that are not CAs.
                        if (Flag() && !ca)
                        {
                            return false;
                        }
                        break;
                    case 3:
                        // onlySomeReasons: a reason-limited CRL is never taken as covering the
                        // certificate.
                        return false;
                    // indirectCRL or onlyContainsAttributeCerts set true means no cover; false
                    // lets the walk go on.
                    case 4:
                    case 5:
                        if (Flag())
                        {
                            return false;
                        }
                        break;
                    default:
                        // Unknown context-specific fields are skipped.
                        r.ReadEncodedValue();
                        break;
                }
            }
            // Nothing excluded the certificate; an empty sequence also yields true.
            return true;
        }
        catch (Exception ex) when (ex is AsnContentException
            or CryptographicException
            or ArgumentException)
        {
            // Malformed data of these kinds counts as not covered.
            return false;
        }
    }

    /// <summary>
    /// A CRL Time is either UTCTime or GeneralizedTime.
    /// </summary>
    private static bool IsTime(Asn1Tag t)
    {
        return t.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UtcTime))
            || t.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.GeneralizedTime));
    }

    /// <summary>
    /// Reads whichever time form comes next, as UTC.
    /// </summary>
    private static DateTime ReadTime(AsnReader r)
    {
        return r.PeekTag().HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UtcTime))
            ? r.ReadUtcTime().UtcDateTime
            : r.ReadGeneralizedTime().UtcDateTime;
    }

    /// <summary>
    /// Checks a signed structure (to-be-signed part, algorithm, signature bits)
    /// against the key of <paramref name="by"/>.
    /// </summary>
    public static bool VerifySigned(ReadOnlyMemory<byte> der, X509Certificate2 by)
    {
        try
        {
            // Fits any SEQUENCE of to-be-signed part, AlgorithmIdentifier and BIT STRING:
            // certificates, CRLs and basic OCSP responses alike.
            AsnReader outer = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
            // The to-be-signed part is taken with its tag and length, since those bytes are what
            // was signed.
            ReadOnlyMemory<byte> tbs = outer.ReadEncodedValue();
            AsnReader alg = outer.ReadSequence();
            string oid = alg.ReadObjectIdentifier();
            // Parameters are optional; only RSASSA-PSS reads them.
            ReadOnlyMemory<byte>? prm = alg.HasData ? alg.ReadEncodedValue() : null;
            byte[] sig = outer.ReadBitString(out int _);
            return VerifyData(tbs.Span, sig, oid, prm, by);
        }
        catch
        {
            // A parse fault or crypto exception means not verified.
            return false;
        }
    }

    private static bool VerifyData(ReadOnlySpan<byte> data, byte[] sig, string oid,
    ReadOnlyMemory<byte>? prm, X509Certificate2 by)
    {
        // RSA PKCS#1 v1.5 signature OIDs mapped to their hash.
        HashAlgorithmName? rsa = oid switch
        {
            "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
            "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
            "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
            _ => null
        };
        if (rsa.HasValue)
        {
            using RSA? key = by.GetRSAPublicKey();
            return key is not null && key.VerifyData(data, sig, rsa.Value, RSASignaturePadding.Pkcs1);
        }
        if (oid == "1.2.840.113549.1.1.10")
        {
            // The hash defaults to SHA-1 when parameters or their [0] hashAlgorithm are absent or
            // name a hash HashByOid does not know; salt length and mask function are not read.
            HashAlgorithmName pss = HashAlgorithmName.SHA1;
            if (prm.HasValue)
            {
                AsnReader p = new AsnReader(prm.Value, AsnEncodingRules.BER).ReadSequence();
                if (p.HasData && p.PeekTag().HasSameClassAndValue(Ctx0))
                {
                    pss = HashByOid(p.ReadSequence(Ctx0).ReadSequence().ReadObjectIdentifier())
                        .GetValueOrDefault(pss);
                }
            }
            using RSA? key = by.GetRSAPublicKey();
            return key is not null && key.VerifyData(data, sig, pss, RSASignaturePadding.Pss);
        }
        HashAlgorithmName? ec = oid switch
        {
            "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
            "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
            "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
            "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
            _ => null
        };
        // Any signature algorithm outside the RSA and ECDSA lists gives false.
        if (!ec.HasValue)
        {
            return false;
        }
        using ECDsa? ecKey = by.GetECDsaPublicKey();
        // ECDSA signatures in X.509 are a DER SEQUENCE of r and s, hence this format rather than
        // the fixed-width one.
        return ecKey is not null
            && ecKey.VerifyData(data, sig, ec.Value, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>
    /// Matched with HasSameClassAndValue, which compares class and number only.
    /// </summary>
    private static readonly Asn1Tag Ctx0 = new Asn1Tag(TagClass.ContextSpecific, 0, false);
    private static readonly Asn1Tag Ctx1 = new Asn1Tag(TagClass.ContextSpecific, 1, false);
    private static readonly Asn1Tag Ctx2 = new Asn1Tag(TagClass.ContextSpecific, 2, false);

    /// <summary>What an OCSP responder or a CRL said about a certificate.</summary>
    public sealed class Answer
    {
        /// <summary>
        /// "OCSP" or "CRL".
        /// </summary>
        public string? Kind;
        /// <summary>
        /// "good" or "revoked", or "unknown" from OCSP only.
        /// </summary>
        public string? Status;
        /// <summary>
        /// Set only when Status is revoked.
        /// </summary>
        public DateTime? RevokedAt;
        public DateTime ThisUpdate;
        public DateTime? NextUpdate;
        /// <summary>
        /// Display name of whoever signed the answer: the issuer or the delegated responder.
        /// </summary>
        public string? By;
        /// <summary>
        /// Set only for a delegated OCSP responder; null for issuer-signed OCSP answers and for
        /// CRLs.
        /// </summary>
        public X509Certificate2? Responder;
    }
}
