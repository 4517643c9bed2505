namespace BelraFen.Core.Abstractions;

/// <summary>The machine-wide RDP listener and the per-machine "RDP is on" flag.</summary>
public interface IRdpListener
{
    /// <summary>Whether the machine is currently enabled for RDP at all.</summary>
    bool MachineRemoteDesktopEnabled();

    /// <summary>
    /// Makes sure the listener accepts connections on the port and reports the
    /// thumbprint of its certificate.
    /// </summary>
    /// <returns>True when the listener is ready.</returns>
    bool EnsureListener(int port, out string certificateThumbprint);

    /// <summary>Removes the listener from the port again.</summary>
    void RemoveListener(int port);

    /// <summary>Sets the machine-wide RDP-enabled flag.</summary>
    void SetMachineRemoteDesktop(bool enabled);
}
