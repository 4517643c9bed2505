using System.Buffers;

namespace BelraFen.Core.Removal;

/// <summary>
/// The path of a folder the host is asked to remove, reduced to the two things the decision rests
/// on: which drive it is on and the names of the folders from the drive root down.
/// </summary>
/// <remarks>
/// It parses the string rather than keeping it, because the string is where the mistakes are. A
/// check that works on the text lets through a relative path, a network location and
/// <c>C:\Users\..</c>, which Windows reads as the whole user directory.
///
/// A drive letter alone does not decide the question: <c>C:\Users\owner\</c> and
/// <c>C:\Users\somebody-else\</c> are on the same drive. So the comparison is by components.
/// Deciding it reads no files, so the answer is the same on any host and in a test.
/// </remarks>
/// <param name="Drive">The drive letter, upper-cased.</param>
/// <param name="Components">The folder names from the drive root down, none of them empty.</param>
public sealed record WindowsPath(char Drive, IReadOnlyList<string> Components)
{
    /// <summary>The characters a Windows folder name cannot hold at all.</summary>
    private static readonly SearchValues<char> Invalid = SearchValues.Create("<>:\"|?*/\\");

    /// <summary>The drive letter, upper-cased.</summary>
    public char Drive { get; init; } = Drive;

    /// <summary>The folder names from the drive root down, none of them empty.</summary>
    public IReadOnlyList<string> Components { get; init; } = Components;

    /// <summary>The path spelled with backslashes and a capital drive letter.</summary>
    public string Text => Components.Count == 0
        ? $"{Drive}:\\"
        : $"{Drive}:\\{string.Join('\\', Components)}";

    /// <summary>True when <paramref name="other"/> is this path itself or a folder inside it.</summary>
    public bool Contains(WindowsPath other)
    {
        // Both sides are upper-cased because a record built directly, not through TryParse, may
        // hold a lower-case drive.
        if (char.ToUpperInvariant(Drive) != char.ToUpperInvariant(other.Drive)) return false;
        if (other.Components.Count < Components.Count) return false;
        // Comparing whole components means C:\Users\owner contains C:\USERS\Owner\docs but not
        // C:\Users\owner2.
        for (var i = 0; i < Components.Count; i++)
            if (!string.Equals(Components[i], other.Components[i], StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    /// <summary>
    /// Reads a request's path, refusing what must never reach the filesystem.
    /// </summary>
    /// <param name="problem">Why the text was refused, phrased as the rest of that sentence. Empty on success.</param>
    public static bool TryParse(string text, out WindowsPath path, out string problem)
    {
        // An out parameter must be set before any return; callers must not use it when the result
        // is false.
        path = new WindowsPath('C', []);
        if (string.IsNullOrWhiteSpace(text)) { problem = "is empty"; return false; }
        if (text.Contains('/', StringComparison.Ordinal))
        { problem = "uses a forward slash; write the path with backslashes"; return false; }
        if (text.StartsWith(@"\\", StringComparison.Ordinal))
        { problem = "is a network or device path; only a folder on a local drive can be removed"; return false; }
        // This also refuses a drive-relative path such as "C:foo", which Windows resolves against
        // that drive's current folder.
        if (text.Length < 3 || !char.IsAsciiLetter(text[0]) || text[1] != ':' || text[2] != '\\')
        { problem = "is not an absolute path on a drive"; return false; }

        // Trailing backslashes are dropped, so "C:\a\" and "C:\a" parse alike and "C:\" has no
        // components. A doubled backslash inside still leaves an empty segment, which is refused.
        var rest = text[3..].TrimEnd('\\');
        var parts = new List<string>();
        if (rest.Length > 0)
        {
            foreach (var name in rest.Split('\\'))
            {
                var reason = ComponentProblem(name);
                if (reason is not null) { problem = "has a segment that " + reason; return false; }
                parts.Add(name);
            }
        }
        path = new WindowsPath(char.ToUpperInvariant(text[0]), parts);
        problem = "";
        return true;
    }

    /// <summary>Why a folder name cannot name a real folder, or null when it can.</summary>
    public static string? ComponentProblem(string name)
    {
        if (name.Length == 0) return "is empty";
        if (name is "." or "..") return "is a relative step";
        // The set includes ':', so a name such as "a:b" is refused as well.
        if (name.AsSpan().IndexOfAny(Invalid) >= 0 || name.Any(char.IsControl))
            return "holds a character a Windows name cannot";
        // Because Windows drops these, "a." would reach the folder "a" while appearing as a
        // different name here.
        if (name.EndsWith('.') || name.EndsWith(' '))
            return "ends with a dot or a space, which Windows would drop";
        // A short DOS name such as "PROGRA~1" is a second spelling of another folder, and it is
        // the one spelling the containment check above could not tell apart from a name the
        // account chose.
        for (var i = 0; i + 1 < name.Length; i++)
            if (name[i] == '~' && char.IsAsciiDigit(name[i + 1]))
                return "looks like a short 8.3 name, which can be a second spelling of another folder";
        return null;
    }
}
