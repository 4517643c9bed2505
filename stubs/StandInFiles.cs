// Stand-in for NTFS walked by handle (HandleTreeFileSystem): the real files under the stand-in
// machine's drive folders, where a symbolic link is a Link and is never followed.
using BelraFen.Core.Removal;

namespace BelraFen.Host.StandIn;

internal sealed class StandInFiles(MachineFile machine) : ITreeFileSystem
{
    public ITreeNode? OpenRoot(string path)
    {
        if (StandInNode.Entry(machine.Host(path)) is not { } entry)
            return null;
        var root = new StandInNode(entry);
        if (root.Kind == TreeEntryKind.Link)
            throw new TreeRemovalException("is a junction or symbolic link; nothing was removed through it");
        return root;
    }
}

internal sealed class StandInNode(FileSystemInfo entry) : ITreeNode
{
    public TreeEntryKind Kind { get; } = KindOf(entry);

    public IReadOnlyList<(string Name, TreeEntryKind Kind)> List() => Attempt(() =>
        ((DirectoryInfo)entry).EnumerateFileSystemInfos().Select(child => (child.Name, KindOf(child))).ToArray());

    /// <summary>
    /// listedAs is ignored, and the child is found again by full path. A child whose kind changed
    /// since List opens as whatever it is now.
    /// </summary>
    public ITreeNode Open(string name, TreeEntryKind listedAs)
    {
        if (name.Length == 0 || name is "." or ".." || name.Contains('/') || name.Contains('\\'))
            throw new TreeRemovalException("has a name this will not open");
        var child = Entry(Path.Combine(entry.FullName, name)) ?? throw new TreeRemovalException("is gone");
        return new StandInNode(child);
    }

    public void Delete() => Attempt(() =>
    {
        if (Kind == TreeEntryKind.Directory)
            Directory.Delete(entry.FullName, recursive: false);
        else
            File.Delete(entry.FullName);
        return 0;
    });

    public void Dispose()
    {
    }

    /// <summary>What is at the path, the link itself where there is one, or null.</summary>
    public static FileSystemInfo? Entry(string path)
    {
        var file = new FileInfo(path);
        if (file.LinkTarget is not null || file.Exists)
            return file;
        var directory = new DirectoryInfo(path);
        return directory.Exists ? directory : null;
    }

    private static TreeEntryKind KindOf(FileSystemInfo info) =>
        info.LinkTarget is not null ? TreeEntryKind.Link
        : info is DirectoryInfo ? TreeEntryKind.Directory
        : TreeEntryKind.File;

    private static T Attempt<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new TreeRemovalException(error.Message);
        }
    }
}
