namespace BelraFen.Core.Security;

/// <summary>
/// The facts about the connected client that identity decisions turn on; keeping it a plain value means the decision logic is
/// testable without touching the operating system.
/// </summary>
/// <param name="ProcessId">The client's process id.</param>
/// <param name="GroupSids">The SIDs named in the client's token.</param>
public readonly record struct ClientToken(int ProcessId, IReadOnlyCollection<string> GroupSids);
