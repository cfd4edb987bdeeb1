using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelocityPDF;

/// <summary>
/// A newer version being offered, exactly as the signed update information said.
/// </summary>
public sealed record UpdateOffer(string Version, string Url, string Sha256,
                                 long Size, string Notes);

/// <summary>Something went wrong while looking for or making the update.</summary>
public sealed class UpdateError(string m) : Exception(m);

/// <summary>Look for, download, and install an update for Eldano PDF.</summary>
public sealed class Updater
{
    public const string ManifestUrl = "https://eldano.com/velocity-pdf/update.json";
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxInstallerBytes = 512 * 1024 * 1024;
    public const string TempPrefix = "velocity-pdf-update-";

    /// <summary>
    /// Prepended to the canonical bytes before verifying, so a signature made over the same JSON
    /// for another purpose never verifies here. The signer must prepend the same bytes, including
    /// the trailing NUL.
    /// </summary>
    private static readonly byte[] Domain =
        "VELOCITY-PDF-UPDATE-JSON\0"u8.ToArray();

    public static readonly (string X, string Y)[] UpdateKeys =
    [
        ("453f8226df26aacd21b5fef8147711f1ee96869c04361bc1bd53a95bdd1fd4ea",
         "c916039e8ffe51bfd24c2bf9e1962e7d71b189f3d963a6a3751d51e39844090e"),
    ];

    // Trusted https origins for the installer this manifest points to. GitHub
    // downloads are only those under Eldano's own account.
    private static readonly (string Host, string Path)[] InstallerHosts =
    [
        ("eldano.com", "/"),
        (".eldano.com", "/"),
        ("github.com", "/eldano/"),
    ];

    /// <summary>
    /// One to four parts of up to five digits each. This guarantees VersionKey succeeds and keeps
    /// the version safe to use in a file name.
    /// </summary>
    private static readonly Regex VersionRe = new(@"^\d{1,5}(\.\d{1,5}){0,3}$");
    private static readonly Regex ShaRe = new(@"^[0-9a-fA-F]{64}$");

    /// <summary>
    /// While empty, unsigned installers rely only on the manifest checksum, and signed ones need
    /// only Windows trust.
    /// </summary>
    public static readonly string[] ExpectedSignerKeys = [];

    public const string NotSigned =
        "The update information on eldano.com isn't signed by Eldano, so Eldano PDF ignored it.";
    public const string BadInfo =
        "The update information on eldano.com doesn't look right, so Eldano PDF ignored it.";
    public const string NotOurHost =
        "The update would come from a website that isn't Eldano's, so Eldano PDF ignored it.";
    public const string NotSecure =
        "Eldano PDF only downloads updates from secure (https) addresses. This one isn't, so it was not used.";
    public const string NoReach =
        "Eldano PDF couldn't reach eldano.com to look for updates. Check the internet connection and try again.";
    public const string NotPdf =
        "The update information on eldano.com is not for Eldano PDF, so Eldano PDF ignored it.";

    public string CurrentVersion { get; init; } = CurrentAppVersion();

    public UpdateOffer? Offer { get; private set; }

    /// <summary>
    /// The path of the downloaded installer once every check has passed and it
    /// is ready to run.
    /// </summary>
    public string? Ready { get; private set; }

    /// <summary>The trusted keychain; tests inject their own.</summary>
    public ECDsa[] Keys { get; init; } = UpdateKeys.Select(ShopLicence.PublicKey).ToArray();

