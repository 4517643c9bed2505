namespace BelraFen.Core.Probe;

/// <summary>Renders a probe for a person to read, and to act on from a script.</summary>
public static class ProbeText
{
    /// <summary>The verdict's closing line when every step passed and all of them were certain.</summary>
    public const string PassVerdict = "PASS: this PC can open a signed-in Windows session for a run.";

    /// <summary>
    /// The verdict's closing line when every step passed but some finding was a warning: the session could
    /// reach the desktop without what a warning named.
    /// </summary>
    public const string WarnedVerdict =
        "PASS, with a warning: this PC can open a signed-in Windows session for a run; its runs would go ahead without what a [warn] step above names.";

    /// <summary>The verdict's closing line when any step failed.</summary>
    public const string FailVerdict =
        "FAIL: this PC could not complete every step; see the failing step above.";

    /// <summary>
    /// One finding, as one line.
    /// </summary>
    public static string Line(ProbeStep step) =>
        $"  [{(step.Warning ? "warn" : !step.Ok ? "FAIL" : "ok  ")}] {step.Name}: {Flatten(step.Detail)}";

    /// <summary>
    /// The findings, one per line, with the closing verdict on its own line after them.
    /// </summary>
    /// <remarks>
    /// The verdict is written on a line of its own, so someone reading the text finds it at the end rather
    /// than buried inside a long detail line.
    /// </remarks>
    public static string Render(string account, ProbeReport report)
    {
        var text = new System.Text.StringBuilder();
        text.Append("Probe of ").Append(account).AppendLine(":");
        foreach (var step in report.Steps)
            text.AppendLine(Line(step));

        text.AppendLine();
        text.AppendLine(!report.Passed ? FailVerdict : report.Warned ? WarnedVerdict : PassVerdict);
        return text.ToString();
    }

    /// <summary>
    /// Collapses a finding's own line breaks, so <see cref="Line"/> is one line however many lines the
    /// finding took.
    /// </summary>
    private static string Flatten(string text) =>
        string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()));
}
