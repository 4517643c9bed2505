namespace BelraFen.Core.Protocol;

/// <summary>
/// The control operations, with their wire codes. Existing codes never change.
/// </summary>
public enum Op
{
    /// <summary>
    /// Explicit values keep each code fixed when members are added or reordered.
    /// </summary>
    Hello = 0,
    Status = 1,
    PrepareAccount = 2,
    OpenSession = 3,
    Launch = 4,
    RunStatus = 5,
    Wait = 6,
    Terminate = 7,
    CloseSession = 8,
    ReleaseAccount = 9,
    ReapOrphans = 10,
    Logs = 11,
}
