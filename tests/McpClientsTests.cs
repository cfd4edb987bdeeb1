/*
 * Tests McpClients, which reports the apps it knows and writes this program's MCP server into an
 * app's settings file under a home folder chosen by VELOCITYPDF_TESTHOME. A JSON settings file
 * keeps its other servers and gets a backup of its exact earlier text. A TOML file gets a single
 * table, even after two adds. A file whose content is not the expected object is left untouched
 * and reported in the returned message.
 */
using System.Text.Json.Nodes;

namespace VelocityPDF.Tests;

/// <summary>The "Your apps" card, under a home folder of the test's own (VELOCITYPDF_TESTHOME).</summary>
public class McpClientsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets an empty temporary home of its
    /// own.
    /// </summary>
    readonly string _home = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The variable is process-wide and is set before any McpClients call in the test.
    /// </summary>
    public McpClientsTests() => Environment.SetEnvironmentVariable("VELOCITYPDF_TESTHOME", _home);

    /// <summary>
    /// Single throws when the id is missing or appears twice in Info's apps.
    /// </summary>
    JsonObject App(string id) => McpClients.Info()["apps"]!.AsArray().Single(a => (string?)a!["id"] == id)!.AsObject();

    [Fact]
    public void AJsonAppIsConnectedBesideItsOtherServersWithABackup()
    {
        Assert.False((bool)App("cursor")["installed"]!);
        string file = Path.Combine(_home, ".cursor", "mcp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The existing file has a comment and a trailing comma, so the reader must accept more
        // than strict JSON.
        string before = "{ // mine\n \"mcpServers\": { \"other\": { \"command\": \"x\" } }, }";
        File.WriteAllText(file, before);
        Assert.Equal((true, false), ((bool)App("cursor")["installed"]!, (bool)App("cursor")["connected"]!));

        // A null return means the add worked; a string is the message for the user.
        Assert.Null(McpClients.Add("cursor"));
        var servers = JsonNode.Parse(File.ReadAllText(file))!["mcpServers"]!;
        Assert.Equal("x", (string?)servers["other"]!["command"]);
        Assert.Equal((string?)McpClients.Info()["exe"], (string?)servers[McpClients.ServerName]!["command"]);
        Assert.Equal("--mcp", (string?)servers[McpClients.ServerName]!["args"]![0]);
        // The backup holds the text exactly as it was, comment and trailing comma included.
        Assert.Equal(before, File.ReadAllText(file + ".before-velocity-pdf.bak"));
        Assert.True((bool)App("cursor")["connected"]!);
    }

    [Fact]
    public void CodexGetsOneTomlTable()
    {
        string file = Path.Combine(_home, ".codex", "config.toml");
        Assert.Null(McpClients.Add("codex"));
        // The second add must replace the table rather than append another, because the whole file
        // is checked from start to end.
        Assert.Null(McpClients.Add("codex"));
        string text = File.ReadAllText(file);
        Assert.StartsWith("[mcp_servers.velocity-pdf]\ncommand = \"", text);
        Assert.EndsWith("\"\nargs = [\"--mcp\"]\n", text);
        // The file did not exist before, so there was nothing to back up.
        Assert.False(File.Exists(file + ".before-velocity-pdf.bak"));
    }

    [Fact]
    public void AFileThatCantBeReadIsLeftAsItIs()
    {
        string file = Path.Combine(_home, ".lmstudio", "mcp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // This is valid JSON, but it is an array where an object is expected.
        File.WriteAllText(file, "[1, 2]");
        Assert.Equal("LM Studio's settings file could not be read, so it was left as it is:\n" + file,
            McpClients.Add("lmstudio"));
        Assert.Equal("[1, 2]", File.ReadAllText(file));
        Assert.False(File.Exists(file + ".before-velocity-pdf.bak"));
    }
}
