using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.Session;

namespace BelraFen.Host.Windows;

/// <summary>
/// The machine's Remote Desktop flag, and a loopback listener of the service's own beside the
/// machine's RDP-Tcp.
/// </summary>
/// <remarks>
/// The listener is a WinStation of its own: a copy of RDP-Tcp's settings under another name, on
/// another port, presenting a self-signed certificate the service made and so can pin by
/// thumbprint. Whether it is up is read from the port itself, not from the registry write.
/// </remarks>
internal sealed class WindowsRdpListener(ISystemLog log) : IRdpListener
{
    private const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string WinStationsKey = TerminalServerKey + @"\WinStations";
    private const string TemplateWinStation = "RDP-Tcp";

    // SYSTEM and administrators own the key; Remote Desktop Services, which runs as NETWORK SERVICE,
    // must read it to present the certificate.
    private const string KeySddl = "O:SYG:SYD:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;NS)";

    /// <summary>How long a new listener gets to start accepting.</summary>
    private static readonly TimeSpan ListenerWait = TimeSpan.FromSeconds(10);

    public bool MachineRemoteDesktopEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(TerminalServerKey);
        // A missing key, a missing value or a non-integer value all read as disabled; only 0 means
        // enabled.
        return key?.GetValue("fDenyTSConnections") is int deny && deny == 0;
    }

    public void SetMachineRemoteDesktop(bool enabled)
    {
        using var key = Registry.LocalMachine.CreateSubKey(TerminalServerKey);
        key.SetValue("fDenyTSConnections", enabled ? 0 : 1, RegistryValueKind.DWord);
        log.Log("info", $"Remote Desktop {(enabled ? "enabled" : "disabled")} for the machine");
    }

    public bool EnsureListener(int port, out string certificateThumbprint)
    {
        var name = ListenerName(port);
        using (var winStations = Registry.LocalMachine.OpenSubKey(WinStationsKey, writable: true))
        using (var template = winStations?.OpenSubKey(TemplateWinStation))
        {
            if (winStations is null || template is null)
            {
                throw new SessionOpenException("no_rdp_tcp", "this machine has no RDP-Tcp listener to copy the settings of.");
            }

            // The certificate is obtained first so its thumbprint can be written into the new
            // WinStation.
            certificateThumbprint = Certificate(name);
            using var listener = winStations.CreateSubKey(name);
            foreach (var value in template.GetValueNames())
            {
                // Values are copied unexpanded with their original kinds, so expandable strings
                // keep their environment references.
                listener.SetValue(value, template.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!, template.GetValueKind(value));
            }
            // Port and certificate are written after the copy so they override RDP-Tcp's own
            // values.
            listener.SetValue("PortNumber", port, RegistryValueKind.DWord);
            // The hex thumbprint becomes the 20 raw bytes of its SHA-1 hash.
            listener.SetValue("SSLCertificateSHA1Hash", Convert.FromHexString(certificateThumbprint), RegistryValueKind.Binary);
        }

        var ready = new TcpPortProbe().IsListening(RemoteDesktop.LoopbackHost, port, ListenerWait);
        log.Log(ready ? "info" : "warn", $"listener {name} {(ready ? "accepts" : "does not accept")} connections on port {port}");
        if (!ready)
        {
            // A listener that never accepted is removed, so no dead WinStation stays configured.
            RemoveListener(port);
        }
        return ready;
    }

    public void RemoveListener(int port)
    {
        // Deleting a missing key is not an error, so removal can be repeated.
        Registry.LocalMachine.DeleteSubKeyTree(WinStationsKey + @"\" + ListenerName(port), throwOnMissingSubKey: false);
        log.Log("info", $"removed listener {ListenerName(port)}");
    }

    private static string ListenerName(int port) => "BelraFen-" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The thumbprint of the listener's certificate in LocalMachine\My, made the first time: a
    /// self-signed server certificate whose machine key Remote Desktop Services may read.
    /// </summary>
    private static string Certificate(string name)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // A certificate already made for this name is reused even if expired, since `validOnly` is
        // false.
        var existing = store.Certificates.Find(X509FindType.FindBySubjectName, name, validOnly: false);
        if (existing.Count > 0)
        {
            return existing[0].Thumbprint;
        }

        var descriptor = new RawSecurityDescriptor(KeySddl);
        var descriptorBytes = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(descriptorBytes, 0);
        using var key = CngKey.Create(CngAlgorithm.Rsa, name, new CngKeyCreationParameters
        {
            KeyCreationOptions = CngKeyCreationOptions.MachineKey | CngKeyCreationOptions.OverwriteExistingKey,
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            Parameters =
            {
                new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None),
                // DACL_SECURITY_INFORMATION
                new CngProperty("Security Descr", descriptorBytes, (CngPropertyOptions)4),
            },
        });
        using var rsa = new RSACng(key);
        var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The server-authentication extended key usage.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], critical: false));
        // Valid from a day back, so a slightly behind clock still accepts it, and for five years.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        store.Add(certificate);
        return certificate.Thumbprint;
    }
}
