using System;
using System.Collections.Generic;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    /// <summary>
    /// Measures a download's speed over a sliding window of its recent progress reports, so that the
    /// speed follows changes in the connection instead of averaging the whole download.
    /// </summary>
    public sealed class DownloadSpeedCalculator : IDownloadSpeedCalculator
    {
        /// <summary>
        /// How far back the reports that give the speed reach.
        /// </summary>
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

        private readonly IClock _clock;
        private readonly List<(DateTimeOffset Time, long Bytes)> _samples = new();

        public DownloadSpeedCalculator(IClock clock)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public DownloadSpeedResult RecordProgress(long finishedBytes, long totalBytes)
        {
            DateTimeOffset now = _clock.UtcNow;

            // Fewer bytes than before means the download started over: earlier reports no longer
            // tell its speed.
            if (_samples.Count > 0 && finishedBytes < _samples[^1].Bytes)
            {
                _samples.Clear();
            }

            _samples.Add((now, finishedBytes));

            // The oldest report kept is the newest one at least a window old, so the speed spans a
            // whole window once the download has run that long.
            while (_samples.Count > 1 && now - _samples[1].Time >= Window)
            {
                _samples.RemoveAt(0);
            }

            var (firstTime, firstBytes) = _samples[0];
            double seconds = (now - firstTime).TotalSeconds;
            long speed = seconds > 0 ? (long)((finishedBytes - firstBytes) / seconds) : 0;
            long remainingBytes = Math.Max(0, totalBytes - finishedBytes);
            long eta = speed > 0 ? (long)Math.Ceiling(remainingBytes / (double)speed) : 0;
            return new DownloadSpeedResult(speed, eta);
        }

        /// <summary>
        /// Creates a calculator on the service clock for each download.
        /// </summary>
        public sealed class Factory : IDownloadSpeedCalculator.IFactory
        {
            private readonly IClock _clock;

            public Factory(IClock clock)
            {
                _clock = clock;
            }

            public IDownloadSpeedCalculator Create() => new DownloadSpeedCalculator(_clock);
        }
    }
}
