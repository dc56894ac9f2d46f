using System;
using System.Collections.Generic;
using Google.Hpe.Shared.V1;
using Google.Play.Games.CrashReport;

namespace Google.Play.Games.Service.CrashUploader.Api;

/// <summary>
/// The service's crash reporter: keeps the annotations sent with crash reports, runs the crash
/// handler process and records crashes.
/// </summary>
public interface IBssCrashReporter
{
    /// <summary>The annotations set on this reporter, by key.</summary>
    IReadOnlyDictionary<string, string> Annotations { get; }

    /// <summary>The annotations that describe the machine and session, by key.</summary>
    IReadOnlyDictionary<string, string> GlobalAnnotations { get; }

    /// <summary>
    /// The name of the pipe of the running crash handler; reading it relaunches the handler if it
    /// is not running.
    /// </summary>
    string CrashHandlerPipeName { get; }

    /// <summary>Starts the crash handler process and registers this process with it.</summary>
    void LaunchCrashpadHandler();

    /// <summary>Relaunches the crash handler process if it is no longer running.</summary>
    void CheckAndRelaunchCrashpadHandler();

    /// <summary>Sets an annotation sent with every later crash report.</summary>
    void UpdateAnnotation(string key, string value);

    /// <summary>Clears an annotation set with <see cref="UpdateAnnotation"/>.</summary>
    void RemoveAnnotation(string key);

    /// <summary>Records a crash of this process caused by <paramref name="e"/>.</summary>
    void RecordCrash(Exception e);

    /// <summary>Records a crash report for <paramref name="e"/> without ending the process.</summary>
    void RecordSimulatedCrash(string comments, Exception e);

    /// <summary>
    /// The message that hands the crash handler's pipe, the product and the annotations of this
    /// reporter to another process, so its crashes reach the same handler.
    /// </summary>
    CrashpadInitialization CreateCrashpadInitializationMessage();

    /// <summary>The report counts of the crash database; null when they can't be read.</summary>
    DatabaseStats? DumpStatus();
}
