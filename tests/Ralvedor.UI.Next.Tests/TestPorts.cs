using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvedor.UI.Next.Tests;

/// <summary>Free loopback ports for the stand-ins that a test starts.</summary>
internal static class TestPorts
{
    public static int FreeTcp()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static int FreeUdp()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>The local service's control port and the client's listen port, never equal.</summary>
    public static (int Control, int Listen) ServicePorts()
    {
        var control = FreeUdp();
        var listen = FreeUdp();
        while (listen == control)
        {
            listen = FreeUdp();
        }
        return (control, listen);
    }
}
