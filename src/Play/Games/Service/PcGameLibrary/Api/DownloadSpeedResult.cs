namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// The download speed measured at one progress report, and the time left at that speed.
    /// </summary>
    /// <param name="SpeedBytesPerSec">Bytes per second over the recent reports; 0 while unknown.</param>
    /// <param name="EtaSeconds">Seconds until the download finishes at that speed; 0 while unknown.</param>
    public readonly record struct DownloadSpeedResult(long SpeedBytesPerSec, long EtaSeconds);
}
