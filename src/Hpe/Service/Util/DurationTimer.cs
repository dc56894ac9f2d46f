/*
 * Measures TimingDuration spans against one stopwatch started at construction. CreateDuration
 * records the start offset in milliseconds, and SetDurationLength later fills in the length as
 * elapsed time minus that start. Time spent between Pause and Resume is excluded from both values.
 */
using System.Diagnostics;

using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.Util
{
    public class DurationTimer : IDurationTimer
    {
        private readonly Stopwatch _stopWatch;

        public DurationTimer()
        {
            _stopWatch = Stopwatch.StartNew();
        }

        public TimingDuration CreateDuration()
        {
            return new TimingDuration
            {
                StartMs =
                    (ulong)_stopWatch.ElapsedMilliseconds
            };
        }

        public void SetDurationLength(TimingDuration duration)
        {
            duration.LengthMs = (ulong)_stopWatch.ElapsedMilliseconds - duration.StartMs;
        }

        public void Pause()
        {
            _stopWatch.Stop();
        }

        public void Resume()
        {
            _stopWatch.Start();
        }
    }
}
