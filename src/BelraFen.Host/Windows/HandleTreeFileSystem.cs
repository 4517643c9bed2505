using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using BelraFen.Core.Removal;
using BelraFen.Host.Interop;
using static BelraFen.Host.Interop.NativeMethods;

namespace BelraFen.Host.Windows;

/// <summary>
/// Walks a tree by handle, which is the only way to walk one safely while a standard user can write
/// in it. Finding a path's entry and then acting on the path reopens the name: by then it may name
/// something else. Holding a handle and acting on it through FILE_INFO_BY_HANDLE_CLASS makes no
/// second open by path.
///
/// The backup and restore privileges are turned on first, so files someone else owns can be
/// opened and removed.
/// </summary>
internal sealed class HandleTreeFileSystem : ITreeFileSystem
{
    /// <summary>
    /// Opens the root of the tree. Links on the way to it are followed; a link at the end of the
    /// path is opened as itself and refused.
    /// </summary>
    /// <remarks>
    /// The path gets the <c>\\?\</c> prefix so Win32 does not normalise it. The root is opened once,
    /// and every entry below it is opened relative to its handle, never by a full path again.
    /// </remarks>
    public ITreeNode? OpenRoot(string path)
    {
        // The privileges come first, so the backup-semantics open below can get past the access
        // list.
        EnableBackupPrivileges();

        // Backup semantics are what let CreateFile open a directory at all. Full sharing keeps
        // other open handles from making this open fail.
        var handle = CreateFile(
            @"\\?\" + path,
            FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES | FILE_LIST_DIRECTORY | DELETE | SYNCHRONIZE,
            FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
            IntPtr.Zero,
            OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The error is read before Dispose, which could otherwise overwrite it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // nothing at the named place, or a directory on the way to it is gone: either way there
            // is nothing to remove.
            if (error is ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND)
            {
                return null;
            }
            throw new TreeRemovalException(Describe(error));
        }

        // If the constructor cannot read the kind, it closes the handle itself before throwing, so
        // nothing leaks here.
        var root = new HandleTreeNode(handle);
        if (root.Kind == TreeEntryKind.Link)
        {
            // the root itself is a link: the caller named the link, not what it points to, so
            // nothing is removed through it.
            root.Dispose();
            throw new TreeRemovalException("is a junction or symbolic link; nothing was removed through it");
        }

        return root;
    }

