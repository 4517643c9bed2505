using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

// The signed-in account's own hive and screen saver, as the helper inside its session sees them:
// HKCU here is that account's, never the service's.
internal sealed class AccountSession : IAccountSession
{
    /// <summary>
    /// The hive is opened afresh on every call, and nothing is held between reads.
    /// </summary>
    public RegistryReading Read(string key, string name)
    {
        try
        {
            using var opened = Registry.CurrentUser.OpenSubKey(key);
            // Expandable strings come back unexpanded, and their kind falls to the other-type case
            // below.
            var value = opened?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // An absent key and an absent value both read as Missing.
            if (opened is null || value is null)
            {
                return RegistryReading.Missing;
            }
            return opened.GetValueKind(name) switch
            {
                RegistryValueKind.DWord => RegistryReading.OfDword((int)value),
                RegistryValueKind.String => RegistryReading.OfText((string)value),
                var other => RegistryReading.OfOtherType(other.ToString()),
            };
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return RegistryReading.Unreadable(error.Message);
        }
    }

    public void Write(PolicyValue value)
    {
        try
        {
            // CreateSubKey makes any missing keys along the path, so an absent key does not stop
            // the write.
            using var key = Registry.CurrentUser.CreateSubKey(value.Key);
            if (value.Kind == PolicyValueKind.Text)
            {
                key.SetValue(value.Name, value.Data, RegistryValueKind.String);
            }
            else
            {
                key.SetValue(value.Name, value.Value, RegistryValueKind.DWord);
            }
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            throw new PolicyWriteException($"writing {value.Name} under HKCU\\{value.Key} was refused ({error.Message})");
        }
    }

    /// <summary>
    /// Null means the question itself failed, which is kept apart from false, meaning the screen
    /// saver is off.
    /// </summary>
    public bool? ScreenSaverActive() =>
        NativeMethods.SystemParametersInfo(NativeMethods.SPI_GETSCREENSAVEACTIVE, 0, out int active, 0)
            ? active != 0
            : null;

    public void TurnScreenSaverOff()
    {
        // The change is written to the user's profile and broadcast, so it outlasts this call.
        if (!NativeMethods.SystemParametersInfo(NativeMethods.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero,
                NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDCHANGE))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
