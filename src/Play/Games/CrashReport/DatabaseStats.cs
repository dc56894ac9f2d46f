namespace Google.Play.Games.CrashReport;

/// <summary>
/// Counts of the crash reports in the crash handler's database, by upload state.
/// </summary>
public record DatabaseStats(int NumPending, int NumUploaded, int NumSkipped);
