using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace VelocityPDF;

/// <summary>
/// The running window's end of the connection AI apps use: a named pipe open to this user only,
/// which `VelocityPDF.exe --mcp` (Mcp.cs) connects to. Each request is one line of JSON,
/// {id, tool, args, from}, and gets back one line: what the window's call returned for it.
/// Several callers are served at once, each on its own connection.
/// </summary>
internal sealed class AgentPipe
{
    /// <summary>
    /// VELOCITYPDF_PIPE when it is set, so a self-test never meets the copy the person at this PC
    /// is using; otherwise one name for this user.
    /// </summary>
    public static string Name =>
        Environment.GetEnvironmentVariable("VELOCITYPDF_PIPE") is { Length: > 0 } name
            ? name : "VelocityPDF-agents-" + Environment.UserName;

    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly Func<JsonObject, Task<JsonNode>> _call;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The instance waiting for the next caller and those answering one: while any is open the
    /// name stays taken, so Stop closes them all.
    /// </summary>
    private readonly HashSet<NamedPipeServerStream> _open = [];

    public AgentPipe(Func<JsonObject, Task<JsonNode>> call) => _call = call;

    /// <summary>
    /// Serves until Stop. Another copy that already serves the name keeps it, and this one ends
    /// with the error.
    /// </summary>
    public async Task ServeAsync()
    {
        string name = Name;
        var pipe = Listen(name, PipeOptions.FirstPipeInstance);
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                Close(pipe);
                return;
            }
            // The next caller's instance is there before this one is answered, so the name is
            // never without one; on Linux the last instance to close takes the name with it.
            var caller = pipe;
            pipe = Listen(name, PipeOptions.None);
            _ = Answer(caller);
        }
    }

    private NamedPipeServerStream Listen(string name, PipeOptions first)
    {
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | first);
        lock (_open) _open.Add(pipe);
        return pipe;
    }

    private async Task Answer(NamedPipeServerStream pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
            using var writer = new StreamWriter(pipe, Utf8, 4096, leaveOpen: true) { NewLine = "\n", AutoFlush = true };
            string line;
            while ((line = await reader.ReadLineAsync(_stop.Token)) != null)
            {
                JsonNode answer;
                try { answer = await _call(JsonNode.Parse(line)!.AsObject()); }
                catch (Exception ex) { answer = new JsonObject { ["error"] = ex.Message }; }
                await writer.WriteLineAsync(answer.ToJsonString());
            }
        }
        catch (Exception) { /* the caller went away, or the listener stopped */ }
        finally { Close(pipe); }
    }

    private void Close(NamedPipeServerStream pipe)
    {
        lock (_open) _open.Remove(pipe);
        pipe.Dispose();
    }

    /// <summary>Ends the listener, so a copy that starts next can take the name.</summary>
    public void Stop()
    {
        _stop.Cancel();
        lock (_open)
            foreach (var pipe in _open) pipe.Dispose();
    }
}
