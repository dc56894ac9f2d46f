using System;
using System.Collections.Generic;

namespace Google.Play.Games.CrashReport;

/// <summary>
/// Client of the out-of-process crash handler, which writes crash dumps of this process with its annotations and
/// uploads them to the crash server.
/// </summary>
public interface ICrashReporter
{
    /// <summary>
    /// Starts the handler at <paramref name="handlerExePath"/> and registers this process with it; returns the
    /// handler's pipe name, or null when no handler runs.
    /// </summary>
    string? Register(string handlerExePath, string productName, string productVersion,
        IReadOnlyDictionary<string, string> annotations, List<string> attachments, string productSubType,
        string logFileName, bool uploadsEnabled);

    /// <summary>
    /// The pipe name of the handler this process is registered with, or null when no handler runs.
    /// </summary>
    string? GetCrashIpcPipename(bool refresh);

    /// <summary>Sets an annotation written with every later crash dump; an empty value clears it.</summary>
    void UpdateAnnotation(string key, string value);

    /// <summary>Writes a crash dump of this process caused by <paramref name="e"/>.</summary>
    void RecordCrash(Exception e);

    /// <summary>Writes a crash dump for <paramref name="e"/> without ending the process.</summary>
    void RecordSimulatedCrash(string comments, Exception e);

    /// <summary>The counts of the handler's crash database, or null when they can't be read.</summary>
    DatabaseStats? DumpStatus();
}