    /// <summary>
    /// Places refused outright, whoever asks: the operating system's directory, the program and
    /// shared data roots, the users root and each user-profile directory itself. Every location is
    /// read from the machine, never typed out, and trailing separators are dropped so a name one
    /// character short of a protected one does not match it.
    /// </summary>
    public static IReadOnlyList<string> ProtectedPaths()
    {
        var paths = new List<string>();
        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                // For example "C:\Windows\" becomes "C:\Windows", matching the form the other
                // entries take.
                paths.Add(path.TrimEnd('\\'));
            }
        }

        // Kept, because the users root is looked for on this same drive.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        Add(windows);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));

        // every account's user-profile root: a directory with one of these as its parent is
        // somebody's own data and stays removable, while the root itself is machine-owned and
        // named in none of the places above.
        var drive = Path.GetPathRoot(windows);
        if (!string.IsNullOrEmpty(drive))
        {
            // For example "C:\" becomes "C:\Users".
            Add(Path.Combine(drive, "Users"));
        }

        try
        {
            using var profiles = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (profiles is not null)
            {
                // The value can hold variables such as %SystemDrive%, and they are expanded so the
                // result compares with real paths.
                Add((profiles.GetValue("ProfilesDirectory") as string) is { } directory
                    ? Environment.ExpandEnvironmentVariables(directory)
                    : null);
                // One subkey per account. A subkey with no ProfileImagePath adds nothing.
                foreach (var name in profiles.GetSubKeyNames())
                {
                    using var profile = profiles.OpenSubKey(name);
                    if (profile?.GetValue("ProfileImagePath") is string imagePath)
                    {
                        Add(Environment.ExpandEnvironmentVariables(imagePath));
                    }
                }
            }
        }
        catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // without the registry only the profile directories go unlisted; the places above are
            // still refused.
        }

        return paths;
    }

    /// <summary>
    /// What the system says happened, in words for the message the service reports; an error it has
    /// no words for says that, with the number, rather than going unsaid.
    /// </summary>
    internal static string Describe(int win32Error) => win32Error switch
    {
        5 => "access denied (win error 5)",
        32 => "in use by another process (win error 32)",
        145 => "the directory is not empty (win error 145)",
        _ => string.Create(CultureInfo.InvariantCulture, $"win error {win32Error}"),
    };

    /// <summary>
    /// Turns on the backup and restore privileges, so opens and deletes pass whatever the file's
    /// access list says. A failure to look or to enable costs nothing by itself — the attempt that
    /// follows reports the real answer.
    /// </summary>
    private static void EnableBackupPrivileges()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES, out var token))
        {
            return;
        }

        try
        {
            foreach (var name in new[] { SE_BACKUP_NAME, SE_RESTORE_NAME })
            {
                // A privilege the system does not know is skipped, and the other one is still
                // tried.
                if (!LookupPrivilegeValue(null, name, out var luid))
                {
                    continue;
                }
                var privileges = new TokenPrivileges { Count = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // The result is not checked: the privileges may still be off, and the open that
                // follows reports that.
                AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
        finally
        {
            // The token is closed on every path, including when a lookup failed.
            CloseHandle(token);
        }
    }
}

/// <summary>
/// One open file or directory, by handle. The handle names no path, so no later operation is
/// decided by a name that may have been replaced since the one before it.
/// </summary>
internal sealed class HandleTreeNode : ITreeNode
{
    /// <summary>
    /// The buffer for one FILE_FULL_DIR_INFO read. Each call resumes where the last stopped, so a
    /// directory larger than one buffer is read in several calls.
    /// </summary>
    private const int EnumerationBufferBytes = 64 * 1024;

    /// <summary>
    /// Owned by this node: Dispose closes it, and every operation below goes through it.
    /// </summary>
    private readonly SafeFileHandle handle;

    public HandleTreeNode(SafeFileHandle handle)
    {
        this.handle = handle;
        // The kind is read once, here. A later change to the entry is not seen. If the read fails,
        // the handle is already closed when this throws.
        this.Kind = KindOf(handle);
    }

    public TreeEntryKind Kind { get; }

    public IReadOnlyList<(string Name, TreeEntryKind Kind)> List()
    {
        var entries = new List<(string, TreeEntryKind)>();
        var buffer = Marshal.AllocHGlobal(EnumerationBufferBytes);
        try
        {
            // The restart class rewinds to the first entry, so each call to List starts at the
            // beginning. Later reads continue from where the last one stopped.
            var infoClass = FILE_INFO_BY_HANDLE_CLASS.FileFullDirectoryRestartInfo;
            while (true)
            {
                if (!GetFileInformationByHandleEx(this.handle, infoClass, buffer, (uint)EnumerationBufferBytes))
                {
                    var error = Marshal.GetLastWin32Error();
                    // No more entries is the normal end of the listing, not a failure.
                    return error == ERROR_NO_MORE_FILES
                        ? entries
                        : throw new TreeRemovalException("could not be listed: " + HandleTreeFileSystem.Describe(error));
                }
                infoClass = FILE_INFO_BY_HANDLE_CLASS.FileFullDirectoryInfo;

                for (int offset = 0; ; )
                {
                    var entry = buffer + offset;
                    // Fixed FILE_FULL_DIR_INFO offsets: the next-entry offset at 0, attributes at
                    // 56, name length at 60, name at 68.
                    var next = Marshal.ReadInt32(entry, 0);
                    var attributes = unchecked((uint)Marshal.ReadInt32(entry, 56));
                    var nameBytes = Marshal.ReadInt32(entry, 60);
                    // The name is counted in bytes and carries no terminator, so 10 bytes read as
                    // 5 characters.
                    var name = Marshal.PtrToStringUni(entry + 68, nameBytes / sizeof(char)) ?? "";
                    // the kernel returns the current and parent entries too; acting on them would
                    // take the tree above this one, which is never the intent of a request here.

                    if (name is not ("." or ".."))
                    {
                        // This kind comes from the listing. Open is given it, so an entry that
                        // changed since then fails to open instead of being taken as something
                        // else.
                        entries.Add((name, KindFromAttributes(attributes)));
                    }

                    // Zero marks the last entry in this buffer. Otherwise the offset is relative
                    // to the current entry.
                    if (next == 0)
                    {
                        break;
                    }
                    offset += next;
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Opens one entry of this directory directly against its handle. The name is passed as a
    /// counted name; <c>.</c>, <c>..</c> and names holding a separator are refused, so nothing
    /// outside this directory is opened.
    /// </summary>
    public ITreeNode Open(string name, TreeEntryKind listedAs)
    {
        // An empty name opened relative to this handle would name this directory itself.
        if (name.Length == 0 || name is "." or ".." || name.Contains('\\', StringComparison.Ordinal))
        {
            throw new TreeRemovalException("has a name this will not open");
        }

        // SYNCHRONIZE is needed for the synchronous-I/O option below.
        var access = FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES | DELETE | SYNCHRONIZE;
        var options = FILE_SYNCHRONOUS_IO_NONALERT | FILE_OPEN_FOR_BACKUP_INTENT | FILE_OPEN_REPARSE_POINT;
        // A link gets neither type flag, so it is opened as itself, whatever it points to.
        if (listedAs == TreeEntryKind.File)
        {
            // file-only: if the name has been turned into a directory the open fails, and the
            // emptiness check that follows refuses to delete a non-empty directory anyway.
            options |= FILE_NON_DIRECTORY_FILE;
        }
        else if (listedAs == TreeEntryKind.Directory)
        {
            access |= FILE_LIST_DIRECTORY;
            options |= FILE_DIRECTORY_FILE;
        }

        var nameBuffer = Marshal.StringToHGlobalUni(name);
        var declaredName = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
        var addedRef = false;
        try
        {
            // Length leaves out the terminator and MaximumLength counts it: "abc" gives 6 and 8.
            Marshal.StructureToPtr(new UnicodeString
            {
                Length = (ushort)(name.Length * sizeof(char)),
                MaximumLength = (ushort)(name.Length * sizeof(char) + sizeof(char)),
                Buffer = nameBuffer,
            }, declaredName, false);

            // held across the call, so the directory's handle cannot be closed under it.
            this.handle.DangerousAddRef(ref addedRef);
            var attributes = new ObjectAttributes
            {
                Length = Marshal.SizeOf<ObjectAttributes>(),
                RootDirectory = this.handle.DangerousGetHandle(),
                ObjectName = declaredName,
                Attributes = 0,
            };
            // FILE_OPEN only opens. A name that does not exist fails and is never created.
            var outcome = NtCreateFile(
                out var child,
                access,
                ref attributes,
                out _,
                IntPtr.Zero,
                0,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                FILE_OPEN,
                options,
                IntPtr.Zero,
                0);
            // A negative NTSTATUS is an error. Warnings and success are not negative.
            if (outcome < 0)
            {
                child.Dispose();
                // Converted to a Win32 code, so Describe's wording applies.
                throw new TreeRemovalException(HandleTreeFileSystem.Describe(
                    (int)RtlNtStatusToDosError(outcome)));
            }

            return new HandleTreeNode(child);
        }
        finally
        {
            // Released only if the reference was actually taken.
            if (addedRef)
            {
                this.handle.DangerousRelease();
            }
            Marshal.FreeHGlobal(declaredName);
            // The name is freed only after the call, because the counted name points into it.
            Marshal.FreeHGlobal(nameBuffer);
        }
    }

    public void Delete()
    {
        // the extended disposition removes the name with POSIX semantics and ignores the read-only
        // attribute; a directory that is not empty is refused and left standing.
        var buffer = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(
                buffer,
                FILE_DISPOSITION_INFO_FLAG_DELETE | FILE_DISPOSITION_INFO_FLAG_POSIX_SEMANTICS | FILE_DISPOSITION_INFO_FLAG_IGNORE_READONLY_ATTRIBUTE);
            if (SetFileInformationByHandle(
                this.handle, FILE_INFO_BY_HANDLE_CLASS.FileDispositionInfoEx, buffer, sizeof(int)))
            {
                // With POSIX semantics the name is gone at once, even while other handles stay
                // open.
                return;
            }
            var error = Marshal.GetLastWin32Error();
            // only a volume without the extended class answers invalid parameter or not supported;
            // any other error is the real answer.
            if (error is not (ERROR_INVALID_PARAMETER or ERROR_NOT_SUPPORTED))
            {
                throw new TreeRemovalException(HandleTreeFileSystem.Describe(error));
            }

            // the classic disposition cannot remove a read-only file, so the attribute comes off
            // before it is asked.
            ClearReadOnly();
            // With the classic class the file goes only when its last handle closes, which for
            // this node is at Dispose.
            Marshal.WriteInt32(buffer, FILE_DISPOSITION_INFO_FLAG_DELETE);
            if (!SetFileInformationByHandle(this.handle, FILE_INFO_BY_HANDLE_CLASS.FileDispositionInfo, buffer, sizeof(int)))
            {
                throw new TreeRemovalException(HandleTreeFileSystem.Describe(Marshal.GetLastWin32Error()));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose() => this.handle.Dispose();

    /// <summary>
    /// Takes the read-only attribute off the open handle, leaving the rest as they were. A failure
    /// here is left for the delete that follows to report.
    /// </summary>
    private void ClearReadOnly()
    {
        var size = Marshal.SizeOf<FileBasicInfo>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!GetFileInformationByHandleEx(this.handle, FILE_INFO_BY_HANDLE_CLASS.FileBasicInfo, buffer, (uint)size))
            {
                return;
            }
            var info = Marshal.PtrToStructure<FileBasicInfo>(buffer);
            if ((info.FileAttributes & FILE_ATTRIBUTE_READONLY) == 0)
            {
                return;
            }
            info.FileAttributes &= ~FILE_ATTRIBUTE_READONLY;
            // In FILE_BASIC_INFO a value of zero means leave the attributes unchanged, so NORMAL
            // stands in for "none".
            if (info.FileAttributes == 0)
            {
                info.FileAttributes = FILE_ATTRIBUTE_NORMAL;
            }
            Marshal.StructureToPtr(info, buffer, false);
            // The result is ignored: a failure here shows up as the delete's own error.
            SetFileInformationByHandle(this.handle, FILE_INFO_BY_HANDLE_CLASS.FileBasicInfo, buffer, (uint)size);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static TreeEntryKind KindOf(SafeFileHandle handle)
    {
        var size = Marshal.SizeOf<FileAttributeTagInformation>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!GetFileInformationByHandleEx(
                handle, FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo, buffer, (uint)size))
            {
                var error = Marshal.GetLastWin32Error();
                // Closed here because the constructor throws and no node will own it.
                handle.Dispose();
                throw new TreeRemovalException("could not be read: " + HandleTreeFileSystem.Describe(error));
            }
            var tag = Marshal.PtrToStructure<FileAttributeTagInformation>(buffer);
            return KindFromAttributes(tag.FileAttributes);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Any reparse point counts as a link, whatever its tag, and nothing is followed through it;
    /// otherwise the directory attribute decides between a directory and a file.
    /// </summary>
    private static TreeEntryKind KindFromAttributes(uint attributes) =>
        (attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0
            ? TreeEntryKind.Link
            : (attributes & FILE_ATTRIBUTE_DIRECTORY) == 0
                ? TreeEntryKind.File
                : TreeEntryKind.Directory;
}
