/*
 * Joins Mcp.RunAsync, the MCP server on standard input and output, to an AgentPipe whose handler
 * stands where the window would answer tool calls. The first test feeds a whole session as
 * JSON-RPC lines through swapped Console streams, then checks each answer by id and the requests
 * the pipe's handler saw. The second test connects two clients at once through Ask, whose handler
 * holds both until both have arrived, then stops the pipe and starts a new one under the same
 * name. Each AgentPipe must be stopped and its ServeAsync awaited before a test ends.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace VelocityPDF.Tests;

/// <summary>
/// The MCP server and the window's pipe, joined as the program joins them, with a call of the
/// test's own in RunAgentCall's place.
/// </summary>
public class McpTests
{
    /// <summary>
    /// A fresh VELOCITYPDF_PIPE value per test instance, which the tests expect AgentPipe.Name and
    /// the MCP server to take up.
    /// </summary>
    public McpTests() =>
        Environment.SetEnvironmentVariable("VELOCITYPDF_PIPE", "vpdf-test-" + Guid.NewGuid().ToString("N")[..12]);

    /// <summary>
    /// Sends one request as one line and reads one line back; AutoFlush sends the line before the
    /// read, or both ends could wait forever.
    /// </summary>
    static async Task<JsonObject> Ask(JsonObject request)
    {
        using var pipe = new NamedPipeClientStream(".", AgentPipe.Name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(request.ToJsonString());
        return JsonNode.Parse((await reader.ReadLineAsync())!)!.AsObject();
    }

    [Fact]
    public async Task AnMcpSessionReachesTheWindowThroughThePipe()
    {
        var seen = new List<JsonObject>();
        // The lock is there because the handler may be called from different threads; read_text
        // gets one page, and any other tool gets an error object.
        var pipe = new AgentPipe(req =>
        {
            lock (seen) seen.Add(req);
            return Task.FromResult<JsonNode>((string?)req["tool"] == "read_text"
                ? new JsonObject { ["pages"] = new JsonArray("Page one") }
                : new JsonObject { ["error"] = "No document is open." });
        });
        var serving = Task.Run(pipe.ServeAsync);
        // Six lines but only five answers are expected, because the notification has no id and
        // gets no reply.
        string input = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26","clientInfo":{"name":"Claude"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"read_text","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"save_as","arguments":{"path":"C:\\a.pdf"}}}""",
            """{"jsonrpc":"2.0","id":5,"method":"resources/list"}""") + "\n";
        var output = new StringWriter();
        // The console streams are put back in finally even if RunAsync times out, and Stop lets
        // ServeAsync return.
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        // RunAsync is expected to return once the input is used up.
        try { await Mcp.RunAsync().WaitAsync(TimeSpan.FromSeconds(30)); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); pipe.Stop(); }
        await serving.WaitAsync(TimeSpan.FromSeconds(10));

        // ToDictionary throws if two answers share an id, so a duplicate reply fails the test.
        var answers = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonNode.Parse(l)!).ToDictionary(a => (int)a["id"]!);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, answers.Keys.Order());
        var init = answers[1]["result"]!;
        Assert.Equal(("2025-03-26", "velocity-pdf"), ((string?)init["protocolVersion"], (string?)init["serverInfo"]!["name"]));
        Assert.NotNull(init["capabilities"]!["tools"]);
        Assert.Equal(new[] { "open_file", "read_text", "web_page_to_pdf", "save_as" },
            answers[2]["result"]!["tools"]!.AsArray().Select(t => (string?)t!["name"]));

        Assert.False((bool)answers[3]["result"]!["isError"]!, answers[3].ToJsonString());
        // A successful tool result carries the handler's JSON as a string in its first text item.
        Assert.Equal("Page one", (string?)JsonNode.Parse((string)answers[3]["result"]!["content"]![0]!["text"]!)!["pages"]![0]);
        // An error object from the window becomes a tool result with isError set and its text, not
        // a JSON-RPC error; only the unknown method, id 5, gets -32601.
        Assert.True((bool)answers[4]["result"]!["isError"]!);
        Assert.Equal("No document is open.", (string?)answers[4]["result"]!["content"]![0]!["text"]);
        Assert.Equal(-32601, (int)answers[5]["error"]!["code"]!);

        var saved = seen.Single(r => (string?)r["tool"] == "save_as");
        // The request passed to the window names the client from initialize's clientInfo and
        // carries the call's arguments as they were sent.
        Assert.Equal(("Claude", @"C:\a.pdf"), ((string?)saved["from"], (string?)saved["args"]!["path"]));
    }

    [Fact]
    public async Task ThePipeServesTwoCallersAtOnceAndStopFreesTheName()
    {
        var both = new TaskCompletionSource();
        int arrived = 0;
        // Each call waits until both have arrived, so the test passes only if the pipe handles two
        // connections at the same time; one at a time would hang until the ten-second limit.
        var first = new AgentPipe(async req =>
        {
            // Interlocked because the two handlers may run at once; only the second arrival
            // completes the source.
            if (Interlocked.Increment(ref arrived) == 2) both.SetResult();
            // Neither is answered before the other has arrived.
            await both.Task;
            return new JsonObject { ["echo"] = (string?)req["id"] };
        });
        var serving = Task.Run(first.ServeAsync);
        var answers = await Task.WhenAll(Ask(new JsonObject { ["id"] = "a" }), Ask(new JsonObject { ["id"] = "b" }))
            .WaitAsync(TimeSpan.FromSeconds(10));
        // Task.WhenAll gives results in the order the tasks were passed, whichever finished first.
        Assert.Equal(new[] { "a", "b" }, answers.Select(a => (string?)a["echo"]));

        first.Stop();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        // A new AgentPipe under the same name must serve, which it can only do once the first has
        // freed the name.
        var second = new AgentPipe(req => Task.FromResult<JsonNode>(new JsonObject { ["by"] = "second" }));
        serving = Task.Run(second.ServeAsync);
        Assert.Equal("second", (string?)(await Ask(new JsonObject { ["id"] = "c" }))["by"]);
        second.Stop();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
