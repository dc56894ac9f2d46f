using System.IO;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// Gathers one part of a feedback report: files written into the report's directory and/or
/// fields of the shared <see cref="SessionDependentOutput"/>.
/// </summary>
public interface ILogFilesCollector : IDisposable
{
    /// <summary>
    /// Called once when the feedback window is built; slow work that does not depend on the
    /// request (e.g. running a diagnostics tool) can start here.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Adds this collector's part for <paramref name="request"/> to
    /// <paramref name="logDirectory"/> and <paramref name="sessionDependentOutput"/>.
    /// </summary>
    Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken);
}
