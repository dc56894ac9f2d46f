// Stand-in for the native crash-dump handler (an out-of-process handler that writes minidumps of the processes
// registered with it and uploads them to the crash server) and its client library, which can't be had here. It
// keeps the registration and annotations in this process, writes each recorded crash as a text dump note into the
// reports folder given to it and, as the handler does, uploads each report not yet sent to the crash server
// (Settings.CrashUploadUrl) in the form the program's own crash and trace uploads take (a gzip-compressed multipart
// form: product, version, type and annotations as fields, the note as the file upload_file_minidump), after each
// crash and when a process registers; a sent report is kept as uploaded (its note moves to the reports folder's
// "uploaded" folder), and is counted so, the others as pending. It answers that no handler runs (no pipe name).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.Properties;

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
    private readonly SemaphoreSlim _uploading = new(1, 1);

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
        _ = UploadPendingAsync();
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

    public void RecordCrash(Exception e)
    {
        WriteDumpNote(null, e);
        _ = UploadPendingAsync();
    }

    public void RecordSimulatedCrash(string comments, Exception e)
    {
        WriteDumpNote(comments, e);
        _ = UploadPendingAsync();
    }

    public DatabaseStats? DumpStatus() => new(CountNotes(_reportsDir), CountNotes(UploadedDir), 0);

    private string UploadedDir => Path.Combine(_reportsDir, "uploaded");

    private static int CountNotes(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dmp.txt").Length : 0;

    /// <summary>
    /// Sends each pending dump note to the crash server, one upload at a time; a sent note moves to the uploaded
    /// folder, one that could not be sent stays pending.
    /// </summary>
    private async Task UploadPendingAsync()
    {
        await _uploading.WaitAsync();
        try
        {
            if (!Directory.Exists(_reportsDir))
            {
                return;
            }
            using var http = new HttpClient();
            foreach (var note in Directory.GetFiles(_reportsDir, "*.dmp.txt"))
            {
                try
                {
                    using var form = new MultipartFormDataContent();
                    foreach (var field in File.ReadLines(note).TakeWhile(line => line != "")
                                 .Select(line => line.Split('=', 2)).Where(field => field.Length == 2))
                    {
                        if (field[0] != "attachment" && field[1] != "")
                        {
                            form.Add(new StringContent(field[1]), "\"" + field[0] + "\"");
                        }
                    }
                    form.Add(new ByteArrayContent(File.ReadAllBytes(note)), "\"upload_file_minidump\"",
                        "\"upload_file_minidump_dump\"");
                    using var response = await http.PostAsync(Settings.Default.CrashUploadUrl, new GzipContent(form));
                    if (response.IsSuccessStatusCode)
                    {
                        Directory.CreateDirectory(UploadedDir);
                        File.Move(note, Path.Combine(UploadedDir, Path.GetFileName(note)));
                    }
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
                                               or InvalidOperationException or UriFormatException)
                {
                    // Not sent: the report stays pending, for the next upload.
                }
            }
        }
        finally
        {
            _uploading.Release();
        }
    }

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
