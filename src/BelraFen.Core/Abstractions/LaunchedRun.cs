namespace BelraFen.Core.Abstractions;

/// <param name="AccountVariablesLeftOut">
/// Account-bearing environment keys the child would have inherited and did not.
/// </param>
public sealed record LaunchedRun(int Pid, IReadOnlyList<string> AccountVariablesLeftOut);
