using Google.Play.Games.OmahaInteg;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// One frame of an Omaha command's progress.
/// </summary>
public sealed record OmahaUpdateState
{
    public OmahaUpdateStatus UpdateStatus { get; init; }

    public OmahaAppCommandStatus CommandStatus { get; init; }

    /// <summary>The version the server offers; null when it offers none.</summary>
    public string? AvailableVersion { get; init; }

    public long BytesDownloaded { get; init; }

    public long TotalBytesToDownload { get; init; }

    /// <summary>Install progress in percent.</summary>
    public int InstallProgress { get; init; }

    public int InstallerResultCode { get; init; }

    public string CompletionMessage { get; init; } = "";

    /// <summary>The updater's error code, read when <see cref="UpdateStatus"/> is Error.</summary>
    public int OmahaErrorCode { get; init; }

    /// <summary>The command's exit code: <see cref="OmahaExitCodes.Success"/>, or why it failed.</summary>
    public int RelevantExitCode { get; init; }
}
