using System;
using System.Timers;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// The <see cref="IIdleCheckTimer"/> the program uses: a one-shot <see cref="System.Timers.Timer"/> that
    /// raises Elapsed once per Start.
    /// </summary>
    public sealed class IdleCheckTimerWrapper : IIdleCheckTimer
    {
        private readonly System.Timers.Timer _timer = new() { AutoReset = false };

        public TimeSpan Interval
        {
            get => TimeSpan.FromMilliseconds(_timer.Interval);
            set => _timer.Interval = value.TotalMilliseconds;
        }

        public bool Enabled => _timer.Enabled;

        public event ElapsedEventHandler Elapsed
        {
            add => _timer.Elapsed += value;
            remove => _timer.Elapsed -= value;
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();

        public void Dispose() => _timer.Dispose();
    }
}
