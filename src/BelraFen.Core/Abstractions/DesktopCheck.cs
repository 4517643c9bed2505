namespace BelraFen.Core.Abstractions;

/// <summary>A readback of rendered UI -- an element count, not a pixel analysis.</summary>
public readonly record struct DesktopCheck(bool Ran, bool Rendered, int Elements, string Detail)
{
    /// <summary>The probe cannot run here. Skipped, never reported as a pass.</summary>
    public static DesktopCheck DidNotRun(string reason) => new(false, false, 0, reason);
}
