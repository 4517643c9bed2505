namespace BelraFen.Core.Probe;

/// <summary>One pairing-probe step: what was tried, whether it succeeded, and why — never hidden.</summary>
/// <param name="Name">The step's name within its phase, e.g. <c>"request"</c>, <c>"result"</c>.</param>
/// <param name="Ok">Whether the step succeeded.</param>
/// <param name="Detail">What happened; never a credential.</param>
/// <param name="Warning">True when a failure, recorded for the log, does not fail the probe.</param>
public readonly record struct ProbeStep(string Name, bool Ok, string Detail, bool Warning = false);

/// <summary>The probe's whole result, steps in their real order.</summary>
/// <param name="Steps">Every step that was attempted, in order.</param>
public sealed record ProbeReport(IReadOnlyList<ProbeStep> Steps)
{
    /// <summary>True when at least one step ran and every one of them succeeded or failed as a warning only.</summary>
    public bool Passed => Steps.Count > 0 && Steps.All(step => step.Ok || step.Warning);

    /// <summary>True when some failure was recorded but did not fail the probe.</summary>
    public bool Warned => Steps.Any(step => step.Warning);
}
