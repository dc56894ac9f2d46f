using Google.Play.Games.Metrics;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Play.Games.Feedback;

/// <summary>
/// The settings of one feedback window: its texts, where the report comes from, the limits of
/// log collection and the events it records.
/// </summary>
public interface IFeedbackViewModelProperties
{
    /// <summary>The Windows version reported with the feedback.</summary>
    string WindowsOsVersion { get; }

    /// <summary>The feedback window's title.</summary>
    string WindowTitle { get; }

    /// <summary>Which surface the report is sent from.</summary>
    FeedbackSource FeedbackSource { get; }

    /// <summary>How long the collectors may run, in milliseconds.</summary>
    long SystemInfoCollectionTimeoutMs { get; }

    /// <summary>Log files last written longer ago than this many hours are left out.</summary>
    long LogfileAgeThresholdHours { get; }

    /// <summary>The same as <see cref="LogfileAgeThresholdHours"/>, for installer logs.</summary>
    long InstallerLogfileAgeThresholdHours { get; }

    /// <summary>
    /// Backed-up logs are added only while the collected logs stay within this many bytes.
    /// </summary>
    long ReportSizeThresholdBytes { get; }

    /// <summary>Recorded when log collection runs out of time.</summary>
    BattlestarEventCode LogsCollectionTimeoutEventCode { get; }

    /// <summary>Recorded when a report was sent.</summary>
    BattlestarEventCode FeedbackSubmittedEventCode { get; }

    /// <summary>Recorded when backed-up logs were left out to keep the report within its size.</summary>
    BattlestarEventCode FeedbackBackupLogsSkippedSizeLimitReachedEventCode { get; }
}
