using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelocityPDF;

/// <summary>
/// The "Your apps" card: every Windows app we know how to connect to VelocityPDF, where its settings
/// live, and whether it is already connected. Before a settings file is changed, a backup copy of it
/// is kept next to it.
/// </summary>
internal static class McpClients
{
    public const string ServerName = "velocity-pdf";

    private static string Exe =>
        // A Store install is started through its App Execution Alias in
        // %LOCALAPPDATA%\Microsoft\WindowsApps\VelocityPDF.exe. A loose install has no
        // alias, so it uses its own path.
        StoreAlias() ?? Environment.ProcessPath ?? "VelocityPDF.exe";

    private static string? StoreAlias()
    {
        if (!StoreLicence.IsPackaged()) return null;
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "VelocityPDF.exe");
        return File.Exists(path) ? path : null;
    }
    /// <summary>
    /// A non-empty value redirects Home, Roaming and Local. Exe and the package check are not
    /// redirected.
    /// </summary>
    private static string? TestHome =>
        Environment.GetEnvironmentVariable("VELOCITYPDF_TESTHOME") is { Length: > 0 } home ? home : null;
    private static string Home => TestHome ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static string Roaming => TestHome is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
        : Path.Combine(TestHome, "AppData", "Roaming");
    private static string Local => TestHome is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        : Path.Combine(TestHome, "AppData", "Local");

    private static IEnumerable<Target> Targets()
    {
        /* The Microsoft Store build of Claude keeps its settings under
           Packages\Claude_<family>\LocalCache\Roaming\Claude. If such a package is found,
           that copy is used; otherwise the usual Roaming\Claude file. */
        string packages = Path.Combine(Local, "Packages");
        string? storeClaude = Directory.Exists(packages)
            ? Directory.GetDirectories(packages, "Claude_*").FirstOrDefault()
            : null;
        string claudeFile = storeClaude is not null
            ? Path.Combine(storeClaude, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json")
            : Path.Combine(Roaming, "Claude", "claude_desktop_config.json");
        yield return new("claude", "Claude Desktop", claudeFile, "mcpServers", false, new[] {
            Path.Combine(Roaming, "Claude"),
            Path.Combine(Local, "AnthropicClaude"),
            storeClaude ?? "",
        });

        yield return new("lmstudio", "LM Studio", Path.Combine(Home, ".lmstudio", "mcp.json"), "mcpServers", false, new[]
        {
            Path.Combine(Home, ".lmstudio"),
        });

        yield return new(
            "codex",
            "ChatGPT desktop (Codex)",
            Path.Combine(Home, ".codex", "config.toml"),
            "mcp_servers",
            Toml: true,
            new[] { Path.Combine(Home, ".codex") });

        yield return new("cursor", "Cursor", Path.Combine(Home, ".cursor", "mcp.json"), "mcpServers", false, new[]
        {
            Path.Combine(Home, ".cursor"),
        });

        yield return new("vscode", "VS Code", Path.Combine(Roaming, "Code", "User", "mcp.json"), "servers", false,
            new[] { Path.Combine(Roaming, "Code") });
    }

    private record Target(string Id, string Name, string File, string Key, bool Toml, string[] Signs);

    private static bool Connected(Target t)
    {
        try
        {
            // A plain text search: any mention of the name anywhere in the file counts as
            // connected.
            return File.Exists(t.File) && File.ReadAllText(t.File).Contains(ServerName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Everything the page needs in one go: ready-made settings for each app, and the detected list.</summary>
    public static JsonObject Info()
    {
        var apps = new JsonArray();
        foreach (var t in Targets())
            apps.Add(new JsonObject
            {
                ["id"] = t.Id,
                ["name"] = t.Name,
                ["file"] = t.File,
                ["installed"] = t.Signs.Any(s => s.Length > 0 && Directory.Exists(s)),
                ["connected"] = Connected(t),
            });
        string exe = Exe;
        /* The Claude Code command line that registers the server. */
        string claudeLine = $"claude mcp add --transport stdio --scope user {ServerName} -- \"{exe}\" --mcp";
        return new JsonObject
        {
            ["exe"] = exe,
            ["apps"] = apps,
            ["claudeCode"] = claudeLine,
            /* Settings text to paste by hand: the stdio server started with --mcp. */
            ["json"] = new JsonObject
            {
                ["mcpServers"] = new JsonObject
                {
                    [ServerName] = new JsonObject
                    {
                        ["command"] = exe,
                        ["args"] = new JsonArray { "--mcp" },
                    },
                },
            }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
        };
    }

    /// <summary>Connect one app. Null on success; otherwise a sentence that says what went wrong.</summary>
    public static string? Add(string id)
    {
        var t = Targets().FirstOrDefault(x => x.Id == id);
        if (t is null) return "Unknown app.";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(t.File)!);
            bool existed = File.Exists(t.File);
            string text = existed ? File.ReadAllText(t.File) : "";
            string next;
            if (t.Toml)
            {
                // Only this exact table header counts as already connected. When it is found,
                // nothing is written and no backup is made.
                if (text.Contains($"[mcp_servers.{ServerName}]")) return null; /* Already connected. */
                // Backslashes are escaped before quotes, so the backslashes added for quotes are
                // not doubled again; C:\a becomes C:\\a.
                string esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // A blank line separates the new table from existing text, and an empty file gets
                // no leading blank lines.
                next = text.TrimEnd()
                       + (text.Length > 0 ? "\n\n" : "")
                       + $"[mcp_servers.{ServerName}]\ncommand = \"{esc(Exe)}\"\nargs = [\"--mcp\"]\n";
            }
            else
            {
                JsonObject doc;
                try
                {
                    // Comments and trailing commas are accepted when reading but are not written
                    // back. An empty file or a literal null starts a fresh object. A root that is
                    // not an object throws and gets the "could not be read" reply.
                    doc = text.Trim().Length > 0
                        ? JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })?.AsObject()
                          ?? new JsonObject()
                        : new JsonObject();
                }
                catch
                {
                    return t.Name + "'s settings file could not be read, so it was left as it is:\n" + t.File;
                }
                // A missing key, or one that holds something other than an object, is replaced by
                // an empty server map.
                if (doc[t.Key] is not JsonObject servers) doc[t.Key] = servers = new JsonObject();
                var entry = new JsonObject();
                if (t.Id == "vscode") entry["type"] = "stdio";
                entry["command"] = Exe;
                entry["args"] = new JsonArray { "--mcp" };
                // Any existing entry under this name is replaced, so connecting twice leaves one
                // entry.
                servers[ServerName] = entry;
                next = doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }
            // Only the latest copy is kept: each connect overwrites the backup with the file as it
            // stood just before this change. A file that did not exist gets no backup.
            if (existed) File.Copy(t.File, t.File + ".before-velocity-pdf.bak", overwrite: true);
            // The new text goes to a side file first and is then moved over the original, so a
            // write that fails part way leaves the settings file as it was.
            string tmp = t.File + ".velocity-tmp";
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(tmp, next, new UTF8Encoding(false));
            File.Move(tmp, t.File, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            return "Could not change " + t.Name + "'s settings: " + ex.Message;
        }
    }
}
