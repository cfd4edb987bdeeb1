/*
 * Tracks a per-machine trial and a signed shop key, kept in licence.json with a masked copy of the
 * two trial timestamps in the current user's registry. The constructor merges the stored first-run
 * and last-seen times, decodes the saved key, and drops the key if it was saved for another
 * machine. Recheck, RetrySoon, CheckAgain, MaybeRenew, Activate and Release reach the server
 * through Ask. A reply is accepted only when its token's signature, serial and machine match, and
 * for activations and checks its nonce as well. State turns the shared fields into a LicenceState.
 * The public methods touch the mutable fields under _lock and make server calls outside it, so
 * Recheck and MaybeRenew check that _key is unchanged before applying a reply.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace VelocityPDF;

/// <summary>
/// The shop licence. Every machine gets a 30 day trial, then a key from the shop. A key is one
/// signed string holding the product, the plan, how many machines it covers, (for subscriptions)
/// the day it ends and a serial. Activating a key on this machine gets a signed token from the
/// server tied to the key's serial and this machine; the token is checked again from time to time.
/// </summary>
public sealed class ShopLicence
{
    /// <summary>
    /// TokenDays and RecheckDays are multiplied by 86400 to compare with token ages in seconds.
    /// GraceDays and RenewBeforeDays are compared with differences of day numbers instead.
    /// </summary>
    public const int TrialDays = 30;
    public const int GraceDays = 3;
    /// <summary>
    /// Recheck skips the server while the current token is younger than this, unless it is forced
    /// or the clock is more than a day behind _lastSeen.
    /// </summary>
    public const int RecheckDays = 1;
    public const int OfflineGraceDays = 14;
    /// <summary>
    /// A token older than this no longer counts as confirmed, so State reports a lock reason until
    /// a check succeeds.
    /// </summary>
    public const int TokenDays = 21;
    public const int WindowCheckSeconds = 3600;
    public const int RetrySeconds = 60;
    public const int RenewBeforeDays = 5;    // auto-renew 5 days before a subscription key ends
    public const int RenewRetryHours = 6;    // at most one renew attempt per 6 hours while it is due

    // The product byte a key starts with.
    public const int ProductPdf = 2;
    /// <summary>
    /// DecodeKey rejects this product byte with the DmKey message, before the generic wrong-version
    /// message.
    /// </summary>
    public const int ProductDm = 1;

    public const string ActivateUrl = "https://activate.vendor.example";
    /// <summary>
    /// Used by MaybeRenew, and by Activate when the offered key has ended.
    /// </summary>
    public const string RenewUrl = ActivateUrl + "/renew";
    public const string BuyUrl = "https://vendor.example/pricing.html#pdf";
    /// <summary>
    /// Relative to HKEY_CURRENT_USER. A null regPath passed to the constructor turns the registry
    /// mirror off.
    /// </summary>
    public const string RegPath = @"Software\Eldano\VelocityPDF\Licence";

    /// <summary>
    /// XORed into both registry timestamps by Save and removed again by RegGet.
    /// </summary>
    private const ulong Mask = 4349036425304016975UL;
    private const string TokenPrefix = "VAT1.";   // tokens without a nonce
    private const string Token2Prefix = "VAT2.";  // tokens that carry the client's nonce

    /// <summary>
    /// LockReason chooses between OfflineLock, ClockWrong and ClockSsl. ClockWrong takes the day
    /// count as {0} and "behind" or "ahead of" as {1}.
    /// </summary>
    public const string OfflineLock = "Eldano PDF couldn't reach the activation server to confirm your licence. Please connect to the internet; Eldano PDF tries again by itself. You can still open, read and print PDFs.";
    public const string BadAnswer = "The activation server's answer could not be checked, so Eldano PDF could not confirm your licence. Please try again later, or contact support@vendor.example.";
    public const string ClockWrong = "Your PC's clock is set about {0} days {1} the real date, so Eldano PDF can't confirm your licence. Set the right date and time (Windows Settings, Time & language), then click Check again in File > Licence.";
    public const string ClockSsl = "Eldano PDF couldn't make a secure connection to the activation server, most likely because your PC's date or time is wrong. Set the right date and time (Windows Settings, Time & language), then click Check again in File > Licence.";
    /// <summary>
    /// Release uses this when the server sets release_limit and gives no reason of its own.
    /// </summary>
    public const string ReleaseLimit = "This licence was removed from PCs too often in the last 30 days, so it stays on this PC for now. Please write to support@vendor.example.";
    public const string ReleaseFailed = "This PC's place on your licence could not be freed, so the key stays on this PC. Please try again later, or contact support@vendor.example.";
    public const string OverLimit = "This licence now covers fewer PCs than it is in use on, so it was taken off this PC. Remove it on another PC (File > Licence > Remove from this PC), or write to support@vendor.example.";
    public const string DmKey = "This is a Velocity Download Manager key, not a Eldano PDF key. Paste it into Velocity Download Manager instead. Eldano PDF keys start with VPDF- (buy one at vendor.example/pricing.html#pdf).";

    /// <summary>
    /// Day zero of a key's two-byte end date. A stored count of 0 means no end date, so a key
    /// cannot end on the epoch day itself.
    /// </summary>
    private static readonly DateOnly Epoch = new(2026, 1, 1);
    /// <summary>
    /// Indexed by a key's plan byte. Index 0 is empty, and DecodeKey rejects plan 0 and any byte
    /// past the last entry.
    /// </summary>
    private static readonly string[] Plans = { "", "Monthly", "Yearly", "Lifetime", "Business" };
    /// <summary>
    /// Verify prefixes each payload with its domain, so a key signature cannot pass as a token
    /// signature, and VAT1 and VAT2 signatures cannot stand in for each other.
    /// </summary>
    private static readonly byte[] LicenceDomain = Encoding.ASCII.GetBytes("VELOCITY-LICENCE\0");
    private static readonly byte[] ActivationDomain = Encoding.ASCII.GetBytes("VELOCITY-ACTIVATION\0");
    private static readonly byte[] Activation2Domain = Encoding.ASCII.GetBytes("VELOCITY-ACTIVATION2\0");

    /// <summary>The public half of the master signing key.</summary>
    public static readonly (string X, string Y) MasterKey =
        ("1b29bf605cbaf84c079f7d41333ade1e33d879033cbfa5a4d103797528ee5c30",
         "fec2d742ef6362b266f2583a4752f4de725b889baae1017a7502e6f7ac6348bd");

    /// <summary>
    /// The shop's signing keys. Keys are checked against these and the master key; activation
    /// tokens against these only.
    /// </summary>
    public static readonly (string X, string Y)[] ShopKeys =
    {
        ("1bc959e477b67293016826efe44a1e54cc8f3f760cc963204254538daf3fa6ee",
         "6947bc9a4bf623a09af630c60f296602643e86867b61c6542095a456ad715476"),
    };

    /// <summary>
    /// A single client shared by all requests; the 12 second timeout bounds each server call.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    private readonly string _file;
    private readonly string? _regPath;
    private readonly Func<double> _clock;
    private readonly Func<double> _mono;
    private readonly bool _fileTimes;
    /// <summary>
    /// Takes a URL and a JSON body and returns the parsed reply. It is PostAsync unless the
    /// constructor was given another.
    /// </summary>
    private readonly Func<string, JsonObject, Task<JsonObject?>> _server;
    /// <summary>
    /// Keys are verified against the master key plus the shop keys, and tokens against the shop
    /// keys only.
    /// </summary>
    private readonly ECDsa[] _keyKeys;
    private readonly ECDsa[] _tokenKeys;
    private readonly object _lock = new();

    /// <summary>
    /// Start of the trial, in unix seconds.
    /// </summary>
    private double _firstRun;
    /// <summary>
    /// The latest time seen. Now advances it by monotonic time when the wall clock has gone back,
    /// so moving the date backwards does not rewind it.
    /// </summary>
    private double _lastSeen;
    /// <summary>
    /// The issued time of the last accepted token.
    /// </summary>
    private double _checked;
    /// <summary>
    /// Time of the last renew attempt; reset to 0 after a successful renewal or activation.
    /// </summary>
    private double _renewTried;
    /// <summary>
    /// The local clock minus the issued time of the last received token. LockReason reads a value
    /// over a day as the clock being ahead.
    /// </summary>
    private double _clockOff;
    /// <summary>
    /// _lastSeen as of the last Save. Now saves again once the two differ by more than 600 seconds.
    /// </summary>
    private double _savedSeen;
    /// <summary>
    /// The monotonic reading at the previous Now call, used to measure elapsed time.
    /// </summary>
    private double _monoAt;
    /// <summary>
    /// Monotonic time of the last retry. It starts far in the past, so the first RetrySoon call is
    /// not throttled.
    /// </summary>
    private double _retried = -1e9;

    private string? _key;
    private string? _token;
    /// <summary>
    /// Message shown while the licence is locked; null when it is not locked.
    /// </summary>
    private string? _locked;
    private ShopKeyInfo? _info;
    /// <summary>
    /// Set when the stored key belonged to another machine, and cleared by Activate.
    /// </summary>
    private bool _moved;
    /// <summary>
    /// The token received in this run, with the wall and monotonic times at receipt. Age and
    /// Confirmed treat this token differently from one loaded from disk.
    /// </summary>
    private (string Token, double At, double Mono)? _session;
    private (string? Token, JsonObject? Body) _tok;    // ReadToken cache; signature checks are not free

    public string Machine { get; }

    /// <summary>
    /// Every argument after dataDir can be replaced. By default the real clock and TickCount64 are
    /// used, PostAsync talks to the server, the built-in keys verify, and MachineId names the
    /// machine.
    /// </summary>
    public ShopLicence(string dataDir, string regPath = RegPath, Func<double>? clock = null,
                       Func<double>? mono = null,
                       Func<string, JsonObject, Task<JsonObject?>>? server = null, ECDsa[]? keyKeys = null,
                       ECDsa[]? tokenKeys = null, string? machine = null)
    {
        _file = Path.Combine(dataDir, "licence.json");
        _regPath = regPath;
        // File write times count as last-seen stamps only with the real clock, so an injected
        // clock is not mixed with real file times.
        _fileTimes = clock == null;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        // Seconds since the system started, unaffected by changes to the date.
        _mono = mono ?? (() => Environment.TickCount64 / 1000.0);
        // Seeds the elapsed-time measurement that Now relies on.
        _monoAt = _mono();
        _server = server ?? PostAsync;
        _keyKeys = keyKeys ?? new[] { PublicKey(MasterKey) }.Concat(ShopKeys.Select(PublicKey)).ToArray();
        _tokenKeys = tokenKeys ?? ShopKeys.Select(PublicKey).ToArray();
        Machine = machine ?? MachineId();

        Directory.CreateDirectory(dataDir);
        var j = Read();
        var reg = RegGet();
        // Only values above 1.6e9 count, so missing, zero or stray values drop out of the timer
        // merge.
        bool Stamp(double? t) => t is > 1.6e9;
        var now = _clock();

        // Null for anything that is not a JSON number, including a missing field.
        static double? Num(JsonNode? n)
        {
            try { return n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null; }
            catch { return null; }
        }

        // Each timer is taken from both the file and the registry, so deleting one store alone
        // does not reset it.
        var firsts = new[] { Num(j["first_run"]), reg.Install }.Where(Stamp).Select(t => t!.Value).ToList();
        var seens = new[] { Num(j["last_seen"]), reg.Seen }.Where(Stamp).Select(t => t!.Value).ToList();
        if (_fileTimes && File.Exists(_file)) seens.Add(new DateTimeOffset(File.GetLastWriteTimeUtc(_file)).ToUnixTimeMilliseconds() / 1000.0);
        // The latest of every stamp and now. For example, a file last_seen of 1.8e9, a registry
        // Seen of 1.81e9 and a clock reading 1.79e9 give 1.81e9.
        _lastSeen = seens.Concat(firsts).Append(now).Max();
        // The earliest first-run stamp, capped at _lastSeen. With no stamp at all it is now, which
        // starts a fresh trial.
        _firstRun = Math.Min(firsts.Count > 0 ? firsts.Min() : now, _lastSeen);
        _key = (string?)j["key"];
        _token = (string?)j["token"];
        _checked = Num(j["checked"]) ?? 0;
        _renewTried = Num(j["renew_tried"]) ?? 0;
        _clockOff = Num(j["clock_off"]) ?? 0;
        _savedSeen = _lastSeen;
        if (_key != null)
        {
            // A saved key that no longer decodes is dropped along with its token, which returns
            // the app to trial mode.
            try { _info = DecodeKey(_key, _keyKeys); }
            catch (LicenceError) { _info = null; _key = _token = null; }
        }
        var savedMachine = (string?)j["machine"];
        // A key saved for another machine id is dropped and _moved is set, so State can report the
        // move.
        if (_key != null && savedMachine != null && savedMachine != Machine) { _key = _token = null; _info = null; _moved = true; }
        // Writes the merged timers back to both stores. Failure is ignored so that construction
        // still succeeds when the directory cannot be written.
        try { Save(); } catch { }
    }

    // ---------------------------------------------------------------- store

    private JsonObject Read()
    {
        // A missing, unreadable or non-object file yields an empty object, and each field then
        // falls back to its default.
        try { return JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    /// <summary>
    /// Both timers, mirrored into the current user's registry under a XOR mask.
    /// </summary>
    private (double? Install, double? Seen) RegGet()
    {
        if (_regPath == null) return (null, null);
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(_regPath);
            // Only QWord values, which the registry returns as long, are unmasked; any other type
            // reads as null.
            static double? Get(RegistryKey? k, string n) =>
                k?.GetValue(n) is long v ? (double)((ulong)v ^ Mask) : null;
            return k == null ? (null, null) : (Get(k, "Install"), Get(k, "Seen"));
        }
        catch { return (null, null); }
    }

    private void Save()
    {
        // Times are stored as whole seconds. The machine field is written only while a key is
        // held.
        var j = new JsonObject
        {
            ["first_run"] = (long)_firstRun, ["last_seen"] = (long)_lastSeen,
            ["key"] = _key, ["machine"] = _key != null ? Machine : null,
            ["token"] = _token, ["checked"] = (long)_checked,
            ["renew_tried"] = (long)_renewTried, ["clock_off"] = (long)_clockOff,
        };
        _savedSeen = _lastSeen;
        if (_regPath != null)
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(_regPath);
                // Registry failures are ignored, but file failures propagate, so callers that do
                // not catch them see Save throw.
                k.SetValue("Install", (long)_firstRun ^ (long)Mask, RegistryValueKind.QWord);
                k.SetValue("Seen", (long)_lastSeen ^ (long)Mask, RegistryValueKind.QWord);
            }
            catch { }
        }
        // The file is written to a temporary path first and then moved over the old one, so
        // licence.json is never left half-written.
        string t = _file + ".tmp";
        File.WriteAllText(t, j.ToJsonString());
        File.Move(t, _file, true);
    }

    // ---------------------------------------------------------------- keys

    public static ECDsa PublicKey((string X, string Y) k) => ECDsa.Create(new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = Convert.FromHexString(k.X.PadLeft(64, '0')), Y = Convert.FromHexString(k.Y.PadLeft(64, '0')) },
    });

    /// <summary>
    /// Signatures are 64 bytes of r then s. Verification succeeds if any key accepts, and a key
    /// that throws counts as not accepting.
    /// </summary>
    private static bool Verify(byte[] domain, byte[] payload, byte[] sig, IEnumerable<ECDsa> keys)
    {
        if (sig.Length != 64) return false;
        byte[] data = domain.Concat(payload).ToArray();
        foreach (var k in keys)
        {
            try
            {
                if (k.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }

    /// <summary>
    /// The base32 alphabet from RFC 4648, used without padding.
    /// </summary>
    private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Each character adds five bits, and a byte is emitted whenever eight have gathered. Leftover
    /// bits are dropped: 117 characters give 585 bits, which is 73 bytes plus one bit.
    /// </summary>
    private static byte[] Base32Decode(string s)
    {
        var output = new List<byte>();
        int value = 0, bits = 0;
        foreach (char ch in s)
        {
            int idx = B32.IndexOf(ch);
            if (idx < 0) throw new FormatException();
            value = (value << 5) | idx; bits += 5;
            if (bits >= 8) { bits -= 8; output.Add((byte)(value >> bits)); value &= (1 << bits) - 1; }
        }
        return output.ToArray();
    }

    /// <summary>
    /// The inverse of Base32Decode. 73 bytes give 116 full characters plus 4 leftover bits, padded
    /// with zeros into a 117th character.
    /// </summary>
    private static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int value = 0, bits = 0;
        foreach (byte b in data)
        {
            value = (value << 8) | b; bits += 8;
            while (bits >= 5) { bits -= 5; sb.Append(B32[(value >> bits) & 31]); }
            value &= (1 << bits) - 1;
        }
        if (bits > 0) sb.Append(B32[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Checks one key's signature and returns what it is for, or throws LicenceError.
    /// A signature on its own is not this app's licence, the product byte stops a Download
    /// Manager key opening a Eldano PDF one.
    /// </summary>
    public static ShopKeyInfo DecodeKey(string key, IEnumerable<ECDsa> keys)
    {
        // Case, dashes and spaces are removed before the prefix is stripped. Digits such as 0, 1,
        // 8 and 9 survive this step but fail in Base32Decode, which gives the bad-characters
        // message.
        string raw = new((key ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (raw.StartsWith("VPDF")) raw = raw[4..];
        else if (raw.StartsWith("VEL")) raw = raw[3..];
        // A real key decodes from 117 characters, so anything under 100 is treated as truncated.
        if (raw.Length < 100) throw new LicenceError("That doesn't look like a complete Eldano PDF licence key. Copy the whole key from your email (it starts with VPDF-).");
        byte[] data;
        try { data = Base32Decode(raw); }
        catch (FormatException) { throw new LicenceError("The licence key contains characters that aren't allowed. Copy it again from your email."); }
        // 73 bytes means a 9-byte payload and a 64-byte signature, and only the payload is signed.
        if (data.Length != 73 || !Verify(LicenceDomain, data[..9], data[9..], keys))
            throw new LicenceError("This licence key isn't valid. Check you copied all of it, or contact support@vendor.example.");
        // Payload layout: product, plan, PC count, a big-endian day count in bytes 3 and 4, and a
        // 4-byte serial shown as 8 hex characters.
        int product = data[0], plan = data[1], pcs = data[2];
        int d = (data[3] << 8) | data[4];
        string serial = Convert.ToHexString(data[5..9]);
        if (product == ProductDm) throw new LicenceError(DmKey);
        if (product != ProductPdf || plan < 1 || plan >= Plans.Length)
            throw new LicenceError("This licence key is for a different version of Eldano PDF. Update Eldano PDF, or contact support@vendor.example.");
        // For example, d = 365 gives Epoch plus 365 days, and d = 0 gives no end date.
        DateOnly? expires = d != 0 ? Epoch.AddDays(d) : null;
        return new ShopKeyInfo(product, Plans[plan], pcs, expires, serial);
    }

    /// <summary>
    /// Reads an activation token: pdf|serial|machine|issued, plus the nonce in VAT2 tokens. The
    /// signature is the proof, the payload is only read once it passes.
    /// </summary>
    public static JsonObject? ReadToken(string? token, IEnumerable<ECDsa> keys)
    {
        // The length cap rejects oversized input before any decoding or signature work.
        if (token == null || token.Length > 600) return null;
        bool v2 = token.StartsWith(Token2Prefix);
        if (!v2 && !token.StartsWith(TokenPrefix)) return null;
        // Both prefixes are five characters long, so the same slice works for VAT1 and VAT2.
        var parts = token[TokenPrefix.Length..].Split('.');
        if (parts.Length != 2) return null;
        byte[] bytes, sig;
        try { bytes = B64UrlDecode(parts[0]); sig = B64UrlDecode(parts[1]); }
        catch (FormatException) { return null; }
        // The signature is checked before the payload is parsed.
        if (!Verify(v2 ? Activation2Domain : ActivationDomain, bytes, sig, keys)) return null;
        string text;
        try { text = Encoding.ASCII.GetString(bytes); } catch { return null; }
        var fields = text.Split('|');
        // VAT1 needs exactly four fields and VAT2 five. The first field must be "pdf" and the
        // fourth an integer issued time.
        if (fields.Length != (v2 ? 5 : 4) || fields[0] != "pdf" || !long.TryParse(fields[3], out long issued)) return null;
        // A VAT2 token with an empty nonce is rejected, so Fresh and Activate never match on an
        // empty value.
        if (v2 && fields[4].Length == 0) return null;
        return new JsonObject
        {
            ["serial"] = fields[1], ["machine"] = fields[2], ["issued"] = issued,
            ["nonce"] = v2 ? fields[4] : null,
        };
    }

    /// <summary>16 random bytes every activation and window check must answer with, so a reply can
    /// only belong to the question that was asked.</summary>
    public static string NewNonce() => B64Url(RandomNumberGenerator.GetBytes(16));

    private static byte[] B64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the trimmed padding: a length of 22 gets two '=' characters. A length of 21
        // gets three, which makes FromBase64String throw FormatException.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    private static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Builds a key in the shop's format: the raw fields signed under the licence domain, in
    /// base32 groups of five. For tests.
    /// </summary>
    public static string MakeTestKey(ECDsa priv, int product, int plan, int pcs, DateOnly? expires, uint serial)
    {
        // The day count is truncated to 16 bits when it is packed into bytes 3 and 4.
        int d = expires is { } x ? x.DayNumber - Epoch.DayNumber : 0;
        byte[] payload = { (byte)product, (byte)plan, (byte)pcs, (byte)(d >> 8), (byte)d,
                           (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
        byte[] sig = priv.SignData(LicenceDomain.Concat(payload).ToArray(), HashAlgorithmName.SHA256,
                                   DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        string raw = Base32Encode(payload.Concat(sig).ToArray());
        // Groups of five characters joined by dashes; 117 characters make 23 full groups and a
        // final group of 2.
        return (product == ProductPdf ? "VPDF-" : "VEL-") +
            string.Join("-", Enumerable.Range(0, (raw.Length + 4) / 5).Select(i => raw.Substring(i * 5, Math.Min(5, raw.Length - i * 5))));
    }

    /// <summary>Builds a VAT1 token, for tests.</summary>
    public static string MakeTestToken(ECDsa priv, params string[] fields)
    {
        // ReadToken expects the fields pdf, serial, machine and issued, in that order.
        byte[] b = Encoding.ASCII.GetBytes(string.Join("|", fields));
        return TokenPrefix + B64Url(b) + "." +
            B64Url(priv.SignData(ActivationDomain.Concat(b).ToArray(), HashAlgorithmName.SHA256,
                                 DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>Builds a VAT2 token; the last field is the nonce the client asked with.</summary>
    public static string MakeTestToken2(ECDsa priv, params string[] fields)
    {
        byte[] b = Encoding.ASCII.GetBytes(string.Join("|", fields));
        return Token2Prefix + B64Url(b) + "." +
            B64Url(priv.SignData(Activation2Domain.Concat(b).ToArray(), HashAlgorithmName.SHA256,
                                 DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>The Windows MachineGuid (the machine id the server counts seats against), hashed.</summary>
    public static string MachineId()
    {
        // The 64-bit registry view is read regardless of process bitness.
        string seed = "";
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            seed = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // When MachineGuid cannot be read, the user profile path stands in, so the id then differs
        // between users.
        if (seed.Length == 0) seed = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "|win32";
        // The hash of a domain string plus the seed, kept as 32 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("ELDANO-MID\0")
            .Concat(Encoding.UTF8.GetBytes(seed)).ToArray())).ToLowerInvariant()[..32];
    }

    // ---------------------------------------------------------------- the server

    private static async Task<JsonObject?> PostAsync(string url, JsonObject body)
    {
        // Any non-https URL throws before a request is built.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("the licence server must use https");
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.UserAgent.ParseAdd("VelocityPDF");
        using var r = await Http.SendAsync(req);
        // The body is parsed whatever the HTTP status. A non-object yields null, and unparsable
        // text throws, which callers handle like a network failure.
        return JsonNode.Parse(await r.Content.ReadAsStringAsync()) as JsonObject;
    }

    /// <summary>
    /// The nonce is sent only when the caller supplies one; renew requests go without it.
    /// </summary>
    private Task<JsonObject?> Ask(string action, string key, string url = ActivateUrl, string? nonce = null)
    {
        var body = new JsonObject
        {
            ["action"] = action, ["key"] = key, ["machine"] = Machine, ["product"] = "pdf",
        };
        if (nonce != null) body["nonce"] = nonce;
        return _server(url, body);
    }

    /// <summary>
    /// A fresh in-session token, one only this client's nonce could have made.
    /// </summary>
    private JsonObject? Fresh(JsonObject r, string nonce)
    {
        // Token() also requires the token's serial and machine to match the current key and this
        // machine. VAT1 tokens carry a null nonce, so they never pass here.
        var token = Token((string?)r["token"]);
        return token != null && nonce != null && (string?)token["nonce"] == nonce ? token : null;
    }

    /// <summary>
    /// The offered key, decoded, when it is a different key for the same licence; otherwise null.
    /// The product byte and the serial are what stop a reply written for another licence from
    /// replacing this one.
    /// </summary>
    private ShopKeyInfo? CurrentKey(string? offered, string? have, ShopKeyInfo? current)
    {
        // Returns null for a blank offer, when no key is held, or when the offer is the held key
        // apart from dashes and case.
        if (string.IsNullOrWhiteSpace(offered) || current == null || Norm(offered) == Norm(have)) return null;
        ShopKeyInfo of;
        try { of = DecodeKey(offered, _keyKeys); }
        catch (LicenceError) { return null; }
        // Only a PDF key with the same serial as the held one may replace it.
        return of.Product == ProductPdf && of.Serial == current.Serial ? of : null;
    }

    /// <summary>Keys are compared with dashes and case taken off, so re-typing one counts as the same as pasting it.</summary>
    private static string Norm(string? k) => new(((k ?? "").ToUpperInvariant()).Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>
    /// Signature work is repeated only when the token string changes. The serial and machine checks
    /// run on every call against the current _info.
    /// </summary>
    private JsonObject? Token(string? token = null)
    {
        token ??= _token;
        if (token != _tok.Token) _tok = (token, ReadToken(token, _tokenKeys));
        var t = _tok.Body;
        if (t == null || _info == null || (string?)t["serial"] != _info.Serial || (string?)t["machine"] != Machine) return null;
        return t;
    }

    private double Age(JsonObject t, double now)
    {
        // For this run's token, the larger of the wall and monotonic time elapsed since receipt,
        // floored at 0. Received at wall 1000 and monotonic 50, then read at wall 900 and
        // monotonic 3650, the age is 3600.
        if (_session is { } s && s.Token == _token) return Math.Max(Math.Max(now - s.At, _mono() - s.Mono), 0);
        // A token loaded from disk is aged by its signed issued time.
        return now - (long)t["issued"]!;
    }

    private bool Confirmed(double now)
    {
        var t = Token();
        if (t == null) return false;
        if (_session is not { } s || s.Token != _token)
            if (_clock() < _lastSeen - 86400.0) return false;
        return Age(t, now) <= TokenDays * 86400.0;
    }

    private void Received(string token, long issued)
    {
        // Records how far the local clock is ahead of the server's issued time.
        _clockOff = _clock() - issued;
        // The anchor is the issued time, or the local clock if that is later, capped at one day
        // past issued. Issued 1000 with a clock of 500 gives 1000; a clock of 200000 gives 87400.
        double anchor = Math.Max(issued, Math.Min(_clock(), issued + 86400));
        // A _lastSeen pushed more than 600 seconds past the anchor, or lying before issued, is
        // pulled back, so a clock that was once far ahead cannot lock the licence for good.
        if (_lastSeen > anchor + 600 || _lastSeen < issued) _lastSeen = anchor;
        _session = (token, Now(), _mono());
    }

    private string LockReason(Exception? err = null)
    {
        // Certificate time errors are recognised from the exception text, which ClockSsl reports.
        string raw = (err?.ToString() ?? "");
        if (err != null && raw.Contains("certificate", StringComparison.OrdinalIgnoreCase)
            && (raw.Contains("not yet valid") || raw.Contains("expired") || raw.Contains("NotTimeValid")))
            return ClockSsl;
        double behind = _lastSeen - _clock(), ahead = _clockOff;
        // For example, a clock 3.4 days behind _lastSeen reports 3 days behind.
        if (behind > 86400) return string.Format(ClockWrong, Math.Round(behind / 86400), "behind");
        if (ahead > 86400) return string.Format(ClockWrong, Math.Round(ahead / 86400), "ahead of");
        return OfflineLock;
    }

    private double Now()
    {
        double c = _clock(), m = _mono();
        // Elapsed time is measured on the monotonic clock, and _monoAt moves forward on each call.
        double elapsed = Math.Max(0, m - _monoAt); _monoAt = m;
        // With _lastSeen at 1000, the clock reading 900 and 30 monotonic seconds elapsed,
        // _lastSeen becomes 1030 and 1030 is returned. A clock reading 1700 moves _lastSeen
        // straight to 1700.
        if (c < _lastSeen) _lastSeen += elapsed;
        else if (c > _lastSeen + 600) _lastSeen = c;
        // Saving only after a drift of more than 600 seconds keeps frequent calls from writing the
        // file each time.
        if (Math.Abs(_lastSeen - _savedSeen) > 600) { try { Save(); } catch { } }
        return Math.Max(c, _lastSeen);
    }

    public bool NeedsAnswer()
    {
        lock (_lock)
        {
            if (_key == null || _info == null) return false;
            // True when a key is held and the clock is over a day behind, there is no valid token,
            // or the token is too old.
            return _clock() < _lastSeen - 86400.0 || Token() == null || !Confirmed(Now());
        }
    }

    public async Task Recheck(bool force = false)
    {
        string key;
        lock (_lock)
        {
            if (_key == null || _info == null) return;
            double now = Now();
            var t = Token();
            bool behind = _clock() < _lastSeen - 86400.0;
            // Without force, a token under RecheckDays old on a clock that is not behind needs no
            // call.
            if (!force && t != null && !behind && Age(t, now) < RecheckDays * 86400.0) return;
            key = _key;
        }
        string nonce = NewNonce();
        JsonObject r;
        // A null reply is turned into an exception so it follows the offline path.
        try { r = await Ask("check", key, nonce: nonce) ?? throw new InvalidDataException("not an answer"); }
        catch (Exception e)
        {
            // The licence is locked only if the key is unchanged and the held token is no longer
            // confirmed.
            lock (_lock) { if (_key == key && !Confirmed(Now())) _locked = LockReason(e); }
            return;  // offline keeps the last good token while it is still confirmed
        }
        lock (_lock)
        {
            // The key was changed or removed while the call was pending, so the reply is
            // discarded.
            if (_key != key) return;
            if ((bool?)r["ok"] == true)
            {
                var token = Fresh(r, nonce);
                if (token != null)
                {
                    // Only a token that carries this request's nonce is taken; the stored check
                    // time is its signed issued time.
                    _token = (string?)r["token"]; _checked = (long)token["issued"]!;
                    _locked = null; Received(_token!, (long)token["issued"]!);

                    if (CurrentKey((string?)r["key"], _key, _info) is { } nk)    // a renewed subscription key
                    {
                        _key = ((string)r["key"]!).Trim(); _info = nk; _renewTried = 0;
                    }
                }
                else if (!Confirmed(Now())) _locked = BadAnswer;
            }
            else if ((bool?)r["revoked"] == true || (bool?)r["unknown_pc"] == true)
            {
                // Revoked keys and keys the server does not know for this PC are removed here,
                // with the server's reason shown when it gives one.
                _key = _token = null; _info = null;
                _locked = (string?)r["reason"] ??
                          ((bool?)r["over_limit"] == true ? OverLimit : "This licence is no longer valid. Contact support@vendor.example.");
            }
            else if (!Confirmed(Now())) _locked = (string?)r["reason"] ?? BadAnswer;
            try { Save(); } catch { }
        }
    }

    /// <summary>
    /// Asks the server again, at most one attempt a minute: while the licence is locked or not
    /// confirmed, or, for a window coming to the front, once the token is an hour old.
    /// </summary>
    public Task? RetrySoon(bool window = false)
    {
        lock (_lock)
        {
            // Returns null when nothing is sent; otherwise the forced Recheck task, which the
            // caller may await.
            if (_key == null || _info == null) return null;
            double now = Now();
            if (_locked == null && Confirmed(now))
            {
                if (!window || Age(Token()!, now) < WindowCheckSeconds) return null;  // fresh
            }
            double mono = _mono();
            // Throttled on the monotonic clock, so changing the date neither speeds up nor blocks
            // retries.
            if (mono - _retried < RetrySeconds) return null;
            _retried = mono;
        }
        return Recheck(true);
    }

    /// <summary>The licence menu's "check again": asks the server here and now, once.</summary>
    public async Task CheckAgain()
    {
        // Setting _retried here throttles a RetrySoon call that follows straight after.
        lock (_lock) { if (_key == null || _info == null) return; _retried = _mono(); }
        await Recheck(true);
        if (RenewDue()) await MaybeRenew(true);
    }

    // Due once a key with an end date is within RenewBeforeDays of it.
    public bool RenewDue()
    {
        // For example, an end date on day 100 and today on day 96 give 4, which is due. A key past
        // its end also counts as due.
        lock (_lock) return _info?.Expires is { } d && d.DayNumber - Today(Now()).DayNumber <= RenewBeforeDays;
    }

    /// <summary>The day of a unix time in the local time zone.</summary>
    private static DateOnly Today(double unix) =>
        DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).LocalDateTime);

    /// <summary>
    /// The server's renewal answer replaces a subscription key once it is due. A key with no end,
    /// or one with more time left in it, is not worth the call. At most one attempt per 6 hours, so
    /// a dead account cannot spin.
    /// </summary>
    public async Task<bool> MaybeRenew(bool force = false)
    {
        string? key;
        ShopKeyInfo? old;
        lock (_lock)
        {
            // A key with no end date never renews.
            if (_info?.Expires is not { } ended) return false;
            double t = Now();
            if (ended.DayNumber - Today(t).DayNumber > RenewBeforeDays) return false;
            if (!force && t - _renewTried < RenewRetryHours * 3600.0) return false;
            // The attempt is recorded and saved before the call, so a restart within six hours
            // still counts it.
            _renewTried = t; key = _key!; old = _info;
            try { Save(); } catch { }
        }
        JsonObject? r;
        // A failed call keeps _renewTried, so the next unforced attempt waits out RenewRetryHours.
        try { r = await Ask("renew", key, RenewUrl); } catch { return false; }
        string? fresh;
        if (r == null || (bool?)r["ok"] != true || (fresh = (string?)r["key"]) == null) return false;
        // The returned key must differ from the one held and carry the same serial.
        var nk = CurrentKey(fresh, key, old);
        if (nk == null) return false;
        lock (_lock)
        {
            if (_key != key) return false;
            _key = fresh.Trim(); _info = nk; _renewTried = 0; _locked = null;
            // Unlike most saves here, a failure at this point propagates to the caller.
            Save();
        }
        return true;
    }

    /// <summary>Links this computer to the key; throws LicenceError if the seats are full.</summary>
    public async Task Activate(string key)
    {
        // An invalid key or a ProductDm key throws before any server contact.
        var info = DecodeKey(key, _keyKeys);   // a Download Manager key never opens this app
        key = key.Trim();
        double now;
        lock (_lock) now = Now();
        // An end date on day 100 with today on day 104 gives -4, which is below -3 and asks for a
        // renewed key first. Today on day 103 carries on without renewing.
        if (info.Expires is { } ended && ended.DayNumber - Today(now).DayNumber < -GraceDays)
        {
            // An ended subscription key: ask the server for its renewed key first.
            JsonObject? rr = null;
            // A network failure here is ignored; the still-ended check below then decides.
            try { rr = await Ask("renew", key, RenewUrl); } catch { }
            ShopKeyInfo? nk = null;
            if (rr != null && (bool?)rr["ok"] == true && (string?)rr["key"] is { } fresh
                && (nk = CurrentKey(fresh, key, info)) != null)
            { key = fresh.Trim(); info = nk; }
            else if (rr != null && ((bool?)rr["revoked"] == true || (bool?)rr["ended"] == true) && (string?)rr["reason"] is { } why)
                throw new LicenceError(why);
            // Throws if no renewed key came back and the key has still ended.
            if (info.Expires is { } stillEnded && stillEnded.DayNumber - Today(now).DayNumber < -GraceDays)
                throw new LicenceError($"This {info.Plan} key ended on {stillEnded:d MMMM yyyy}. If your subscription is still on, connect to the internet and try again, or write to support@vendor.example for your current key. To renew, visit vendor.example/pricing.html#pdf.");
        }
        string nonce = NewNonce();
        JsonObject r;
        // A failure or a null reply becomes one LicenceError about reaching the server.
        try { r = await Ask("activate", key, nonce: nonce) ?? throw new InvalidDataException("not an answer"); }
        catch (Exception) { throw new LicenceError("Eldano PDF couldn't reach the activation server. Please check your internet connection and try again."); }
        if ((bool?)r["ok"] != true)
            throw new LicenceError((string?)r["reason"] ??
                                   ((bool?)r["over_limit"] == true ? OverLimit : "This licence could not be activated on this PC."));
        var t = ReadToken((string?)r["token"], _tokenKeys);
        // The token must carry this key's serial, this machine and this request's nonce. A VAT1
        // token has a null nonce and fails.
        if (t == null || (string?)t["serial"] != info.Serial || (string?)t["machine"] != Machine || (string?)t["nonce"] != nonce)
            throw new LicenceError("The activation server's answer could not be checked, so the key was not activated. Please try again later, or contact support@vendor.example.");
        var renewed = CurrentKey((string?)r["key"], key, info);    // the server may hand back a renewed key for the same licence
        if (renewed != null) { key = ((string)r["key"]!).Trim(); info = renewed; }
        lock (_lock)
        {
            // Received starts the in-session clock for the new token and corrects _lastSeen
            // against its issued time.
            _key = key; _info = info; _token = (string)r["token"]!; Received(_token, (long)t["issued"]!);
            _checked = (long)t["issued"]!; _renewTried = 0; _moved = false; _locked = null;
            Save();
        }
    }

    /// <summary>Removes the key and frees this computer's place in its seats.</summary>
    public async Task Release()
    {
        string? key;
        // With no key held, the server is not asked and only local state is cleared.
        lock (_lock) key = _key;
        if (key != null)
        {
            JsonObject? r;
            try { r = await Ask("release", key, nonce: NewNonce()) ?? throw new InvalidDataException("not an answer"); }
            catch (Exception) { throw new LicenceError("Eldano PDF couldn't reach the activation server, so this PC's place on your licence could not be freed. The key stays on this PC: connect to the internet and click Remove again."); }
            // A refusal throws and leaves the key in place, so the seat and the local key stay in
            // step.
            if ((bool?)r["ok"] != true)
                throw new LicenceError((string?)r["reason"] ??
                                       ((bool?)r["release_limit"] == true ? ReleaseLimit : ReleaseFailed));
        }
        // Key, token and check times are cleared; the trial timers are kept, so the trial does not
        // restart.
        lock (_lock) { _key = _token = null; _info = null; _checked = _renewTried = 0; _locked = null; Save(); }
    }

    /// <summary>
    /// Checks run in order: a lock reason, then the key's end date, then the trial days.
    /// </summary>
    public LicenceState State()
    {
        double now, days;
        int left;
        string? locked;
        JsonObject info;
        lock (_lock)
        {
            // For example, 29.5 days used gives left = 1, and 30.2 days gives 0, which ends the
            // trial.
            now = Now(); days = (now - _firstRun) / 86400.0; left = Math.Max(0, TrialDays - (int)days);
            locked = _locked;
            // An unconfirmed key gets a lock reason for display only; _locked itself is not
            // changed.
            if (_info != null && locked == null && !Confirmed(now)) locked = LockReason();
            info = new JsonObject { ["trialDays"] = TrialDays, ["buyUrl"] = BuyUrl, ["machine"] = Machine };
            info["hasKey"] = _info != null;
            if (_info != null) info["key"] = MaskKey(_key);
            if (locked != null)
            {
                info["reason"] = locked; info["retry"] = _info != null; info["plan"] = _info?.Plan;
                return new LicenceState(LicenceMode.ShopLocked, left, false) { Shop = info };
            }
            if (_info != null)
            {
                int? daysLeft = _info.Expires is { } d ? d.DayNumber - Today(now).DayNumber : null;
                // Active when the key has no end date or ended at most GraceDays ago.
                bool active = daysLeft is not { } dl || dl >= -GraceDays;
                info["plan"] = _info.Plan; info["pcs"] = _info.Pcs; info["expires"] = _info.Expires?.ToString("yyyy-MM-dd");
                info["serial"] = _info.Serial; info["key"] = MaskKey(_key); info["autoRenew"] = _info.Expires != null; info["keyDaysLeft"] = daysLeft;
                if (!active)
                {
                    info["reason"] = $"Your {_info.Plan} key ended on {_info.Expires:d MMMM yyyy}. Renew it at vendor.example/pricing.html#pdf; when the subscription goes on, Eldano PDF fetches the new key by itself.";
                    info["retry"] = true;
                    return new LicenceState(LicenceMode.ShopLocked, 0, false) { Shop = info };
                }
                return new LicenceState(LicenceMode.ShopLicensed, 0, true) { Shop = info };
            }
            // The trial end is the local date of the first run plus TrialDays.
            info["moved"] = _moved; info["trialEnds"] = Today(_firstRun).AddDays(TrialDays).ToString("yyyy-MM-dd");
            if (left <= 0) return new LicenceState(LicenceMode.ShopTrialEnded, 0, false) { Shop = info };
            return new LicenceState(LicenceMode.ShopTrial, left, true) { Shop = info };
        }
    }

    private static string MaskKey(string? key)
    {
        var p = (key ?? "").Split('-');
        // Keeps the first two groups and the last one, so "VPDF-AAAAA-BBBBB-CCCCC-DD" shows as
        // "VPDF-AAAAA-•••••-DD". Input with four groups or fewer is returned unchanged.
        return p.Length <= 4 ? key! : string.Join("-", p.Take(2).Append("•••••").Append(p[^1]));
    }
}
