using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Google.Play.Games.Logging;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Reads the fixed volumes through <see cref="DriveInfo"/>, and each volume's own name through kernel32.
/// </summary>
public sealed class DriveInfoModule : IDriveInfoModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <inheritdoc />
    public IEnumerable<VolumeInfo> GetFixedVolumeInfo()
    {
        var volumes = new List<VolumeInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                {
                    continue;
                }

                volumes.Add(new VolumeInfo(drive.Name, GetVolumeId(drive.Name), drive.VolumeLabel,
                    drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Skipping drive {drive.Name}: {e.Message}");
            }
        }

        return volumes;
    }

    private static string GetVolumeId(string root)
    {
        var name = new StringBuilder(64);
        if (!GetVolumeNameForVolumeMountPoint(root, name, (uint)name.Capacity))
        {
            throw new IOException($"No volume name for {root} (error {Marshal.GetLastWin32Error()})");
        }

        return name.ToString();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true,
        EntryPoint = "GetVolumeNameForVolumeMountPointW")]
    private static extern bool GetVolumeNameForVolumeMountPoint(
        string volumeMountPoint, StringBuilder volumeName, uint bufferLength);
}
