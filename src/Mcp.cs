using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace VelocityPDF;

/// <summary>
/// The Model Context Protocol server an AI app starts as `VelocityPDF.exe --mcp`: JSON-RPC 2.0 on
/// standard input and output, one message a line. Every tool call is handed to the running
/// window through AgentPipe, and the page carries it out.
/// </summary>
internal static class Mcp
{
    /// <summary>The tools, as tools/list gives them; their arguments are handed on unchanged.</summary>
    private static readonly (string Name, string Description, string? Arg, string? ArgText)[] Tools =
    [
        ("open_file", "Open a PDF, or a file Eldano PDF turns into a PDF (Word, Excel, PowerPoint, " +
            "a web page, text or a picture), in the Eldano PDF window.", "path", "The file's full path."),
        ("read_text", "The text of the document open in Eldano PDF, page by page.", null, null),
        ("web_page_to_pdf", "Make a PDF of a web page and open it in Eldano PDF.", "url",
            "The web page's address (http or https)."),
        ("save_as", "Save the document open in Eldano PDF to a path.", "path",
            "The full path to save to."),
    ];

    /// <summary>
    /// A window started for a call gets this long to start listening, as long as its page may
    /// take to be ready.
    /// </summary>
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(60);
    private static readonly object StartLock = new();
    private static DateTime _started = DateTime.MinValue;

    public static async Task RunAsync()
    {
        var output = Console.Out;
        var writing = new SemaphoreSlim(1);
        var calls = new List<Task>();
        string from = "An AI app";
        async Task Send(JsonObject message)
        {
            await writing.WaitAsync();
            try { await output.WriteAsync(message.ToJsonString() + "\n"); await output.FlushAsync(); }
            finally { writing.Release(); }
        }
        string? line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            if (line.Trim().Length == 0) continue;
            JsonObject m;
            try { m = JsonNode.Parse(line)!.AsObject(); }
            catch (Exception)
            {
                await Send(Error(null, -32700, "Parse error"));
                continue;
            }
            var id = m["id"]?.DeepClone();
            // A notification is answered by nothing.
            if (id == null) continue;
            var p = m["params"] as JsonObject;
            switch ((string?)m["method"])
            {
                case "initialize":
                    from = (string?)p?["clientInfo"]?["name"] ?? from;
                    await Send(Result(id, new JsonObject
                    {
                        ["protocolVersion"] = (string?)p?["protocolVersion"] ?? "2025-06-18",
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject
                            { ["name"] = McpClients.ServerName, ["version"] = Updater.CurrentAppVersion() },
                    }));
                    break;
                case "ping":
                    await Send(Result(id, new JsonObject()));
                    break;
                case "tools/list":
                    await Send(Result(id, new JsonObject { ["tools"] = new JsonArray(Tools.Select(t => (JsonNode)new JsonObject
                    {
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["inputSchema"] = t.Arg == null ? new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() }
                            : new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                    { [t.Arg] = new JsonObject { ["type"] = "string", ["description"] = t.ArgText } },
                                ["required"] = new JsonArray(t.Arg),
                            },
                    }).ToArray()) }));
                    break;
                case "tools/call":
                {
                    // Calls run side by side: one that keeps the page busy for minutes holds up
                    // nothing else.
                    var request = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString("N"), ["tool"] = (string?)p?["name"],
                        ["args"] = p?["arguments"]?.DeepClone() ?? new JsonObject(), ["from"] = from,
                    };
                    calls.Add(Task.Run(async () =>
                    {
                        JsonNode answer = await Call(request);
                        bool failed = answer is JsonObject o && o.ContainsKey("error");
                        string text = failed ? answer["error"]?.ToString() ?? "" : answer.ToJsonString();
                        await Send(Result(id, new JsonObject
                        {
                            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                            ["isError"] = failed,
                        }));
                    }));
                    break;
                }
                default:
                    await Send(Error(id, -32601, "Method not found"));
                    break;
            }
        }
        // The calls already asked for are still answered before the server ends.
        await Task.WhenAll(calls);
    }

    private static JsonObject Result(JsonNode id, JsonObject result) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject Error(JsonNode? id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    /// <summary>
    /// One call through the running window's pipe. With no window listening, one is started and
    /// waited for.
    /// </summary>
    private static async Task<JsonNode> Call(JsonObject request)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", AgentPipe.Name, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            if (!await Connect(pipe, TimeSpan.FromSeconds(2)))
            {
                StartWindow();
                if (!await Connect(pipe, StartWait))
                    return new JsonObject { ["error"] = "Eldano PDF did not answer. Start Eldano PDF, then try again." };
            }
            var utf8 = new UTF8Encoding(false);
            using var writer = new StreamWriter(pipe, utf8, 4096, leaveOpen: true) { NewLine = "\n", AutoFlush = true };
            using var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);
            await writer.WriteLineAsync(request.ToJsonString());
            string? answer = await reader.ReadLineAsync();
            return answer == null
                ? new JsonObject { ["error"] = "Eldano PDF closed before it answered." }
                : JsonNode.Parse(answer) ?? new JsonObject { ["error"] = "No answer." };
        }
        catch (Exception ex)
        {
            return new JsonObject { ["error"] = "Eldano PDF could not be reached: " + ex.Message };
        }
    }

    private static async Task<bool> Connect(NamedPipeClientStream pipe, TimeSpan wait)
    {
        try { await pipe.ConnectAsync((int)wait.TotalMilliseconds); return true; }
        catch (TimeoutException) { return false; }
    }

    /// <summary>
    /// Starts the window: this same program without --mcp. Calls that find no window while one is
    /// still starting wait for that one rather than starting another.
    /// </summary>
    private static void StartWindow()
    {
        lock (StartLock)
        {
            if (DateTime.UtcNow - _started < StartWait) return;
            _started = DateTime.UtcNow;
        }
        // Through the shell, so the window does not inherit the AI app's standard input and output.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "VelocityPDF.exe") { UseShellExecute = true });
    }
}
