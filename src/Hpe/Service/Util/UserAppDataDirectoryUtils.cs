using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Google.Hpe.Service.Util;

/// <summary>
/// Prepares the user-specific app data folder: the folder must exist, the current user must have
/// full control of it, and its volume must support sparse files (the emulator's disk images are
/// sparse).
/// </summary>
public static class UserAppDataDirectoryUtils
{
    private const uint FileSupportsSparseFiles = 0x00000040;

    /// <summary>The outcome of <see cref="SetUserSpecificAppDataFolderPermissions"/>.</summary>
    public enum PermissionCheckResult
    {
        /// <summary>The folder is ready.</summary>
        Success,

        /// <summary>The folder could not be created, given permissions or written to.</summary>
        NoAccess,

        /// <summary>The folder's volume does not support sparse files.</summary>
        NoSparseSupport,

        /// <summary>The check failed for another reason.</summary>
        Error,
    }

    /// <summary>
    /// Creates <paramref name="path"/> if needed, grants the current user full control of it
    /// (inherited by everything below), checks that a file can be written there, and checks that
    /// its volume supports sparse files.
    /// </summary>
    public static PermissionCheckResult SetUserSpecificAppDataFolderPermissions(string path)
    {
        try
        {
            var directory = Directory.CreateDirectory(path);

            var user = WindowsIdentity.GetCurrent().User;
            if (user == null)
            {
                return PermissionCheckResult.NoAccess;
            }

            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(
                user,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            directory.SetAccessControl(security);

            var probePath = Path.Combine(directory.FullName, $".access-check-{Guid.NewGuid():N}");
            File.WriteAllBytes(probePath, Array.Empty<byte>());
            File.Delete(probePath);

            return SupportsSparseFiles(directory.FullName)
                ? PermissionCheckResult.Success
                : PermissionCheckResult.NoSparseSupport;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or PrivilegeNotHeldException)
        {
            return PermissionCheckResult.NoAccess;
        }
        catch (Exception)
        {
            return PermissionCheckResult.Error;
        }
    }

    private static bool SupportsSparseFiles(string directoryPath)
    {
        var root = Path.GetPathRoot(directoryPath);
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        if (!GetVolumeInformation(root, null, 0, out _, out _, out var fileSystemFlags, null, 0))
        {
            throw new IOException($"GetVolumeInformation failed for {root}",
                Marshal.GetHRForLastWin32Error());
        }

        return (fileSystemFlags & FileSupportsSparseFiles) != 0;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        char[]? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        char[]? fileSystemNameBuffer,
        int fileSystemNameSize);
}
