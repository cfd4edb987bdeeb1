using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace VelocityPDF;

/// <summary>
/// Native bridge for the in-app AI editor: the editor page inside the WebView2 reaches an
/// OpenAI-compatible endpoint only through this host.
/// </summary>
static class AiProxy
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    static bool Allowed(Uri u) => u.Scheme == "https" ||
        (u.Scheme == "http" && (u.IsLoopback || u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Streams an OpenAI-compatible request back to the editor page. A header value may carry a
    /// <c>{{secret:}}</c> reference instead of the key itself; the saved value is substituted here.
    /// </summary>
    public static async Task Stream(JsonNode m, Func<string, string?> secret,
        Action<JsonObject> post, CancellationToken token)
    {
        string id = (string)m!["id"]!;
        try
        {
            var url = new Uri((string)m["url"]!);
            if (!Allowed(url)) throw new InvalidOperationException(
                "Only secure (https) services or models on this computer can be used.");
            bool get = string.Equals((string?)m["method"], "GET", StringComparison.OrdinalIgnoreCase);
            using var req = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, url);
            if (!get) req.Content = new StringContent((string?)m["body"] ?? "",
                Encoding.UTF8, "application/json");
            foreach (var (name, val) in m["headers"]?.AsObject() ?? [])
            {
                string v = (string?)val ?? "";
                const string tag = "{{secret:";
                int i = v.IndexOf(tag, StringComparison.Ordinal);
                if (i >= 0)
                {
                    int j = v.IndexOf("}}", i);
                    string? s = secret(v[(i + tag.Length)..j]);
                    v = v[..i] + s + v[(j + 2)..];
                }
                if (!name.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    req.Headers.TryAddWithoutValidation(name, v);
            }
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
            post(new JsonObject { ["type"] = "aiStart", ["id"] = id, ["status"] = (int)res.StatusCode });
            await using var stream = await res.Content.ReadAsStreamAsync(token);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var batch = new StringBuilder();
            var last = DateTime.UtcNow;
            string? line;
            while ((line = await reader.ReadLineAsync(token)) is not null)
            {
                batch.Append(line).Append('\n');           // keep SSE framing for the page's parser
                if ((DateTime.UtcNow - last).TotalMilliseconds > 60 || batch.Length > 4000)
                {
                    post(new JsonObject { ["type"] = "aiData", ["id"] = id, ["data"] = batch.ToString() });
                    batch.Clear(); last = DateTime.UtcNow;
                }
            }
            if (batch.Length > 0) post(new JsonObject { ["type"] = "aiData", ["id"] = id, ["data"] = batch.ToString() });
            post(new JsonObject { ["type"] = "aiEnd", ["id"] = id });
        }
        // A user "stop" is reported as a stop rather than as an error.
        catch (OperationCanceledException)
        {
            post(new JsonObject { ["type"] = "aiEnd", ["id"] = id, ["cancelled"] = true });
        }
        catch (Exception ex)
        {
            post(new JsonObject { ["type"] = "aiEnd", ["id"] = id, ["error"] = ex.Message });
        }
    }
}
