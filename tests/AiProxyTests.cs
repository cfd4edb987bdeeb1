/*
 * Drives AiProxy.Stream against a local ChatStub on a free port and checks the messages it posts
 * back through the callback. A streamed answer comes back as one aiStart, any number of aiData
 * chunks and a final aiEnd. A plain http address that is not on this machine is refused with a
 * single error post. Cancelling the token partway through ends the stream with an aiEnd flagged
 * cancelled.
 */
using System.Text.Json.Nodes;
using VelocityPDF.Stubs;

namespace VelocityPDF.Tests;

/// <summary>AiProxy.Stream against the chat stand-in in stubs/, on this machine.</summary>
public sealed class AiProxyTests : IDisposable
{
    readonly int _port;
    readonly ChatStub _chat;
    readonly List<JsonObject> _posts = new();

    public AiProxyTests()
    {
        // The port is picked before the stub starts, so Chat and the stub agree on it; a different
        // process could still take it in between.
        _port = Local.FreePort();
        _chat = new ChatStub(_port);
    }

    public void Dispose() => _chat.Dispose();

    /// <summary>
    /// The Authorization value carries a {{secret:ai}} placeholder, and each test passes its own
    /// lookup for it.
    /// </summary>
    JsonObject Request(string url) => new()
    {
        ["id"] = "r1", ["url"] = url, ["method"] = "POST",
        ["headers"] = new JsonObject { ["Authorization"] = "Bearer {{secret:ai}}" },
        ["body"] = new JsonObject
        {
            ["model"] = "test", ["stream"] = true,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = "what is in this PDF" }),
        }.ToJsonString(),
    };

    string Chat => $"http://127.0.0.1:{_port}/v1/chat/completions";

    [Fact]
    public async Task AStreamedAnswerArrivesAsStartDataAndEnd()
    {
        await AiProxy.Stream(Request(Chat), _ => "sk-test", _posts.Add, CancellationToken.None);
        Assert.Equal(("aiStart", 200), ((string?)_posts[0]["type"], (int)_posts[0]["status"]!));
        Assert.Equal(new JsonObject { ["type"] = "aiEnd", ["id"] = "r1" }.ToJsonString(), _posts[^1].ToJsonString());
        string data = string.Concat(_posts.Where(p => (string?)p["type"] == "aiData").Select(p => (string?)p["data"]));
        // Only lines that start "data: {" are parsed, so the closing "data: [DONE]" line is
        // skipped; l[6..] drops the six characters of "data: ".
        string said = string.Concat(data.Split('\n').Where(l => l.StartsWith("data: {"))
            .Select(l => (string?)JsonNode.Parse(l[6..])!["choices"]![0]!["delta"]!["content"]));
        // The test expects the deltas, joined, to give back the user's message followed by a
        // space.
        Assert.Equal("what is in this PDF ", said);
        Assert.EndsWith("data: [DONE]\n\n", data);
    }

    [Fact]
    public async Task APlainHttpAddressElsewhereIsRefused()
    {
        // The lookup returns null here, and the only post is the error, with no aiStart before it.
        await AiProxy.Stream(Request("http://example.com/v1/chat/completions"), _ => null, _posts.Add,
            CancellationToken.None);
        Assert.Equal("Only secure (https) services or models on this computer can be used.",
            (string?)Assert.Single(_posts)["error"]);
    }

    [Fact]
    public async Task CancellingEndsWithCancelled()
    {
        using var stop = new CancellationTokenSource();
        // The callback cancels on the first post, which is aiStart, so the next post must be the
        // aiEnd that reports the cancellation.
        await AiProxy.Stream(Request(Chat), _ => null, p => { _posts.Add(p); stop.Cancel(); }, stop.Token);
        Assert.Equal(new[] { "aiStart", "aiEnd" }, _posts.Select(p => (string?)p["type"]));
        Assert.True((bool)_posts[1]["cancelled"]!);
    }
}
