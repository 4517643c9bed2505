namespace BelraFen.Core.Protocol;

/// <summary>
/// Versions are compatible only when exactly equal, so changing Current rejects every other
/// version.
/// </summary>
public static class ProtocolVersion
{
    /// <summary>This build's protocol version (<c>protocol/ipc.md</c>).</summary>
    public const int Current = 1;

    /// <summary>The well-known control-pipe name the detect protocol values.</summary>
    public const string ControlPipeName = "belrafen";

    /// <summary>The exactly-equal rule.</summary>
    public static bool CanSpeak(int theirs) => theirs == Current;
}
