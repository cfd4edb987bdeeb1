// The stand-ins for the servers Eldano PDF talks to that can't be had on this machine (see
// README.md). Each listens on 127.0.0.1 only, at the port it is given.
using VelocityPDF.Stubs;

IDisposable? server = args switch
{
    ["chat", var port] when int.TryParse(port, out int p) => new ChatStub(p),
    ["pki", var port, var folder, .. var rest] when int.TryParse(port, out int p) && rest.Length <= 1 =>
        new PkiStub(p, folder, rest.Length == 1 ? rest[0] : "stand-in"),
    _ => null,
};
if (server == null)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs -- chat PORT");
    Console.Error.WriteLine("       dotnet run --project stubs -- pki PORT FOLDER [PFX-PASSWORD]");
    return 2;
}
Console.WriteLine($"listening on http://127.0.0.1:{args[1]}/");
await Task.Delay(Timeout.Infinite);
return 0;
