namespace BelraFen.Core.Removal;

/// <summary>Thrown when a tree removal is refused.</summary>
public sealed class TreeRemovalException : Exception
{
    public TreeRemovalException(string message) : base(message) { }
}

/// <summary>What one removal is asked to do: the root to remove and the names to keep beneath it.</summary>
public sealed record RemoveTreeRequest(string Root, IReadOnlySet<string> Keep)
{
    /// <summary>The mode this command is launched with.</summary>
    public const string Mode = "remove-tree";

    /// <summary>The exit code when the command line could not be read.</summary>
    public const int UsageExitCode = 2;

    /// <summary>The exit code when the tree is still there afterwards.</summary>
    public const int LeftoversExitCode = 1;

    /// <summary>Parses the agent's arguments: an optional <c>--keep &lt;name&gt;</c> repeated any number of times, then exactly one
    /// root. A different option, a missing <c>--keep</c> operand or a second root is an error, not a reading of anything else.</summary>
    public static (RemoveTreeRequest? Request, string Problem) Parse(IReadOnlyList<string> args)
    {
        string? rootGiven = null;
        HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i];
            if (string.Equals(arg, "--keep", StringComparison.Ordinal))
            {
                if (i + 1 >= args.Count) return (null, "--keep needs a name");
                string named = args[++i];
                string? nameProblem = WindowsPath.ComponentProblem(named);
                if (nameProblem is not null)
                {
                    // A bad name is refused rather than ignored: a keep that quietly did nothing would look like one that worked.
                    return (null, $"--keep {named}: {nameProblem}");
                }
                keep.Add(named);
            }
            else if (arg.StartsWith("--", StringComparison.Ordinal)) return (null, $"unknown option {arg}");
            else if (rootGiven is not null) return (null, "name one root");
            else rootGiven = arg;
        }
        return rootGiven is null
            ? (null, $"usage: BelraFen.exe {Mode} <root> [--keep <name>]...")
            : (new RemoveTreeRequest(rootGiven, keep), "");
    }

    /// <summary>Why <see cref="Root"/> must not be removed at all, or <see langword="null"/> when that is not the problem.</summary>
    /// <remarks>
    /// A drive root, anything inside the Windows directory and anything that holds one of the protected paths are refused.
    /// </remarks>
    public string? Refusal(string windowsDirectory, IEnumerable<string> protectedPaths)
    {
        if (!WindowsPath.TryParse(Root, out WindowsPath root, out string problem)) return problem;
        if (root.Components.Count == 0) return "is a drive root";
        if (WindowsPath.TryParse(windowsDirectory, out WindowsPath winDir, out _) && winDir.Contains(root)) return "is inside the Windows directory";
        foreach (string protectedPath in protectedPaths)
        {
            if (!WindowsPath.TryParse(protectedPath, out WindowsPath held, out _) || !root.Contains(held)) continue;
            return string.Equals(root.Text, held.Text, StringComparison.OrdinalIgnoreCase)
                ? "is a folder Windows or its users depend on"
                : $"holds {held.Text}, which Windows or its users depend on";
        }
        return null;
    }
}
