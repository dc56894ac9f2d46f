using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Google.Hpe.Service.SystemUtilization;

/// <summary>
/// Finds the running processes of one executable. A process id alone can name another program once
/// the process has ended and Windows reuses the id, so a process counts only while its executable is
/// the expected file.
/// </summary>
public class ProcessPidVerifier
{
    /// <summary>
    /// Whether the process with <paramref name="pid"/> runs <paramref name="executablePath"/>; false when it
    /// has ended or can't be inspected.
    /// </summary>
    public bool IsProcessOf(int pid, string executablePath)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return RunsExecutable(process, executablePath);
        }
        catch (ArgumentException)
        {
            // No process has that id (any more).
            return false;
        }
    }

    /// <summary>The ids of the running processes of <paramref name="executablePath"/>.</summary>
    public IReadOnlyList<int> FindProcessIds(string executablePath)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath));
        try
        {
            return processes.Where(p => RunsExecutable(p, executablePath)).Select(p => p.Id).ToList();
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private static bool RunsExecutable(Process process, string executablePath)
    {
        try
        {
            return string.Equals(process.MainModule?.FileName, Path.GetFullPath(executablePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Access denied, or the process has ended.
            return false;
        }
    }
}
