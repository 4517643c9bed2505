using System.Net;
using System.Net.Sockets;
using BelraFen.Core.Abstractions;

namespace BelraFen.Core.Session;

/// <summary>
/// Probes a port at the TCP layer — <c>connect</c> and nothing else: a refused or timed-out connection means nothing is behind that
/// port, there is no byte-level handshake to complete.
/// </summary>
/// <remarks>
/// The socket is disposed here, deterministically, on every path out.
/// </remarks>
public sealed class TcpPortProbe : IPortProbe
{
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    public bool IsListening(string host, int port, TimeSpan within)
    {
        // The host is an address, never a name to resolve, so one that does not parse is not one to go and look up.
        if (!IPAddress.TryParse(host, out IPAddress? address)) return false;
        DateTime ends = DateTime.UtcNow + within;
        while (true)
        {
            if (TryConnect(address, port)) return true;
            TimeSpan left = ends - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return false;
            Thread.Sleep(left < Pause ? left : Pause);
        }
    }

    private static bool TryConnect(IPAddress address, int port)
    {
        try
        {
            using Socket socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            using CancellationTokenSource attempt = new(AttemptTimeout);
            socket.ConnectAsync(new IPEndPoint(address, port), attempt.Token).AsTask().GetAwaiter().GetResult();
            return socket.Connected;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
