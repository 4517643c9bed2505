using System.Globalization;

namespace BelraFen.Core.Removal;

/// <summary>
/// What a removal did: whether the requested root is gone, and what is in it that is not.
/// </summary>
/// <remarks>
/// <see cref="Leftovers"/> carries a reason against each path that stayed, and the message
/// also names the root, because a client that prints only the first line must not print a lie.
/// </remarks>
public sealed record TreeRemovalResult(bool RootRemoved, IReadOnlyList<string> Leftovers)
{
    /// <summary>Zero when nothing that should have gone is left, otherwise one.</summary>
    public int ExitCode => Leftovers.Count == 0 ? 0 : 1;
}

/// <summary>
/// Removes a tree through <see cref="ITreeFileSystem"/>, so what this class decides does not
/// depend on this host's files.
/// </summary>
public static class TreeRemover
{
    /// <summary>How deep a tree may go before this service refuses to follow it.</summary>
    /// <remarks>
    /// The walk recurses once per level, so an unbounded depth could exhaust the stack, and a
    /// stack overflow is a process crash that can be told neither from a removed tree nor from an
    /// ordinary error.
    /// </remarks>
    public const int MaxDepth = 256;

    /// <summary>
    /// Removes everything under <see cref="RemoveTreeRequest.Root"/> except what the keep rule
    /// retains, then the root itself when nothing is left to hold.
    /// </summary>
    public static TreeRemovalResult Remove(ITreeFileSystem fileSystem, RemoveTreeRequest request)
    {
        var leftovers = new List<string>();
        ITreeNode? root;
        try { root = fileSystem.OpenRoot(request.Root); }
        catch (TreeRemovalException e) { return new TreeRemovalResult(false, [request.Root + ": " + e.Message]); }

        // A missing root reports RootRemoved with no leftovers, the same result as a successful
        // delete.
        if (root is null)
            // Gone already is the state the caller asked for, so this is not a failure; the
            // caller decides what to say about a path the host does not have.
            return new TreeRemovalResult(RootRemoved: true, []);

        using var _ = root;
        if (root.Kind != TreeEntryKind.Directory)
            return new TreeRemovalResult(false, [request.Root + ": is not a directory"]);

        // The keep rule applies only to names directly under the root; a matching name deeper down
        // is removed like any other.
        foreach (var (name, kind) in ListOrRecord(root, request.Root, leftovers))
        {
            if (request.Keep.Contains(name)) continue;
            // The root's children are depth 1, so a directory reached at depth 256 is reported
            // rather than entered.
            RemoveEntry(root, name, kind, Join(request.Root, name), depth: 1, leftovers);
        }

        // A kept entry needs the root to stay, and so does anything that could not be removed;
        // in either case the root is reported as still there.
        if (request.Keep.Count > 0 || leftovers.Count > 0)
            return new TreeRemovalResult(false, leftovers);

        // Reached only with no keep rule and nothing left over, so the root is empty unless
        // something appeared during the walk.
        try { root.Delete(); }
        catch (TreeRemovalException e)
        {
            leftovers.Add(request.Root + ": " + e.Message);
            return new TreeRemovalResult(false, leftovers);
        }
        return new TreeRemovalResult(true, leftovers);
    }

    /// <summary>
    /// The message lines for a finished removal: what the account is told. The first line is what
    /// older clients print, so it says whether the root went; the rest are the things that stayed.
    /// </summary>
    public static IReadOnlyList<string> Report(RemoveTreeRequest request, TreeRemovalResult result)
    {
        // With a keep rule, the kept names are sorted ignoring case: keep {"b", "A"} gives "...but
        // A, b."
        if (result.Leftovers.Count == 0)
            return [request.Keep.Count == 0
                ? "Removed " + request.Root + "."
                : string.Create(CultureInfo.InvariantCulture, $"Removed everything under {request.Root} but {string.Join(", ", request.Keep.Order(StringComparer.OrdinalIgnoreCase))}.")];

        var lines = new List<string> { "Could not remove everything under " + request.Root + ":" };
        lines.AddRange(result.Leftovers.Select(leftover => "  - " + leftover));
        return lines;
    }

    /// <summary>
    /// Removes something whose kind is known only as it was listed one frame up.
    /// </summary>
    /// <remarks>
    /// A walk that removes by name follows whatever a name points to, so a directory junction
    /// under an account's tree could lead it into another drive. <c>Open</c> is given how the
    /// name was listed, so the entry handed on here is the one that was listed.
    /// </remarks>
    private static void RemoveEntry(ITreeNode parent, string name, TreeEntryKind listedAs, string path, int depth,
        List<string> leftovers)
    {
        try
        {
            using var entry = parent.Open(name, listedAs);
            if (entry.Kind == TreeEntryKind.Directory)
            {
                // Only directories are limited; a file is deleted at any depth. Reporting the
                // directory also stops every parent above it from deleting itself.
                if (depth >= MaxDepth)
                {
                    leftovers.Add($"{path}: nested deeper than {MaxDepth} levels");
                    return;
                }

                // The list is shared by the whole walk, so only growth since this point belongs to
                // this directory.
                var countBefore = leftovers.Count;
                foreach (var (child, childKind) in ListOrRecord(entry, path, leftovers))
                    RemoveEntry(entry, child, childKind, Join(path, child), depth + 1, leftovers);

                // Something under it stayed, so the folder is needed.
                if (leftovers.Count > countBefore) return;
            }

            entry.Delete();
        }
        catch (TreeRemovalException e)
        {
            // Any failure, including opening the entry, becomes a leftover, which keeps every
            // parent directory in place.
            leftovers.Add(path + ": " + e.Message);
        }
    }

    private static IReadOnlyList<(string Name, TreeEntryKind Kind)> ListOrRecord(ITreeNode node, string path,
        List<string> leftovers)
    {
        // A listing failure is recorded and treated as empty. The recorded line then stops the
        // caller from deleting a directory it could not see into.
        try { return node.List(); }
        catch (TreeRemovalException e) { leftovers.Add(path + ": " + e.Message); return []; }
    }

    /// <summary>
    /// Join("C:\x\", "a") and Join("C:\x", "a") both give "C:\x\a".
    /// </summary>
    private static string Join(string parent, string name) => parent.TrimEnd('\\') + "\\" + name;
}
