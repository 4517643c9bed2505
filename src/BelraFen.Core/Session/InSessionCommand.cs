using BelraFen.Core.Policy;

namespace BelraFen.Core.Session;

/// <summary>The outcome of <see cref="InSessionCommand.Parse"/>: the helper mode it named and the result file beside it, or why the
/// command line does not say that.</summary>
/// <param name="Mode">One of <see cref="InSessionCommand.Modes"/> when the command line was accepted; empty otherwise.</param>
/// <param name="ResultPath">The helper's absolute result file when the command line was accepted; empty otherwise.</param>
/// <param name="Error">Empty when the command line was accepted; otherwise why it was refused.</param>
public sealed record InSessionArguments(string Mode, string ResultPath, string Error)
{
    /// <summary>Whether the command line said a helper mode and where its result will go.</summary>
    public bool Ok => Error.Length == 0;
}

/// <summary>The command line the agent gives a helper when it puts one into the session.</summary>
/// <remarks>
/// One shape for every helper, so there is one thing to get right and <see cref="Parse"/> is the only place a helper re-reads its
/// own command line.
/// </remarks>
public static class InSessionCommand
{
    /// <summary>The mode that answers the self-check.</summary>
    public const string SelfCheckMode = "selfcheck";

    /// <summary>The mode that runs the session's policy.</summary>
    public const string SessionPolicyMode = "session-policy";

    /// <summary>The file name of the helper's executable.</summary>
    public const string ExecutableName = "BelraFen.exe";

    /// <summary>The file a helper always writes its answer into, placed beside the executable.</summary>
    public const string ResultFileName = "result.json";

    /// <summary>What the helper exits with when its command line does not name one of the helper modes above and a result
    /// file.</summary>
    public const int UsageExitCode = 2;

    /// <summary>How the helper's command line is written.</summary>
    public const string Usage = "usage: BelraFen.exe <selfcheck|session-policy> <absolute path to result.json>";

    /// <summary>Every helper mode the plugin knows, so the agent can be told what it was given when it is not one of these.</summary>
    public static IReadOnlyList<string> Modes { get; } = [SelfCheckMode, SessionPolicyMode];

    /// <summary>
    /// The command line the agent gives the helper for <paramref name="mode"/>, as an argument vector: the executable, the mode,
    /// then the result file, which sits in the executable's own directory and is always named <see cref="ResultFileName"/>.
    /// </summary>
    /// <param name="directory">The absolute directory that holds the helper and its result file.</param>
    /// <param name="mode">One of <see cref="Modes"/>.</param>
    public static IReadOnlyList<string> Argv(string directory, string mode)
    {
        if (!Modes.Contains(mode, StringComparer.Ordinal)) throw new ArgumentException($"'{mode}' is not a helper mode", nameof(mode));
        if (!LaunchPlanner.IsAbsolute(directory)) throw new ArgumentException("a helper's directory is an absolute Windows path", nameof(directory));
        return [Join(directory, ExecutableName), mode, Join(directory, ResultFileName)];
    }

    /// <summary>The absolute path of the named file directly inside the given absolute directory, for the command line the agent gives
    /// a helper and the file it writes back afterwards: exactly one separator between them, whichever the directory's own trailing one
    /// happened to be.</summary>
    public static string Join(string directory, string name) => directory.TrimEnd('\\', '/') + '\\' + name;

    /// <summary>
    /// Reads the helper's own command line.
    /// </summary>
    /// <remarks>
    /// Refuses anything that is not one of <see cref="Modes"/> followed by exactly one argument — the result file — rather than
    /// ignoring what it does not recognise, because an ignored argument is how a helper acts on part of what it was given and quietly
    /// not the rest.
    /// </remarks>
    public static InSessionArguments Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 0) return Refuse("no mode was given");
        string mode = args[0];
        if (!Modes.Contains(mode, StringComparer.Ordinal)) return Refuse($"'{mode}' is not a helper mode");
        if (args.Count != 2) return Refuse($"{mode} takes exactly one argument, the result file, and was given {args.Count - 1}");
        string resultPath = args[1];
        if (!LaunchPlanner.IsAbsolute(resultPath)) return Refuse("the result file must be an absolute path");
        if (!string.Equals(FileName(resultPath), ResultFileName, StringComparison.OrdinalIgnoreCase))
            return Refuse($"the result file must be named {ResultFileName}");
        return new InSessionArguments(mode, resultPath, "");
    }

    /// <summary>The part of an absolute path after its last separator, spelled either way: what a path names is the same whichever
    /// direction a separator leans.</summary>
    private static string FileName(string path)
    {
        int separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        return separator < 0 ? path : path[(separator + 1)..];
    }

    private static InSessionArguments Refuse(string why) => new(
        "", "",
        $"{Usage} ({why})");
}
