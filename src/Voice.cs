/*
 * Provides offline speech to text by downloading a command-line transcription engine and a model
 * into per-user storage, checking each against a SHA-256 checksum, then running the engine as a
 * child process. Transcribe fails with a message until Setup has left the engine executable and at
 * least one model on disk. Setup and Status report to the page through JSON objects handed to a
 * post callback, while Transcribe returns its reply. Fetch serves both downloads and skips any
 * file that already matches its checksum.
 */
namespace VelocityPDF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>Offline speech to text using whisper.cpp, with no cloud service. The model and CPU runtime download on demand to per-user storage.</summary>
static class Voice
{
    const string BinUrl = "https://github.com/ggml-org/whisper.cpp/releases/download/b5454/whisper-bin-x64.zip";
    /// <summary>
    /// Lowercase hex, because Hash lowercases its output before the plain string comparison.
    /// </summary>
    const string BinSha = "6ba69e3482d7826214f90a6a9c84ca07782aec1e1d0c6a7c30c994fd5d816ccb";
    // Model name to download URL, checksum and size in mb.
    static readonly Dictionary<string, (string Url, string Sha, int Mb)> Models = new() {
        ["base"] = ("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base-q8_0.bin", "c577b9a86e7e048a0b7eada054f4dd79a56bbfa911fbdacf900ac5b567cbb7d9", 78),
        ["small"] = ("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small-q8_0.bin", "49c8fb02b65e6049d5fa6c04f81f53b867b5ec9540406812c643f177317f779f", 252),
    };
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelocityPDF", "voice");
    static string ModelPath(string m) => Path.Combine(Dir, "ggml-" + m + "-q8_0.bin");
    /// <summary>
    /// Read on every access, so it sees files extracted moments earlier. The search is recursive,
    /// so the executable is found at any depth under bin.
    /// </summary>
    static string? Exe => Directory.Exists(Path.Combine(Dir, "bin")) ? Directory.GetFiles(Path.Combine(Dir, "bin"), "whisper-cli.exe", SearchOption.AllDirectories).FirstOrDefault() : null;
    /// <summary>
    /// When both models exist, small wins over base.
    /// </summary>
    static string? BestModel => new[] { "small", "base" }.FirstOrDefault(m => File.Exists(ModelPath(m)));

    /// <summary>Capability report for the settings toggle.</summary>
    public static JsonObject Status() => new() {
        ["type"] = "voiceStatus",
        ["ready"] = Exe != null && BestModel != null,
        ["model"] = BestModel,
        ["models"] = new JsonObject { ["base"] = Models["base"].Mb, ["small"] = Models["small"].Mb },
    };

