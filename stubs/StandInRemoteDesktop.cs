// Stand-in for Remote Desktop Services' listeners and for the RDP clients (mstsc, FreeRDP). The
// listener really listens on RemoteDesktop.LoopbackHost with a self-signed certificate; the client
// really connects and checks that certificate's thumbprint over TLS, then signs the account in
// against the stand-in machine file instead of speaking RDP, which creates a ready session.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.Session;

namespace BelraFen.Host.StandIn;

internal sealed class StandInListener(MachineFile machine, ISystemLog log) : IRdpListener
{
    private static readonly TimeSpan ListenerWait = TimeSpan.FromSeconds(10);

    // The listeners this process stands up; the machine file records them for every process.
    private static readonly ConcurrentDictionary<int, Listening> Running = new();

    public bool MachineRemoteDesktopEnabled() => machine.Read(state => state.RemoteDesktopEnabled);

    public void SetMachineRemoteDesktop(bool enabled) => machine.Update(state => state.RemoteDesktopEnabled = enabled);

    public bool EnsureListener(int port, out string certificateThumbprint)
    {
        certificateThumbprint = "";
        Listening listening;
        try
        {
            listening = Running.GetOrAdd(port, Listening.Start);
        }
        catch (SocketException error)
        {
            log.Log("warn", $"no listener on port {port}: {error.Message}");
            return false;
        }
        var thumbprint = certificateThumbprint = listening.Certificate.Thumbprint;
        machine.Update(state => state.Listeners[port] = thumbprint);
        return new TcpPortProbe().IsListening(RemoteDesktop.LoopbackHost, port, ListenerWait);
    }

    public void RemoveListener(int port)
    {
        if (Running.TryRemove(port, out var listening))
            listening.Stop();
        machine.Update(state => state.Listeners.Remove(port));
    }

    /// <summary>A TCP listener that answers each connection with a TLS handshake and nothing else.</summary>
    private sealed class Listening
    {
        private readonly TcpListener _socket;

        private Listening(int port)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=BelraFen-" + port, key, HashAlgorithmName.SHA256);
            Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            _socket = new TcpListener(IPAddress.Parse(RemoteDesktop.LoopbackHost), port);
            _socket.Start();
            _ = Task.Run(Accept);
        }

        public X509Certificate2 Certificate { get; }

        public static Listening Start(int port) => new(port);

        public void Stop() => _socket.Stop();

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _socket.AcceptTcpClientAsync();
                }
                catch (Exception error) when (error is SocketException or ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(async () =>
                {
                    using var _ = client;
                    using var tls = new SslStream(client.GetStream());
                    try
                    {
                        await tls.AuthenticateAsServerAsync(Certificate);
                    }
                    catch (Exception error) when (error is IOException or AuthenticationException)
                    {
                        // A port probe connects and leaves without a handshake.
                    }
                });
            }
        }
    }
}

/// <summary>The client runs in this process, so the host pid an attempt reports is this process's.</summary>
internal sealed class StandInClient(MachineFile machine, ISystemLog log) : IRemoteDesktopClient
{
    /// <summary>FreeRDP is what a machine other than Windows can host.</summary>
    public bool CanHost(RdpClient client) => client == RdpClient.FreeRdp;

    /// <summary>
    /// settings is ignored, so every client connects the same way. Of the attempt, only the port is
    /// used, and the client is only logged.
    /// </summary>
    public int Connect(RdpAttempt attempt, string account, string password, string certificateThumbprint, RdpConnectionSettings settings)
    {
        var address = $"{RemoteDesktop.LoopbackHost}:{attempt.Port}";
        try
        {
            using var tcp = new TcpClient();
            tcp.Connect(RemoteDesktop.LoopbackHost, attempt.Port);
            using var tls = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) =>
                certificate is not null && string.Equals(certificate.GetCertHashString(), certificateThumbprint, StringComparison.OrdinalIgnoreCase));
            tls.AuthenticateAsClient(RemoteDesktop.LoopbackHost);
        }
        catch (SocketException)
        {
            throw new SessionOpenException("connect_failed", $"nothing answered on {address}.");
        }
        catch (AuthenticationException)
        {
            throw new SessionOpenException("certificate_mismatch", $"the listener on {address} presented a certificate other than the pinned one.");
        }

        var sessionId = machine.Update(state =>
        {
            var found = state.AccountOf(account);
            if (!state.RemoteDesktopEnabled)
                throw new SessionOpenException("logon_failed", "Remote Desktop is turned off on this machine.");
            if (found is null || found.Password != password)
                throw new SessionOpenException("logon_failed", "the user name or password is incorrect.");
            if (found.Disabled)
                throw new SessionOpenException("logon_failed", "the account is disabled.");
            // Only members of Remote Desktop Users get in here. On Windows, the default Remote
            // Desktop logon right also admits Administrators.
            if (!found.Groups.Contains(StandInAccounts.RemoteDesktopUsers))
                throw new SessionOpenException("logon_failed", "the account is not allowed to sign in through Remote Desktop Services.");

            var session = state.Sessions.FirstOrDefault(session => session.User == account);
            if (session is null)
            {
                session = new Session { Id = state.Sessions.Select(other => other.Id).Append(1).Max() + 1, User = account };
                state.Sessions.Add(session);
            }
            session.Active = true;
            session.Unlocked = true;
            session.ShellReady = true;
            return session.Id;
        });
        log.Log("info", $"{attempt.Client} signed {account} in to session {sessionId} through {address}");
        return Environment.ProcessId;
    }

    public void Disconnect(string account) => machine.Update(state =>
    {
        foreach (var session in state.Sessions.Where(session => session.User == account))
            session.Active = false;
    });
}