    public static string CurrentAppVersion()
    {
        Version? v = typeof(Updater).Assembly.GetName().Version;
        return v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Fetch over https with our own redirect walk, so the trust checks apply to
    /// every address we touch — never inherited from the HTTP client's defaults.
    /// </summary>
    public Func<string, long, Task<byte[]?>> Fetch { get; init; } = (u, lim) => HttpsGet(u, lim);

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,   // every hop is walked by hand below
    })
    {
                Timeout = TimeSpan.FromMinutes(10)
    };

    private static async Task<byte[]?> HttpsGet(string url, long limit)
    {
        // Six requests means at most five redirects are followed. A sixth redirect falls out of
        // the loop as "too many".
        const int Hops = 6;
        for (int hop = 0; hop < Hops; hop++)
        {
            if (!IsHttps(url))
            {
                throw new UpdateError(hop == 0 ? NotSecure
                    : "The download was sent on to an address that isn't secure (not https), so Eldano PDF stopped.");
            }

            using HttpRequestMessage req = new(HttpMethod.Get, url);
            req.Headers.UserAgent.ParseAdd("VelocityPDF");
            using HttpResponseMessage r = await Http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead);

            // A 3xx without Location reaches EnsureSuccessStatusCode and throws, which Check
            // reports as NoReach.
            if ((int)r.StatusCode is >= 300 and < 400 && r.Headers.Location is not null)
            {
                // Resolved against the address just asked; the https check runs again on the next hop.
                url = new Uri(new Uri(url), r.Headers.Location).AbsoluteUri;
                continue;
            }
            // Check treats a missing manifest as "no offer". Download treats a missing installer
            // as incomplete.
            if (r.StatusCode == HttpStatusCode.NotFound) return null;
            r.EnsureSuccessStatusCode();

            // Never read more than we were willing to accept.
            await using Stream s = await r.Content.ReadAsStreamAsync();
            using MemoryStream ms = new();
            byte[] buf = new byte[64 * 1024];
            int n;
            while ((n = await s.ReadAsync(buf)) > 0)
            {
                ms.Write(buf, 0, n);
                // Checked after every chunk, so at most limit bytes are ever kept. Download passes
                // the advertised size as the limit, so a single extra byte aborts.
                if (ms.Length > limit)
                {
                    throw new UpdateError(
                        "The download was much bigger than expected, so Eldano PDF stopped.");
                }
            }
            return ms.ToArray();
        }
        throw new UpdateError(
            "The download was sent on too many times, so Eldano PDF stopped.");
    }

    private static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u)
        && u.Scheme == "https" && u.Host.Length > 0;

    /// <summary>Whether the address is on one of the trusted installer hosts
    /// and under its allowed path.</summary>
    public static bool HostAllowed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u)) return false;
        // Lowercased and stripped of a trailing dot, so "ELDANO.com." compares as "eldano.com".
        string host = u.Host.ToLowerInvariant().TrimEnd('.');
        string path = u.AbsolutePath;
        // Unescaping first also catches encoded dot segments such as "%2e%2e".
        if (Uri.UnescapeDataString(path).Contains(".."))
        {
            return false;
        }
        foreach (var (h, p) in InstallerHosts)
        {
            // A dot-prefixed entry matches only real subdomains. "cdn.eldano.com" passes, while
            // "evileldano.com" and ".eldano.com" alone do not.
            bool hostOk = h.StartsWith('.') ? host.EndsWith(h) && host.Length > h.Length : host == h;
            if (hostOk && path.StartsWith(p))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The bytes that stand behind the signature: everything but it,
    /// keys in order, presented in their own form.</summary>
    public static byte[] SignedBytes(JsonObject m)
    {
        StringBuilder sb = new();
        void Str(string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ' || c > '~') sb.Append($"\\u{(int)c:x4}");
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
        void Node(JsonNode? n)
        {
            switch (n)
            {
                case JsonObject o:
                    sb.Append('{');
                    bool first = true;
                    // Keys are sorted ordinally, so field order in the served file never changes
                    // the signed bytes. For example, {"b":1,"a":2} and {"a":2,"b":1} both become
                    // {"a":2,"b":1}.
                    foreach ((string key, JsonNode? val) in o.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Str(key); sb.Append(':'); Node(val);
                    }
                    sb.Append('}');
                    break;
                case JsonArray a:
                    sb.Append('[');
                    for (int i = 0; i < a.Count; i++) { if (i > 0) sb.Append(','); Node(a[i]); }
                    sb.Append(']');
                    break;
                case JsonValue v:
                    switch (v.GetValueKind())
                    {
                        case JsonValueKind.String: Str(v.GetValue<string>()); break;
                        case JsonValueKind.True: sb.Append("true"); break;
                        case JsonValueKind.False: sb.Append("false"); break;
                        case JsonValueKind.Null: sb.Append("null"); break;
                        case JsonValueKind.Number:
                            string ns = v.ToJsonString();
                            // Only integers of at most 18 digits are accepted, with no fraction,
                            // exponent or leading zero, so every accepted number fits in a long.
                            // Anything else makes IsSigned report unsigned.
                            if (!Regex.IsMatch(ns, @"^-?(0|[1-9]\d{0,17})$"))
                            {
                                throw new UpdateError(BadInfo);
                            }
                            sb.Append(ns);
                            break;
                        default: throw new UpdateError(BadInfo);
                    }
                    break;
                case null:
                    sb.Append("null");
                    break;
            }
        }
        // The signature is computed over every field except "signature" itself, so a signature
        // cannot cover its own value.
        JsonObject copy = new();
        foreach (var kv in m)
        {
            if (kv.Key == "signature")
            {
                continue;
            }
            copy[kv.Key] = kv.Value?.DeepClone();
        }
        Node(copy);
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    public bool IsSigned(JsonObject m)
    {
        if (m["signature"] is not JsonValue sv
            || !sv.TryGetValue<string>(out string? sig) || sig.Length > 200)
        {
            return false;
        }

        byte[] raw;
        try { raw = Convert.FromBase64String(sig); }
        catch (FormatException) { return false; }
        // Fixed-field r||s needs exactly 64 bytes, which is 88 base64 characters. The
        // 200-character cap bounds decoding before this check.
        if (raw.Length != 64) return false;
        byte[] signed;
        // If canonical form fails on an odd number or value kind, the document counts as unsigned
        // rather than as an error.
        try { signed = Domain.Concat(SignedBytes(m)).ToArray(); }
        catch (UpdateError) { return false; }   // fail closed

        // Any one trusted key is enough, so more than one key can be accepted at a time. With no
        // keys, nothing verifies.
        foreach (ECDsa key in Keys)
        {
            try
            {
                if (key.VerifyData(signed, raw, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
                // An odd signature or key — keep trying the others. Never an error shown.
            }
        }
        return false;
    }

    public UpdateOffer Parse(byte[] raw)
    {
        JsonObject? m;
        string? Text(string k)
        {
            // Missing keys and non-string values both give null, so a numeric "version" or "url"
            // is rejected.
            return m[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        }

        try
        {
            // A leading BOM is tolerated. Invalid JSON or a non-object root both end as BadInfo.
            m = JsonNode.Parse(
                Encoding.UTF8.GetString(raw).TrimStart('\uFEFF')) as JsonObject;
        }
        catch
        {
            m = null;
        }
        if (m is null) throw new UpdateError(BadInfo);

        // Everything below is acted on only after the signature checks out.
        if (!IsSigned(m)) throw new UpdateError(NotSigned);
        // Every field check runs only after IsSigned, so unsigned content never reaches them.
        if (Text("product") != "pdf") throw new UpdateError(NotPdf);

        string? version = Text("version");
        if (version is null || !VersionRe.IsMatch(version)) throw new UpdateError(BadInfo);
        string? url = Text("url");
        if (url is null || !IsHttps(url))
            throw new UpdateError("The update's download address isn't secure (not https), so Eldano PDF ignored it.");
        if (!HostAllowed(url)) throw new UpdateError(NotOurHost);
        string? sha = Text("sha256");
        if (sha is null || !ShaRe.IsMatch(sha)) throw new UpdateError(BadInfo);
        // Size must be a JSON number from 1 to 536,870,912 bytes.
        if (m["size"] is not JsonValue v1 || !v1.TryGetValue(out long size)
            || size <= 0 || size > MaxInstallerBytes)
        {
            throw new UpdateError(BadInfo);
        }

        string notes = Text("notes") ?? "";
        return new UpdateOffer(version, url, sha.ToLowerInvariant(), size,
            notes.Length > 2000 ? notes[..2000] : notes);
    }

    public static int[]? VersionKey(string? v)
    {
        // Leading spaces are allowed and trailing text is ignored, then missing parts are padded
        // with zeros. "2.1-beta" gives [2,1,0,0], and "1.2.3.4.5" gives [1,2,3,4]. Five-digit
        // parts cannot overflow int.Parse.
        var m = Regex.Match(v ?? "", @"^\s*(\d{1,5}(?:\.\d{1,5}){0,3})");
        if (!m.Success) return null;
        List<int> p = m.Groups[1].Value.Split('.').Select(int.Parse).ToList();
        while (p.Count < 4) p.Add(0);
        return p.ToArray();
    }

    /// <summary>-1, 0, or 1. An unreadable version is treated as oldest.</summary>
    public static int Compare(string a, string b)
    {
        int[] pa = VersionKey(a) ?? new int[4];
        int[] pb = VersionKey(b) ?? new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        }
        return 0;
    }

    /// <summary>Ask eldano.com. No offer is never an error.</summary>
    /// <exception cref="UpdateError" />
    public async Task<UpdateOffer?> Check()
    {
        byte[]? raw;
        try
        {
            raw = await Fetch(ManifestUrl, MaxManifestBytes);
        }
        catch (UpdateError)
        {
            // UpdateError is passed on unchanged so its specific message reaches the user. Any
            // other failure, such as network or timeout errors, becomes NoReach.
            throw;
        }
        catch (Exception)
        {
            throw new UpdateError(NoReach);
        }
        if (raw is null)
        {
            Offer = null;
            return null;
        }
        UpdateOffer offer = Parse(raw);
        // An equal or older version clears Offer, so Download cannot later act on a stale offer.
        Offer = Compare(offer.Version, CurrentVersion) > 0 ? offer : null;
        return Offer;
    }

    /// <summary>The product version the installer file reports about itself.</summary>
    public Func<string, string> ReadVersion { get; init; } =
        path => FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";

    public string? VersionProblem(string path, string want)
    {
        string? v;
        // A throwing reader is treated the same as a file that states no version.
        try { v = ReadVersion(path); } catch { v = null; }
        if (VersionKey(v) is null)
        {
            return "The downloaded installer doesn't say which version it is, so it was not installed.";
        }
        if (Compare(v!, want) != 0)
        {
            // Trimmed and cut to 20 characters before it appears in the message.
            return $"The downloaded installer is version {v!.Trim()[..Math.Min(20, v.Trim().Length)]}, " +
                   $"not {want} as offered, so it was not installed.";
        }
        return null;
    }

    public Func<string, (string State, string? KeyHash)> ReadSignature { get; init; } =
        Authenticode;

    /// <summary>
    /// What Windows says about the installer's own signature, and the hash of
    /// the key that signed it. Reported, not guessed at, by the OS itself.
    /// </summary>
    private static (string State, string? KeyHash) Authenticode(string path)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                  // WTD_UI_NONE
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,               // WTD_CHOICE_FILE
                pFile = infoPtr,
                dwStateAction = 0,               // one-shot
                dwProvFlags = 0x00000080,        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            // A handle of -1 asks WinVerifyTrust for no window. Only TRUST_E_NOSIGNATURE counts as
            // unsigned, and every other nonzero code counts as untrusted.
            uint rc = (uint)WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);

            if (rc == 0x800B0100)   // TRUST_E_NOSIGNATURE
            {
                return ("NotSigned", null);
            }
            if (rc != 0)
            {
                return ("NotTrusted", null);
            }
            string? keyHash = null;
            try
            {
                using X509Certificate2 cert = new(X509Certificate.CreateFromSignedFile(path));
                // The pin format is lowercase hex of SHA-256 over the certificate's public key, 64
                // characters. It is compared case-insensitively.
                keyHash = Convert.ToHexString(SHA256.HashData(cert.GetPublicKey())).ToLowerInvariant();
            }
            catch
            {
                // An unreadable certificate — the expected-key pin (if any) still decides.
            }

            return ("Valid", keyHash);
        }
        finally
        {
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    public static string? SignatureProblem((string State, string? KeyHash) sig, string[] expected)
    {
        if (sig.State == "NotSigned")
        {
            // Before any build is signed, the app verifies the download's own
            // hash only; once a key is pinned there is nothing to fall back to.
            return expected.Length == 0
                ? null
                : "The update isn't signed by Eldano, so it was not installed.";
        }
        if (sig.State != "Valid")
        {
            return "The update's digital signature is damaged or not trusted by Windows, so it was not installed.";
        }
        // With pins in place, a Valid result whose key could not be read compares as "" and fails.
        if (expected.Length != 0 && !expected.Contains(sig.KeyHash ?? "", StringComparer.OrdinalIgnoreCase))
        {
            return "The update is signed, but not with Eldano's own certificate, so it was not installed.";
        }
        return null;
    }

    /// <summary>Download, verify, and stage the installer. The caller says yes
    /// first. Returns the installer's path once every check has passed.
    /// Nothing at that path has been installed yet.</summary>
    /// <exception cref="UpdateError" />
    public async Task<string> Download()
    {
        UpdateOffer offer = Offer ?? throw new UpdateError("There is no update to install right now.");
        if (Compare(offer.Version, CurrentVersion) <= 0)
            throw new UpdateError("There is no update to install right now.");
        if (!IsHttps(offer.Url))
            throw new UpdateError(NotSecure);
        if (!HostAllowed(offer.Url))
            throw new UpdateError(NotOurHost);

        // A fresh folder under the temp directory, tracked before any fallible step.
        string folder = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Downloaded.Add(folder);
        // Version is limited by VersionRe to digits and dots, so it cannot add path separators.
        string path = Path.Combine(folder, "VelocityPDF-Setup-" + offer.Version + ".exe");

        try
        {
            byte[]? data;
            try
            {
                data = await Fetch(offer.Url, offer.Size);
            }
            catch (UpdateError bigerr) when (bigerr.Message.StartsWith("The download was much bigger"))
            {
                throw new UpdateError(
                    "The update is bigger than it should be, so it was not installed.");
            }
            catch (UpdateError)
            {
                throw;
            }
            catch (Exception)
            {
                throw new UpdateError(
                    "Eldano PDF couldn't download the update. Check the internet connection and try again.");
            }
            // Must match the advertised size exactly, so a short body fails here rather than at
            // the checksum.
            if (data is null || data.Length != offer.Size)
            {
                throw new UpdateError(
                    "The update didn't download completely, so it was not installed. Please try again.");
            }
            if (!Convert.ToHexString(SHA256.HashData(data))
                    .Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateError("The update's checksum did not match, so it was not installed.");
            }

            // Written to disk first, because WinVerifyTrust and FileVersionInfo both read the file
            // from its path.
            await File.WriteAllBytesAsync(path, data);

            // The signature is checked before the version, and the first problem found is the one
            // reported.
            string? problem =
                SignatureProblem(ReadSignature(path), ExpectedSignerKeys)
                ?? VersionProblem(path, offer.Version);
            if (problem is not null)
            {
                throw new UpdateError(problem);
            }

            Ready = path;
            return path;
        }
        catch
        {
            RemoveFolder(folder);
            throw;
        }
    }

    /// <summary>
    /// Start the verified installer and return its arguments.
    /// </summary>
    /// <exception cref="UpdateError" />
    public string[] Run()
    {
        if (Ready is null || !File.Exists(Ready))
        {
            throw new UpdateError("The update is no longer ready. Look for updates again.");
        }
        // Only other processes count, and they are matched by process name.
        if (OtherWindows() > 0)
        {
            throw new UpdateError(
                "Another Eldano PDF window is open. Close it (save your work there first), then install the update.");
        }

        string[] args = ["/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RELAUNCH=1"];
        Launch(Ready, args);
        return args;
    }

    /// <summary>How many OTHER Eldano PDF processes are running right now.</summary>
    public Func<int> OtherWindows { get; init; } = () =>
        Process.GetProcessesByName("VelocityPDF").Count(p => p.Id != Environment.ProcessId);

    /// <summary>
    /// Start the installer, never through a shell.
    /// </summary>
    public Action<string, string[]> Launch { get; init; } = (exe, args) =>
    {
        // ArgumentList passes each argument separately, and the runtime quotes them.
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }.WithArgs(args));
    };

    public List<string> Downloaded { get; } = [];

    public static void RemoveFolder(string folder)
    {
        try
        {
            // A linked folder is left alone. Only top-level files are deleted, so a folder with
            // subfolders fails to delete and stays.
            if (new DirectoryInfo(folder).LinkTarget is not null) return;   // never through a link
            foreach (string f in Directory.GetFiles(folder))
            {
                File.Delete(f);
            }
            Directory.Delete(folder);
        }
        catch
        {
            // Removing our own temporary copy — if it can't be removed, leave it.
        }
    }

    /// <summary>Sweep up update folders in the temp directory that are more
    /// than an hour old.</summary>
    public static void CleanupDownloads()
    {
        try
        {
            foreach (string f in Directory.GetDirectories(Path.GetTempPath(), TempPrefix + "*"))
            {
                // Age is judged by the folder's last write time.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(1))
                {
                    RemoveFolder(f);
                }
            }
        }
        catch
        {
            // Tidying up — nothing to report.
        }
    }

    // WinTrust (wintrust.dll). Reported by the operating system about the
    // signature and its certificate path — computed, not guessed at.
    private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "00AAC56B-CD44-11d0-8CC2-00C04FC295EE";
    private static readonly Guid GenericVerifyV2 = new(WINTRUST_ACTION_GENERIC_VERIFY_V2);

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WINTRUST_DATA data);

    /// <summary>
    /// Field order and types must match the native struct, since WinVerifyTrust reads it by layout
    /// and cbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}

internal static class ProcessStartInfoExtensions
{
    /// <summary>Pass each argument separately (no command line string).</summary>
    public static ProcessStartInfo WithArgs(this ProcessStartInfo p, string[] args)
    {
        foreach (string a in args)
        {
            p.ArgumentList.Add(a);
        }
        return p;
    }
}
