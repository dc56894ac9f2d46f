namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// Measures the speed of one download from its progress reports. A download that restarts gets a
    /// new calculator.
    /// </summary>
    public interface IDownloadSpeedCalculator
    {
        /// <summary>
        /// Records that <paramref name="finishedBytes"/> of <paramref name="totalBytes"/> are
        /// downloaded now, and returns the speed and time left.
        /// </summary>
        DownloadSpeedResult RecordProgress(long finishedBytes, long totalBytes);

        /// <summary>
        /// Creates a calculator for each download.
        /// </summary>
        public interface IFactory
        {
            IDownloadSpeedCalculator Create();
        }
    }
}
