namespace BelraFen.Core.Abstractions;

/// <summary>What we can still tell, about a run, after its host process is gone.</summary>
public readonly record struct RunStatus(bool Running, int? ExitCode);
