using BelraFen.Core.Abstractions;
using BelraFen.Core.Probe;
using BelraFen.Core.Session;

namespace BelraFen.Host.Windows;

// The qualification probe's desktop check, run through the same verified launch every other
// in-session step uses, so the probe can never take a shortcut the production path lacks.
// Bounded like everything in-session: a real reading is a screen grab and a few element reads, so
// a minute and a half is already generous.
internal sealed class WindowsProbeDesktop(InSessionHelper helpers) : IProbeDesktop
{
    public DesktopCheck Check(int sessionId)
    {
        var result = helpers.Run(
            sessionId,
            InSessionCommand.SelfCheckMode,
            "the check inside the session",
            TimeSpan.FromSeconds(90));

        var text = result.Text;
        // No text means the helper produced no result file; its problem becomes the result instead
        // of being parsed.
        return text is null
            ? DesktopCheck.DidNotRun(result.Problem)
            : SelfCheckReport.Parse(text);
    }
}
