using BelraFen.Core.Policy;

namespace BelraFen.Core.Abstractions;

/// <summary>
/// Work that must run inside the account itself, against the account's own hive,
/// never the service's.
/// </summary>
public interface IAccountSession
{
    /// <summary>Reads one registry value from the account's loaded hive.</summary>
    RegistryReading Read(string key, string name);

    /// <summary>Writes one value, creating the key.</summary>
    void Write(PolicyValue value);

    /// <summary>Whether the user's screen saver is active; null when it cannot be told.</summary>
    bool? ScreenSaverActive();

    /// <summary>Turns the user's screen saver off.</summary>
    void TurnScreenSaverOff();
}
