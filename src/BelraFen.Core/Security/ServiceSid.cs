using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BelraFen.Core.Security;

/// <summary>
/// Derivation of the per-service SID for a service running as <c>NT SERVICE\&lt;ServiceName&gt;</c>: the <c>S-1-5-80</c> prefix
/// followed by five <c>UInt32</c>s read from <c>SHA1(UTF16LE(uppercase(ServiceName)))</c>. Given a name, the identity can be computed
/// locally and named in an SDDL without the Service Control Manager and without admin rights.
/// </summary>
public static class ServiceSid
{
    public static string FromServiceName(string serviceName)
    {
        ArgumentException.ThrowIfNullOrEmpty(serviceName);
        byte[] hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        string[] parts = new string[5];
        for (int i = 0; i < 5; i++)
        {
            uint value = BitConverter.ToUInt32(hash, i * 4);
            parts[i] = value.ToString(CultureInfo.InvariantCulture);
        }
        return "S-1-5-80-" + string.Join('-', parts);
    }
}
