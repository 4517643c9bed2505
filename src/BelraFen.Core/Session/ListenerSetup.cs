using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.State;

namespace BelraFen.Core.Session;

/// <summary>
/// The one-time machine changes behind becoming an RDP client: turn Remote Desktop on, and stand up a loopback listener with its
/// certificate — both recorded in the service state so uninstall has a list to undo from.
/// </summary>
public static class ListenerSetup
{
    /// <summary>Records whether Remote Desktop was on before turning it on, once, and turns it on whenever it is off; returns the state
    /// as it now reads.</summary>
    public static ServiceState EnsureRemoteDesktopOn(IRdpListener listener, IServiceStateStore state)
    {
        ServiceState current = state.Load();
        if (current.PriorRemoteDesktopRecorded)
        {
            if (!listener.MachineRemoteDesktopEnabled()) listener.SetMachineRemoteDesktop(true);
            return current;
        }
        bool alreadyOn = listener.MachineRemoteDesktopEnabled();
        current = current with { PriorRemoteDesktopRecorded = true, PriorRemoteDesktopEnabled = alreadyOn };
        state.Save(current);
        if (!alreadyOn) listener.SetMachineRemoteDesktop(true);
        return current;
    }

    /// <summary>What <see cref="Ensure"/> hands back: the port the listener answers on and the certificate it presents there, so the
    /// caller can pin it by thumbprint.</summary>
    public readonly record struct Ready(int Port, string Thumbprint);

    /// <summary>
    /// Turns Remote Desktop on for the machine, stands up a loopback listener with its certificate, and leaves the pair recorded for
    /// uninstall.
    /// </summary>
    /// <remarks>
    /// A port already recorded is used again; otherwise each alternate port other than the well-known one is tried in turn. The
    /// prior Remote Desktop setting is recorded before it is changed, and the listener's port once it is standing.
    /// </remarks>
    public static Ready Ensure(IRdpListener listener, IServiceStateStore state)
    {
        ServiceState current = EnsureRemoteDesktopOn(listener, state);

        IEnumerable<int> ports = current.ListenerPort != 0
            ? [current.ListenerPort]
            : [.. RemoteDesktop.AlternatePorts.Where(port => port != RemoteDesktop.DefaultPort)];
        foreach (int port in ports)
        {
            if (listener.EnsureListener(port, out string thumbprint))
            {
                state.Save(current with { ListenerPort = port, PriorRemoteDesktopRecorded = true });
                return new Ready(port, thumbprint);
            }
        }
        throw new SessionOpenException(
            "no_listener",
            "could not stand up a loopback Remote Desktop listener on any alternate port.");
    }
}
