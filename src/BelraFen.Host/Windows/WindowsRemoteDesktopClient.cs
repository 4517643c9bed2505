using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

/// <summary>
/// One Remote Desktop client process per attempt, signing the account in against the loopback
/// listener.
/// </summary>
/// <remarks>
/// The password never reaches a command line: FreeRDP reads it from its standard input, and mstsc
/// finds it as a TERMSRV credential that lives only as long as the attempt. The listener's
/// certificate is trusted by its thumbprint alone.
/// </remarks>
internal sealed class WindowsRemoteDesktopClient(ISystemLog log) : IRemoteDesktopClient
{
    /// <summary>
    /// Keyed by account name, ignoring case, so "Alice" and "alice" share one attempt and a later
    /// Connect replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Attempt> _attempts = new(StringComparer.OrdinalIgnoreCase);

    private static string System32 => Environment.GetFolderPath(Environment.SpecialFolder.System);

    private static string FreeRdpPath => Path.Combine(AppContext.BaseDirectory, "wfreerdp.exe");

    /// <summary>
    /// mstsc needs both the executable and its ActiveX control in System32, and FreeRDP must sit
    /// beside this assembly. Any other client value can never be hosted.
    /// </summary>
    public bool CanHost(RdpClient client) => client switch
    {
        RdpClient.Mstscax => File.Exists(Path.Combine(System32, "mstsc.exe")) && File.Exists(Path.Combine(System32, "mstscax.dll")),
        RdpClient.FreeRdp => File.Exists(FreeRdpPath),
        _ => false,
    };

    public int Connect(RdpAttempt attempt, string account, string password, string certificateThumbprint, RdpConnectionSettings settings)
    {
        // One client per account: the previous attempt's process, .rdp file and credential are all
        // removed before the new client starts.
        Disconnect(account);
        // Invariant culture keeps the port free of group separators, so port 3390 gives the
        // loopback host followed by ":3390".
        var address = RemoteDesktop.LoopbackHost + ":" + attempt.Port.ToString(CultureInfo.InvariantCulture);
        var started = attempt.Client == RdpClient.FreeRdp
            ? StartFreeRdp(address, account, password, certificateThumbprint, settings)
            : StartMstsc(address, account, password, certificateThumbprint, settings);
        _attempts[account] = started;
        log.Log("info", $"{attempt.Client} started for {account} against {address} as pid {started.Process.Id}");
        return started.Process.Id;
    }

    public void Disconnect(string account)
    {
        // TryRemove makes the teardown run once, even when two callers disconnect the same account
        // at the same time.
        if (!_attempts.TryRemove(account, out var attempt))
        {
            return;
        }
        try
        {
            if (!attempt.Process.HasExited)
            {
                // The whole tree is killed so that processes the client started go with it.
                attempt.Process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            // Gone already is what was asked for.
        }
        attempt.Process.Dispose();
        if (attempt.RdpFile is not null)
        {
            File.Delete(attempt.RdpFile);
        }
        if (attempt.CredentialTarget is not null)
        {
            NativeMethods.CredDelete(attempt.CredentialTarget, NativeMethods.CredTypeDomainPassword, 0);
        }
    }

    private static Attempt StartFreeRdp(string address, string account, string password, string thumbprint, RdpConnectionSettings settings)
    {
        var start = new ProcessStartInfo(FreeRdpPath) { UseShellExecute = false, RedirectStandardInput = true };
        start.ArgumentList.Add("/v:" + address);
        start.ArgumentList.Add("/u:" + account);
        start.ArgumentList.Add("/from-stdin");
        start.ArgumentList.Add("/cert:fingerprint:sha1:" + thumbprint.ToLowerInvariant());
        if (settings.RequireNetworkLevelAuthentication)
        {
            start.ArgumentList.Add("/sec:nla");
        }
        if (settings.SuppressOutputOff)
        {
            start.ArgumentList.Add("-suppress-output");
        }

        var process = Start(start, "FreeRDP");
        // One line is written and stdin is then closed, so FreeRDP reaches end of input after the
        // password and the password never appears among the arguments.
        process.StandardInput.WriteLine(password);
        process.StandardInput.Close();
        return new Attempt(process, null, null);
    }

    private static Attempt StartMstsc(string address, string account, string password, string thumbprint, RdpConnectionSettings settings)
    {
        var target = "TERMSRV/" + RemoteDesktop.LoopbackHost;
        var secret = Marshal.StringToHGlobalUni(password);
        try
        {
            var credential = new NativeMethods.Credential
            {
                Type = NativeMethods.CredTypeDomainPassword,
                TargetName = target,
                CredentialBlob = secret,
                CredentialBlobSize = (uint)(password.Length * sizeof(char)),
                Persist = NativeMethods.CredPersistSession,
                UserName = Environment.MachineName + "\\" + account,
            };
            if (!NativeMethods.CredWrite(ref credential, 0))
            {
                throw new SessionOpenException("client_credential", $"could not hand mstsc the account's credential (win error {Marshal.GetLastWin32Error()}).");
            }
        }
        finally
        {
            // The unmanaged copy of the password is zeroed whether or not CredWrite succeeded.
            Marshal.ZeroFreeGlobalAllocUnicode(secret);
        }

        // mstsc trusts a server whose certificate hash it has on record for that address.
        using (var server = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Terminal Server Client\Servers\" + address))
        {
            // A 40-character hex thumbprint becomes 20 bytes here. Non-hex input throws
            // FormatException.
            server.SetValue("CertHash", Convert.FromHexString(thumbprint), RegistryValueKind.Binary);
            server.SetValue("UsernameHint", account, RegistryValueKind.String);
        }

        // A fresh name per attempt, so concurrent attempts never share a file. Disconnect deletes
        // it.
        var file = Path.Combine(Path.GetTempPath(), "belrafen-" + Guid.NewGuid().ToString("N") + ".rdp");
        var lines = new StringBuilder()
            .AppendLine("full address:s:" + address)
            .AppendLine("username:s:" + Environment.MachineName + "\\" + account)
            .AppendLine("prompt for credentials:i:0")
            .AppendLine("authentication level:i:2")
            .AppendLine("enablecredsspsupport:i:" + (settings.RequireNetworkLevelAuthentication ? "1" : "0"))
            .AppendLine("use redirection server name:i:" + (settings.RedirectionOff ? "0" : "1"))
            .AppendLine("redirectclipboard:i:0")
            .AppendLine("redirectprinters:i:0")
            .AppendLine("drivestoredirect:s:");
        File.WriteAllText(file, lines.ToString());

        var start = new ProcessStartInfo(Path.Combine(System32, "mstsc.exe")) { UseShellExecute = false };
        start.ArgumentList.Add(file);
        try
        {
            // Only a failed start is undone here. Once the client has started, the file and the
            // credential belong to the Attempt, and Disconnect removes them.
            return new Attempt(Start(start, "mstsc"), file, target);
        }
        catch (SessionOpenException)
        {
            File.Delete(file);
            NativeMethods.CredDelete(target, NativeMethods.CredTypeDomainPassword, 0);
            throw;
        }
    }

    private static Process Start(ProcessStartInfo start, string client)
    {
        try
        {
            return Process.Start(start)
                ?? throw new SessionOpenException("client_start", $"{client} did not start.");
        }
        catch (Win32Exception error)
        {
            throw new SessionOpenException("client_start", $"{client} did not start ({error.Message}).");
        }
    }

    private sealed record Attempt(Process Process, string? RdpFile, string? CredentialTarget);
}
