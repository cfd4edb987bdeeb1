using System.Net;
using System.Net.Sockets;

namespace VelocityPDF.Tests;

static class Local
{
    /// <summary>A port on this machine that nothing listens on just now.</summary>
    public static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }
}
