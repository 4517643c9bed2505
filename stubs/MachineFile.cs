// Stand-in for Windows' own machine-wide records: the local accounts and their passwords, SIDs and
// groups, the LSA rights, the Remote Desktop flag, the machine policy values, the RDP listeners,
// the Terminal Services sessions and each account's HKCU values and screen saver. They are one JSON
// file under the stand-in machine's root, read and written on each call under a file lock, so the
// service, cleanup and the probe's worker all see one machine. Drive X:\a\b is the folder <root>/X/a/b.
using System.Text.Json;
using BelraFen.Core.Policy;

namespace BelraFen.Host.StandIn;

/// <summary>
/// Keeps the password as plain text and compares it directly; Windows stores only a hash of a local
/// account's password.
/// </summary>
internal sealed class MachineFile(string root)
{
    /// <summary>The stand-in machine under <c>$BELRAFEN_MACHINE</c>, or under the temp folder.</summary>
    public static MachineFile FromEnvironment() =>
        new(Environment.GetEnvironmentVariable("BELRAFEN_MACHINE") is { Length: > 0 } root
            ? Path.GetFullPath(root)
            : Path.Combine(Path.GetTempPath(), "belrafen-machine"));

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private string StatePath => Path.Combine(root, "machine.json");

    /// <summary>The folder of this machine that stands for a Windows drive path.</summary>
    public string Host(string windowsPath)
    {
        var parts = windowsPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return Path.Combine([root, parts[0].TrimEnd(':').ToUpperInvariant(), .. parts[1..]]);
    }

    public T Read<T>(Func<MachineState, T> read)
    {
        Directory.CreateDirectory(root);
        using var held = Lock();
        return read(Load());
    }

    public void Update(Action<MachineState> change) => Update(state =>
    {
        change(state);
        return 0;
    });

    /// <summary>Reads the machine, lets <paramref name="change"/> look and change, and writes it back, all under the lock.</summary>
    public T Update<T>(Func<MachineState, T> change)
    {
        Directory.CreateDirectory(root);
        using var held = Lock();
        var state = Load();
        var result = change(state);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, Options));
        return result;
    }

    private MachineState Load() => File.Exists(StatePath)
        ? JsonSerializer.Deserialize<MachineState>(File.ReadAllText(StatePath), Options) ?? new MachineState()
        : new MachineState();

    private FileStream Lock()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(Path.Combine(root, "machine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 400)
            {
                Thread.Sleep(25);
            }
        }
    }
}

internal sealed class MachineState
{
    public Dictionary<string, Account> Accounts { get; set; } = [];

    public bool RemoteDesktopEnabled { get; set; }

    /// <summary>HKLM values, by <c>key\name</c>.</summary>
    public Dictionary<string, RegistryReading> MachinePolicy { get; set; } = [];

    /// <summary>The thumbprint each listening port presents.</summary>
    public Dictionary<int, string> Listeners { get; set; } = [];

    public List<Session> Sessions { get; set; } = [];

    public int NextRid { get; set; } = 1001;

    public Account? AccountOf(string name) => Accounts.GetValueOrDefault(name.ToLowerInvariant());
}

internal sealed class Account
{
    public string Password { get; set; } = "";

    public string Sid { get; set; } = "";

    public List<string> Groups { get; set; } = [];

    public bool NetworkLogonDenied { get; set; }

    public bool Disabled { get; set; }

    /// <summary>The account's HKCU values, by <c>key\name</c>.</summary>
    public Dictionary<string, RegistryReading> UserValues { get; set; } = [];

    public bool ScreenSaverActive { get; set; } = true;
}

internal sealed class Session
{
    public int Id { get; set; }

    public string User { get; set; } = "";

    public bool Active { get; set; }

    public bool Unlocked { get; set; } = true;

    public bool ShellReady { get; set; }
}
