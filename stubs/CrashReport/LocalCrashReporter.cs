// Stand-in for the native crash-dump handler (an out-of-process handler that writes minidumps of the processes
// registered with it and uploads them to the crash server) and its client library, which can't be had here. It
// keeps the registration and annotations in this process, writes each recorded crash as a text dump note into the
// reports folder given to it, counts those notes as pending (nothing is uploaded), and answers that no handler
// runs (no pipe name).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Google.Play.Games.CrashReport;

/// <summary>
/// An <see cref="ICrashReporter"/> that writes crash dump notes to a local folder instead of a crash handler.
/// </summary>
public class LocalCrashReporter : ICrashReporter
{
    private readonly string _reportsDir;
    private readonly ConcurrentDictionary<string, string> _annotations = new();
    private readonly object _registrationLock = new();
    private string _productName = "";
    private string _productVersion = "";
    private string _productSubType = "";
    private List<string> _attachments = new();

    /// <param name="reportsDir">Folder the dump notes are written to; created on the first dump.</param>
    public LocalCrashReporter(string reportsDir)
    {
        _reportsDir = reportsDir;
    }

    public string? Register(string handlerExePath, string productName, string productVersion,
        IReadOnlyDictionary<string, string> annotations, List<string> attachments, string productSubType,
        string logFileName, bool uploadsEnabled)
    {
        lock (_registrationLock)
        {
            _productName = productName;
            _productVersion = productVersion;
            _productSubType = productSubType;
            _attachments = attachments.ToList();
        }
        foreach (var (key, value) in annotations)
        {
            UpdateAnnotation(key, value);
        }
        // No handler process is started, so there is no pipe to name.
        return null;
    }

    public string? GetCrashIpcPipename(bool refresh) => null;

    public void UpdateAnnotation(string key, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            _annotations.TryRemove(key, out _);
        }
        else
        {
            _annotations[key] = value;
        }
    }

    public void RecordCrash(Exception e) => WriteDumpNote(null, e);

    public void RecordSimulatedCrash(string comments, Exception e) => WriteDumpNote(comments, e);

    public DatabaseStats? DumpStatus() =>
        new(Directory.Exists(_reportsDir) ? Directory.GetFiles(_reportsDir, "*.dmp.txt").Length : 0, 0, 0);

    private void WriteDumpNote(string? comments, Exception e)
    {
        var lines = new List<string>();
        lock (_registrationLock)
        {
            lines.Add($"prod={_productName}");
            lines.Add($"ver={_productVersion}");
            lines.Add($"ptype={_productSubType}");
            lines.AddRange(_attachments.Select(a => $"attachment={a}"));
        }
        lines.Add($"simulated={comments != null}");
        if (comments != null)
        {
            lines.Add($"comments={comments}");
        }
        lines.AddRange(_annotations.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => $"{a.Key}={a.Value}"));
        lines.Add("");
        lines.Add(e.ToString());

        Directory.CreateDirectory(_reportsDir);
        File.WriteAllLines(
            Path.Combine(_reportsDir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.dmp.txt"), lines);
    }
}
