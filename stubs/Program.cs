// The stand-ins for the servers Eldano PDF talks to that can't be had on this machine (see
// README.md). Each listens on 127.0.0.1 only, at the port it is given.
using VelocityPDF.Stubs;

if (args.Length != 2 || args[0] != "chat" || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs -- chat PORT");
    return 2;
}
using var chat = new ChatStub(port);
Console.WriteLine($"chat stand-in: http://127.0.0.1:{port}/v1/chat/completions");
await Task.Delay(Timeout.Infinite);
return 0;
