/*
 * Answers chat completion requests with no model behind them: the last user message's words come
 * back as streamed chunks. Unlike OpenAI's service, it checks no Authorization key and turns away
 * any request without "stream": true with a 400.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace VelocityPDF.Stubs;

/// <summary>
/// A stand-in for an OpenAI-compatible chat service, the AI service that AiProxy streams from.
/// POST /v1/chat/completions with "stream": true answers as server-sent events: the last user
/// message streamed back a word at a time, then "data: [DONE]". No model is behind it.
/// </summary>
public sealed class ChatStub : IDisposable
{
    private readonly HttpListener _listener = new();

    public ChatStub(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Answer(c);
        }
    }

    private static async Task Answer(HttpListenerContext c)
    {
        var res = c.Response;
        try
        {
            if (c.Request.HttpMethod != "POST" || c.Request.Url?.AbsolutePath != "/v1/chat/completions")
            {
                await Reply(res, 404, "no such endpoint");
                return;
            }
            JsonNode? body;
            using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
            {
                try { body = JsonNode.Parse(await reader.ReadToEndAsync()); }
                catch (Exception) { body = null; }
            }
            if (body?["stream"]?.GetValue<bool>() != true)
            {
                await Reply(res, 400, "only streamed answers are served");
                return;
            }
            string said = (string?)(body["messages"] as JsonArray)?
                .LastOrDefault(m => (string?)m?["role"] == "user")?["content"] ?? "";
            res.StatusCode = 200;
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            var output = res.OutputStream;
            string model = (string?)body["model"] ?? "stand-in";
            foreach (string word in said.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Chunks here carry no id or created field and none ends with a finish_reason, all
                // of which OpenAI's chunks include.
                var chunk = new JsonObject
                {
                    ["object"] = "chat.completion.chunk", ["model"] = model,
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0, ["delta"] = new JsonObject { ["content"] = word + " " },
                    }),
                };
                await output.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk.ToJsonString() + "\n\n"));
                await output.FlushAsync();
            }
            await output.WriteAsync("data: [DONE]\n\n"u8.ToArray());
            res.Close();
        }
        catch (Exception)
        {
            // The caller went away while it was being answered.
            res.Abort();
        }
    }

    private static async Task Reply(HttpListenerResponse res, int status, string error)
    {
        res.StatusCode = status;
        res.ContentType = "application/json";
        await res.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
            new JsonObject { ["error"] = new JsonObject { ["message"] = error } }.ToJsonString()));
        res.Close();
    }

    public void Dispose() => _listener.Close();
}
