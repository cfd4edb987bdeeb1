/*
 * Runs the updater's check, download and launch steps against a fake fetch that serves one signed
 * manifest and one random installer. The test also supplies the installer's version, the signature
 * reader and the launcher. Each refusal is expected as an UpdateError whose message the test
 * compares. The launcher only records the file name and arguments it was given.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelocityPDF.Tests;

/// <summary>
/// Check, Download and Run against a fetch, keys, version and signature readers and a launcher
/// of the test's own, as MainWindow.TestUpdate hands in its own.
/// </summary>
public class UpdaterTests
{
    const string Setup = "https://eldano.com/velocity-pdf/download/VelocityPDF-Setup-0.9.0.exe";
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly byte[] _installer = RandomNumberGenerator.GetBytes(4096);
    readonly List<string> _launched = new();

    /// <summary>
    /// Changes are applied before signing, so a changed manifest still carries a valid signature
    /// and only the intended check fails; sign false leaves the signature out.
    /// </summary>
    JsonObject Manifest(Action<JsonObject>? change = null, bool sign = true)
    {
        var man = new JsonObject
        {
            ["version"] = "0.9.0", ["url"] = Setup,
            ["sha256"] = Convert.ToHexString(SHA256.HashData(_installer)).ToLowerInvariant(),
            ["size"] = _installer.Length, ["notes"] = "Faster saving (test)", ["product"] = "pdf",
        };
        change?.Invoke(man);
        // The signed message is a fixed ASCII prefix ending in NUL, followed by
        // Updater.SignedBytes of the manifest, signed with SHA-256 as raw r and s values.
        if (sign) man["signature"] = Convert.ToBase64String(_key.SignData(
            Encoding.ASCII.GetBytes("VELOCITY-PDF-UPDATE-JSON\0").Concat(Updater.SignedBytes(man)).ToArray(),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return man;
    }

    /// <summary>
    /// CurrentVersion 0.8.0 is below the offered 0.9.0, so Check finds an offer unless a test
    /// changes the manifest's version.
    /// </summary>
    Updater NewUpdater(JsonObject man, string installerSays = "0.9.0", int others = 0) => new()
    {
        CurrentVersion = "0.8.0",
        Keys = [_key],
        Fetch = (url, limit) => url == Updater.ManifestUrl
            ? Task.FromResult<byte[]?>(Encoding.UTF8.GetBytes(man.ToJsonString()))
            : url == Setup ? Task.FromResult<byte[]?>(_installer)
            : throw new HttpRequestException("not found (test)"),
        ReadVersion = _ => installerSays,
        ReadSignature = _ => ("NotSigned", null),
        Launch = (exe, args) => _launched.Add(Path.GetFileName(exe) + " " + string.Join(" ", args)),
        OtherWindows = () => others,
    };

    /// <summary>"none" when nothing newer is offered, "ran" once launched, else the refusal.</summary>
    static async Task<string> Outcome(Updater u)
    {
        try
        {
            if (await u.Check() == null) return "none";
            string path = await u.Download();
            // The download folder is removed whether Run succeeds or throws.
            try { u.Run(); return "ran"; }
            finally { Updater.RemoveFolder(Path.GetDirectoryName(path)!); }
        }
        catch (UpdateError e) { return e.Message; }
    }

    [Fact]
    public async Task AGoodManifestDownloadsAndLaunches()
    {
        var u = NewUpdater(Manifest());
        var offer = await u.Check();
        Assert.Equal(("0.9.0", "Faster saving (test)"), (offer!.Version, offer.Notes));
        string path = await u.Download();
        Assert.Equal(_installer, File.ReadAllBytes(path));
        // Run returns the installer arguments it launched with.
        Assert.Equal(new[] { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RELAUNCH=1" }, u.Run());
        Assert.Equal(new[] { "VelocityPDF-Setup-0.9.0.exe /SILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1" }, _launched);
        Updater.RemoveFolder(Path.GetDirectoryName(path)!);
    }

    [Fact]
    public async Task EachRefusalSaysWhy()
    {
        var tampered = Manifest();
        // Changed after signing, so the signature no longer matches.
        tampered["version"] = "0.9.1";
        Assert.Equal(Updater.NotSigned, await Outcome(NewUpdater(Manifest(sign: false))));
        Assert.Equal(Updater.NotSigned, await Outcome(NewUpdater(tampered)));
        Assert.Equal(Updater.NotPdf, await Outcome(NewUpdater(Manifest(m => m["product"] = "dm"))));
        Assert.Equal("The update's download address isn't secure (not https), so Eldano PDF ignored it.",
            await Outcome(NewUpdater(Manifest(m => m["url"] = "http://eldano.com/velocity-pdf/download/x.exe"))));
        Assert.Equal(Updater.NotOurHost,
            await Outcome(NewUpdater(Manifest(m => m["url"] = "https://eldano.com.example.net/x.exe"))));
        Assert.Equal("The update's checksum did not match, so it was not installed.",
            await Outcome(NewUpdater(Manifest(m => m["sha256"] = new string('a', 64)))));
        Assert.Equal("The update didn't download completely, so it was not installed. Please try again.",
            await Outcome(NewUpdater(Manifest(m => m["size"] = _installer.Length + 1))));
        Assert.Equal("The downloaded installer is version 0.8.9, not 0.9.0 as offered, so it was not installed.",
            await Outcome(NewUpdater(Manifest(), installerSays: "0.8.9")));
        // An offer no newer than the current version is not a refusal; Check simply returns
        // nothing.
        Assert.Equal("none", await Outcome(NewUpdater(Manifest(m => m["version"] = "0.8.0"))));
        Assert.Equal("Another Eldano PDF window is open. Close it (save your work there first), then install the update.",
            await Outcome(NewUpdater(Manifest(), others: 1)));
        // None of the refused attempts reached the launcher.
        Assert.Empty(_launched);
    }
}
