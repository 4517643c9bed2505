namespace BelraFen.Core.Removal;

/// <summary>
/// The removal seam: removal walks the tree node by node without following links,
/// rather than deleting recursively by path.
/// </summary>
public interface ITreeFileSystem
{
    /// <summary>Opens the named root directory without following a link at it.</summary>
    /// <param name="path">Absolute path to open.</param>
    /// <returns>The root node, or null when nothing is there. The caller disposes it when done.</returns>
    ITreeNode? OpenRoot(string path);
}

/// <summary>How a tree entry resolved.</summary>
public enum TreeEntryKind
{
    File,
    Directory,
    Link,
}

/// <summary>One opened node, with the operations a removal walk needs.</summary>
public interface ITreeNode : IDisposable
{
    /// <summary>How this node was resolved.</summary>
    TreeEntryKind Kind {
        get;
    }

    /// <summary>Every entry's name and how it resolved, directory-relative.</summary>
    IReadOnlyList<(string Name, TreeEntryKind Kind)> List();

    /// <summary>
    /// Opens a named child: file, directory, or a link (which is not followed).
    /// </summary>
    /// <param name="name">As returned by <see cref="List"/>; never a full path.</param>
    /// <param name="listedAs">The kind the caller saw for the entry in <see cref="List"/>.</param>
    /// <returns>A child node, disposed when done.</returns>
    ITreeNode Open(string name, TreeEntryKind listedAs);

    /// <summary>Removes this file, link, or empty directory. Never a recursive delete.</summary>
    void Delete();
}
