using System;

namespace Google.Play.Games.LifeCycle;

/// <summary>
/// The process-wide facts the crash reporting of this process is keyed by.
/// </summary>
public static class CrashReporterApi
{
    private static readonly string _sessionId = Guid.NewGuid().ToString();

    /// <summary>
    /// The id of this process's crash reporting session: created once per process, the same on
    /// every call, and sent with each crash report this process uploads.
    /// </summary>
    public static string GetSessionId() => _sessionId;
}
