using BelraFen.Core.Removal;
using BelraFen.Host.StandIn;

namespace BelraFen.Tests;

/// <summary>
/// Each test gets its own temp folder standing for a machine's drives, deleted on dispose.
/// </summary>
public sealed class RemovalTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("belrafen-removal-");

    public void Dispose() => _root.Delete(recursive: true);

    private MachineFile Machine => new(_root.FullName);

    /// <summary>
    /// Maps a Windows path to the host folder that stands for it under the temp root.
    /// </summary>
    private string Folder(string windowsPath) => Machine.Host(windowsPath);

    /// <summary>
    /// Kept names are compared ignoring case, so "kept" keeps the folder named "Kept".
    /// </summary>
    private TreeRemovalResult Remove(string root, params string[] keep) =>
        TreeRemover.Remove(new StandInFiles(Machine), new RemoveTreeRequest(root, new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase)));

    [Fact]
    public void Windows_paths_refuse_what_must_not_reach_the_filesystem()
    {
        // Gives "" when the path parses, so only refusals carry text.
        string Problem(string text) => WindowsPath.TryParse(text, out _, out var problem) ? "" : problem;

        Assert.True(WindowsPath.TryParse(@"c:\Users\robot\", out var path, out _));
        // The drive letter is upper-cased and the trailing backslash dropped.
        Assert.Equal(@"C:\Users\robot", path.Text);
        Assert.StartsWith("uses a forward slash", Problem("C:/Users"));
        Assert.StartsWith("is a network or device path", Problem(@"\\server\share"));
        Assert.StartsWith("is not an absolute path", Problem(@"Users\robot"));
        Assert.Equal("has a segment that is a relative step", Problem(@"C:\Users\.."));
        Assert.Equal("has a segment that is empty", Problem(@"C:\Users\\robot"));
        Assert.StartsWith("has a segment that ends with a dot", Problem(@"C:\Users\robot."));
        Assert.StartsWith("has a segment that looks like a short 8.3 name", Problem(@"C:\PROGRA~1"));
    }

    [Fact]
    public void A_remove_tree_request_reads_its_arguments_and_refuses_protected_roots()
    {
        string? Refusal(string root) =>
            new RemoveTreeRequest(root, new HashSet<string>()).Refusal(@"C:\Windows", [@"C:\Users\Public", @"C:\ProgramData"]);

        // "--keep" may come before or after the root, and may repeat.
        var (request, _) = RemoveTreeRequest.Parse(["--keep", "a", @"C:\work", "--keep", "B"]);

        Assert.Equal(@"C:\work", request!.Root);
        // The keep set ignores case: "a" and "B" match "A" and "b".
        Assert.True(request.Keep.SetEquals(["A", "b"]));
        Assert.Equal("--keep needs a name", RemoveTreeRequest.Parse([@"C:\work", "--keep"]).Problem);
        Assert.Equal("unknown option --force", RemoveTreeRequest.Parse(["--force", @"C:\work"]).Problem);
        Assert.Equal("name one root", RemoveTreeRequest.Parse([@"C:\a", @"C:\b"]).Problem);
        Assert.StartsWith("usage:", RemoveTreeRequest.Parse([]).Problem);
        Assert.Equal("is a drive root", Refusal(@"D:\"));
        // The Windows directory is matched ignoring case, and anything below it is refused too.
        Assert.Equal("is inside the Windows directory", Refusal(@"c:\windows\temp"));
        Assert.Equal("is a folder Windows or its users depend on", Refusal(@"C:\ProgramData"));
        // A root is refused when it holds a protected folder, not only when it is one.
        Assert.Equal(@"holds C:\Users\Public, which Windows or its users depend on", Refusal(@"C:\Users"));
        Assert.Null(Refusal(@"C:\Users\robot\work"));
    }

    [Fact]
    public void The_remover_keeps_kept_names_and_removes_links_without_following_them()
    {
        Directory.CreateDirectory(Path.Combine(Folder(@"C:\tree"), "Kept", "inside"));
        Directory.CreateDirectory(Path.Combine(Folder(@"C:\tree"), "gone", "deeper"));
        File.WriteAllText(Path.Combine(Folder(@"C:\tree"), "gone", "deeper", "file"), "x");
        var target = Directory.CreateDirectory(Folder(@"C:\elsewhere")).FullName;
        File.WriteAllText(Path.Combine(target, "precious"), "x");
        File.CreateSymbolicLink(Path.Combine(Folder(@"C:\tree"), "link"), target);

        // The first pass keeps "Kept" and so cannot remove the root; the kept folder is not
        // reported as a leftover.
        var kept = Remove(@"C:\tree", "kept");
        var keptStands = Directory.Exists(Path.Combine(Folder(@"C:\tree"), "Kept", "inside"));
        var all = Remove(@"C:\tree");
        var again = Remove(@"C:\tree");

        Assert.False(kept.RootRemoved);
        Assert.Empty(kept.Leftovers);
        Assert.True(keptStands);
        Assert.True(all.RootRemoved);
        Assert.False(Directory.Exists(Folder(@"C:\tree")));
        // The link itself is removed, but the file in its target is untouched.
        Assert.True(File.Exists(Path.Combine(target, "precious")));
        // Removing a root that is already gone still reports it removed.
        Assert.True(again.RootRemoved);
    }

    [Fact]
    public void The_remover_refuses_a_link_root_and_stops_past_the_depth_bound()
    {
        var target = Directory.CreateDirectory(Folder(@"C:\target")).FullName;
        File.CreateSymbolicLink(Folder(@"C:\link"), target);
        // One level more than MaxDepth below the root.
        var deep = Path.Combine([Folder(@"C:\deep"), .. Enumerable.Repeat("d", TreeRemover.MaxDepth + 1)]);
        Directory.CreateDirectory(deep);

        var link = Remove(@"C:\link");
        var tooDeep = Remove(@"C:\deep");

        Assert.False(link.RootRemoved);
        // A root that is itself a link is refused outright, leaving its target standing.
        Assert.Contains("is a junction or symbolic link", Assert.Single(link.Leftovers));
        Assert.True(Directory.Exists(target));
        Assert.EndsWith($"nested deeper than {TreeRemover.MaxDepth} levels", Assert.Single(tooDeep.Leftovers));
        // Past the depth bound the remover reports one leftover and leaves the deep tree in place.
        Assert.True(Directory.Exists(deep));
    }
}