    /// <summary>
    /// Streams the file into the hash, so a model of hundreds of MB is never held in memory at
    /// once.
    /// </summary>
    static string Hash(string f)
    {
        using var fs = File.OpenRead(f);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    static async Task Fetch(string url, string sha, string dest, string what, Action<JsonObject> post)
    {
        // A file at dest that fails the check, such as a truncated or altered copy, is downloaded
        // again.
        if (File.Exists(dest) && Hash(dest) == sha) return;
        // The body goes to a .part file, and dest is replaced only after verification, so dest
        // never holds unchecked data.
        var tmp = dest + ".part";
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();
        // With no Content-Length header, total is 0 and every progress message carries pct -1.
        var total = res.Content.Headers.ContentLength ?? 0;
        await using (var src = await res.Content.ReadAsStreamAsync())
        await using (var fs = File.Create(tmp))
        {
            var buf = new byte[65536];
            long got = 0; var last = -1;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n));
                got += n;
                var p = total > 0 ? (int)(got * 100 / total) : -1;
                // A message is posted only when the whole percent changes. For example, 39 MB of
                // 78 MB gives pct 50, and the next post comes at 51. With pct stuck at -1, only
                // the first chunk posts.
                if (p != last) { last = p; post(new JsonObject { ["type"] = "voiceProgress", ["what"] = what, ["pct"] = p, ["mb"] = Math.Round(got / 1048576.0, 1) }); }
            }
        }
        if (Hash(tmp) != sha) { File.Delete(tmp); throw new InvalidOperationException("The " + what + " download did not match its published checksum, so it was not used."); }
        // Overwrite is needed because a dest that failed the check at the top is still there.
        File.Move(tmp, dest, true);
    }

    /// <summary>Download and verify the engine and the chosen model once. Progress posts as voiceProgress and the capability report is refreshed when done.</summary>
    public static async Task Setup(string? model, Action<JsonObject> post)
    {
        // Errors are not thrown to the caller. They are posted as a Status object with ready set
        // to false and the exception message.
        try
        {
            if (model == null || !Models.ContainsKey(model)) model = "base";
            Directory.CreateDirectory(Dir);
            if (Exe == null)
            {
                var zip = Path.Combine(Dir, "whisper-bin-x64.zip");
                await Fetch(BinUrl, BinSha, zip, "speech engine", post);
                var bin = Path.Combine(Dir, "bin");
                // An old bin folder is removed first, because ExtractToDirectory throws when a
                // file it extracts already exists.
                if (Directory.Exists(bin)) Directory.Delete(bin, true);
                ZipFile.ExtractToDirectory(zip, bin);
                File.Delete(zip);
                // Exe is read again so that an archive without the executable is reported.
                if (Exe == null) throw new InvalidOperationException("The speech engine package did not contain whisper-cli.exe.");
            }
            var (u, s, _) = Models[model];
            await Fetch(u, s, ModelPath(model), "speech model", post);
            post(Status());
        }
        catch (Exception ex) { var st = Status(); st["ready"] = false; st["error"] = ex.Message; post(st); }
    }

    /// <summary>Transcribe one recording the page sent as base64 WAV, with a 3 minute ceiling.</summary>
    public static async Task<JsonObject> Transcribe(JsonNode m)
    {
        // Echoes the request id so the page can pair replies with recordings. It is null when
        // absent.
        var reply = new JsonObject { ["type"] = "transcribed", ["id"] = (string?)m["id"] };
        string? wav = null, outBase = null;
        try
        {
            var exe = Exe; var model = BestModel;
            if (exe == null || model == null) throw new InvalidOperationException("Voice typing is not set up yet.");
            var tmp = Path.GetTempPath();
            // A GUID in the name keeps overlapping transcriptions from sharing temp files.
            var stamp = "velocitypdf-voice-" + Guid.NewGuid().ToString("N");
            outBase = Path.Combine(tmp, stamp);
            wav = outBase + ".wav";
            // A missing data field becomes null, and the decode then throws, which returns as an
            // error reply.
            await File.WriteAllBytesAsync(wav, Convert.FromBase64String((string?)m["data"]!));
            // Only two or three lowercase letters or auto pass. For example, "en" stays, while
            // "EN" or "en-US" becomes auto.
            var lang = (string?)m["lang"]; if (string.IsNullOrWhiteSpace(lang) || !Regex.IsMatch(lang, "^[a-z]{2,3}$|^auto$")) lang = "auto";
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe)! };
            // Thread count is cores minus one, clamped to 1..8. That gives 1 core → 1, 4 → 3, 16 →
            // 8.
            foreach (var a in new[] { "-m", ModelPath(model), "-f", wav, "-l", lang, "-nt", "-np", "-otxt", "-of", outBase, "-t", Math.Clamp(Environment.ProcessorCount - 1, 1, 8).ToString() })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Both pipes are drained before waiting, so a full output buffer cannot stall the
            // engine.
            var errTask = p.StandardError.ReadToEndAsync();
            var outTask = p.StandardOutput.ReadToEndAsync();
            // The wait runs on the thread pool so the caller is not blocked. After 180000 ms,
            // three minutes, the process tree is killed.
            if (!await Task.Run(() => p.WaitForExit(180000))) { try { p.Kill(true); } catch { } throw new TimeoutException("Speech recognition took too long."); }
            var err = await errTask; await outTask;
            if (p.ExitCode != 0) throw new InvalidOperationException("Speech recognition failed: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim());
            // The -otxt and -of flags make the engine write outBase.txt. If that file is missing,
            // the text is empty.
            var txt = File.Exists(outBase + ".txt") ? await File.ReadAllTextAsync(outBase + ".txt") : "";
            reply["text"] = Regex.Replace(txt, "\\s+", " ").Trim();
            // The detected language is read from the engine's stderr log.
            var det = Regex.Match(err, "auto-detected language: (\\w+)");
            if (det.Success) reply["lang"] = det.Groups[1].Value;
            reply["model"] = model;
        }
        catch (Exception ex) { reply["error"] = ex.Message; }
        finally
        {
            // Delete failures are swallowed so cleanup never replaces the reply.
            foreach (var f in new[] { wav, outBase == null ? null : outBase + ".txt" }) { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }
        }
        return reply;
    }
}
