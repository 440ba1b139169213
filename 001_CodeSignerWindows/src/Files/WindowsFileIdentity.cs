/*
 * Opens, identifies, moves and deletes files through their handles, never following a link, so a
 * check made on an open handle still holds for the file that is later moved or deleted. On Windows
 * this is CreateFileW with FILE_FLAG_OPEN_REPARSE_POINT and the by-handle file information calls;
 * elsewhere the same rules are kept with open(O_NOFOLLOW), statx and rename through the descriptor's
 * current name.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Files;

/// <summary>
/// Every check, move and delete works on an open handle, so the file that was checked is the file
/// that is acted on even if its path is swapped for a link in between.
/// </summary>
internal static class WindowsFileIdentity
{
    /// <summary>
    /// Win32 access rights, share modes, CreateFileW flags, FILE_INFO_BY_HANDLE_CLASS values and
    /// rename flags, passed unchanged to the kernel32 calls below.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint FileListDirectory = 0x0001;
    private const uint FileReadAttributes = 0x0080;
    private const uint Delete = 0x00010000;
    private const uint Synchronize = 0x00100000;
    private const uint ShareAll = 0x1 | 0x2 | 0x4;
    private const uint ShareReadDelete = 0x1 | 0x4;
    private const uint OpenExisting = 3;
    private const uint FlagBackupSemantics = 0x02000000;
    private const uint FlagOpenReparsePoint = 0x00200000;
    private const int FileBasicInfoClass = 0;
    private const int FileStandardInfoClass = 1;
    private const int FileDispositionInfoClass = 4;
    private const int FileIdInfoClass = 18;
    private const int FileRenameInfoExClass = 22;
    private const uint RenameReplaceIfExists = 0x1;
    private const uint RenamePosixSemantics = 0x2;

    /// <summary>
    /// Linux open flags, errno and the *at and statx constants used on the non-Windows path.
    /// </summary>
    private const int ORdOnly = 0;
    private const int ODirectory = 0x10000;
    private const int ONoFollow = 0x20000;
    private const int OCloExec = 0x80000;
    private const int OPath = 0x200000;
    private const int ELoop = 40;
    private const int AtFdCwd = -100;
    private const int AtEmptyPath = 0x1000;
    private const uint StatxBasicStats = 0x7ff;
    private const uint RenameNoReplace = 0x1;

    /// <summary>
    /// Other processes may keep reading or delete the file while this handle is open, but may not
    /// write to it.
    /// </summary>
    public static SafeFileHandle OpenForReadNoFollow(string path) =>
        OperatingSystem.IsWindows()
            ? OpenWindows(path, GenericRead | FileReadAttributes, ShareReadDelete, FlagOpenReparsePoint)
            : OpenUnix(path, ORdOnly);

    /// <summary>
    /// Backup semantics are needed for CreateFileW to return a directory handle at all.
    /// </summary>
    public static SafeFileHandle OpenDirectoryNoFollow(string path) =>
        OperatingSystem.IsWindows()
            ? OpenWindows(path, FileListDirectory | FileReadAttributes, ShareAll, FlagBackupSemantics | FlagOpenReparsePoint)
            : OpenUnix(path, ORdOnly | ODirectory);

    /// <summary>
    /// Renaming through a handle needs DELETE access, and the handle is opened with sharing for
    /// all.
    /// </summary>
    public static SafeFileHandle OpenForMove(string path) =>
        OperatingSystem.IsWindows()
            ? OpenWindows(path, Delete | FileReadAttributes | Synchronize, ShareAll, FlagOpenReparsePoint)
            : OpenUnix(path, ORdOnly);

    /// <summary>
    /// Returns only the identity part of GetInformation.
    /// </summary>
    public static StableFileIdentity FromHandle(SafeFileHandle handle) => GetInformation(handle).Identity;

    public static unsafe WindowsFileHandleInformation GetInformation(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (!OperatingSystem.IsWindows())
        {
            // 256 bytes is the size of struct statx.
            byte* statx = stackalloc byte[256];
            // An empty path with AT_EMPTY_PATH makes statx describe the descriptor itself, not a
            // name that could have changed since it was opened.
            if (Statx((int)handle.DangerousGetHandle(), string.Empty, AtEmptyPath, StatxBasicStats, statx) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            // The mode's file-type bits: a directory maps to Directory and a symbolic link to
            // ReparsePoint, as on Windows; every other type maps to Normal.
            int type = *(ushort*)(statx + 28) & 0xF000;
            FileAttributes attributes = type switch
            {
                0x4000 => FileAttributes.Directory,
                0xA000 => FileAttributes.ReparsePoint,
                _ => FileAttributes.Normal,
            };
            // The device comes from the major and minor numbers, high and low 32 bits, and stands
            // in for the Windows volume serial.
            ulong device = ((ulong)*(uint*)(statx + 136) << 32) | *(uint*)(statx + 140);
            // Nanoseconds divided by 100 become ticks; for example, 250 ns adds 2 ticks.
            DateTime lastWrite = DateTime.UnixEpoch
                .AddSeconds(*(long*)(statx + 112))
                .AddTicks(*(uint*)(statx + 120) / 100);
            // The inode is padded to 32 hex digits, the same width as the 16-byte Windows file id,
            // so identities from both platforms have one form.
            return new WindowsFileHandleInformation(
                new StableFileIdentity(device, (*(ulong*)(statx + 32)).ToString("X32")),
                attributes,
                (long)*(ulong*)(statx + 40),
                lastWrite);
        }

        // Sizes of FILE_ID_INFO, FILE_BASIC_INFO and FILE_STANDARD_INFO.
        byte* id = stackalloc byte[24];
        byte* basic = stackalloc byte[40];
        byte* standard = stackalloc byte[24];
        // The calls stop at the first failure, so the error thrown is that call's last error.
        if (!GetFileInformationByHandleEx(handle, FileIdInfoClass, id, 24)
            || !GetFileInformationByHandleEx(handle, FileBasicInfoClass, basic, 40)
            || !GetFileInformationByHandleEx(handle, FileStandardInfoClass, standard, 24))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        // The identity is the volume serial and the 16-byte file id as 32 hex digits; the
        // attributes are at offset 32 and the last write time at 16 of the basic info, and the
        // size is EndOfFile at offset 8 of the standard info.
        return new WindowsFileHandleInformation(
            new StableFileIdentity(*(ulong*)id, Convert.ToHexString(new ReadOnlySpan<byte>(id + 8, 16))),
            (FileAttributes)(*(uint*)(basic + 32)),
            *(long*)(standard + 8),
            DateTime.FromFileTimeUtc(*(long*)(basic + 16)));
    }

    /// <summary>
    /// Never replaces an existing destination; posixSemantics sets the POSIX-semantics rename flag
    /// on Windows only.
    /// </summary>
    public static void MoveByHandleNoReplace(SafeFileHandle handle, string destinationPath, bool posixSemantics) =>
        Move(handle, destinationPath, replaceExisting: false, posixSemantics);

    /// <summary>
    /// Never uses POSIX semantics; replaceExisting decides whether an existing destination is
    /// overwritten.
    /// </summary>
    public static void MoveByHandleReplace(SafeFileHandle handle, string destinationPath, bool replaceExisting) =>
        Move(handle, destinationPath, replaceExisting, posixSemantics: false);

    public static unsafe void DeleteByHandle(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (!OperatingSystem.IsWindows())
        {
            // The file is unlinked by the name its descriptor has now, which follows any rename
            // since it was opened.
            if (Unlink(CurrentUnixPath(handle)) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            return;
        }

        // FILE_DISPOSITION_INFO with DeleteFile set; Windows removes the file when its last handle
        // is closed.
        byte deleteFile = 1;
        if (!SetFileInformationByHandle(handle, FileDispositionInfoClass, &deleteFile, 1))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    private static unsafe void Move(SafeFileHandle handle, string destinationPath, bool replaceExisting, bool posixSemantics)
    {
        ArgumentNullException.ThrowIfNull(handle);
        string fullPath = Path.GetFullPath(destinationPath);
        if (!OperatingSystem.IsWindows())
        {
            // Both paths are absolute, so AT_FDCWD only fills the directory arguments; without
            // replaceExisting, RENAME_NOREPLACE makes the call fail when the destination exists.
            if (Renameat2(AtFdCwd, CurrentUnixPath(handle), AtFdCwd, fullPath, replaceExisting ? 0 : RenameNoReplace) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            return;
        }

        // The long-path form is required; for example \\server\share\a becomes
        // \\?\UNC\server\share\a and C:\x becomes \\?\C:\x.
        string target = fullPath.StartsWith(@"\\?\", StringComparison.Ordinal) ? fullPath
            : fullPath.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + fullPath[2..]
            : @"\\?\" + fullPath;
        // FILE_RENAME_INFO: flags, root directory handle, name length in bytes, then the name at
        // offset 20; the size passed counts the whole structure (24 bytes) plus the name.
        int size = 24 + ((target.Length + 1) * sizeof(char));
        byte* buffer = stackalloc byte[size];
        // Zeroing leaves the root directory handle null, so the name is taken as absolute, and
        // leaves the terminating null after the name.
        new Span<byte>(buffer, size).Clear();
        *(uint*)buffer = (replaceExisting ? RenameReplaceIfExists : 0) | (posixSemantics ? RenamePosixSemantics : 0);
        *(uint*)(buffer + 16) = (uint)(target.Length * sizeof(char));
        // The length field counts the name without its terminator; a 10-character target gives a
        // length of 20 and a size of 24 + 22 = 46.
        target.AsSpan().CopyTo(new Span<char>(buffer + 20, target.Length));
        if (!SetFileInformationByHandle(handle, FileRenameInfoExClass, buffer, (uint)size))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    private static SafeFileHandle OpenWindows(string path, uint access, uint share, uint flags)
    {
        SafeFileHandle handle = CreateFileW(path, access, share, 0, OpenExisting, flags, 0);
        if (handle.IsInvalid)
        {
            // The error is read before Dispose, which could overwrite it.
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error);
        }

        return handle;
    }

    /// <summary>
    /// A link is opened as itself (O_PATH), so its information shows a reparse point as on Windows
    /// instead of the target's.
    /// </summary>
    private static SafeFileHandle OpenUnix(string path, int flags)
    {
        int descriptor = Open(path, flags | ONoFollow | OCloExec);
        // ELOOP here means the last component is a link that O_NOFOLLOW refused to open.
        if (descriptor < 0 && Marshal.GetLastPInvokeError() == ELoop)
        {
            descriptor = Open(path, OPath | ONoFollow | OCloExec);
        }

        if (descriptor < 0)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        return new SafeFileHandle(descriptor, ownsHandle: true);
    }

    /// <summary>
    /// The /proc/self/fd entry links to the descriptor's current name; a null target throws instead
    /// of returning a path.
    /// </summary>
    private static string CurrentUnixPath(SafeFileHandle handle) =>
        new FileInfo($"/proc/self/fd/{handle.DangerousGetHandle()}").LinkTarget
            ?? throw new IOException("The open file has no current name.");

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, void* info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, void* info, uint size);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern unsafe int Statx(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, byte* buffer);

    [DllImport("libc", EntryPoint = "renameat2", SetLastError = true)]
    private static extern int Renameat2(
        int oldDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string oldPath,
        int newDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath, uint flags);

    [DllImport("libc", EntryPoint = "unlink", SetLastError = true)]
    private static extern int Unlink([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
}
