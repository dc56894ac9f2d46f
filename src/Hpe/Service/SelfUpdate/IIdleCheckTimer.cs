using System;
using System.Timers;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// Defines an interface for timer to check for idle.
    /// </summary>
    public interface IIdleCheckTimer : IDisposable
    {
        /// <summary>
        /// Gets or sets the interval at which to raise the Elapsed event.
        /// </summary>
        TimeSpan Interval { get; set; }

        /// <summary>
        /// Gets whether the timer should raise the Elapsed event.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Occurs when the Interval has elapsed.
        /// </summary>
        event ElapsedEventHandler Elapsed;

        /// <summary>
        /// Stops raising the Elapsed event.
        /// </summary>
        void Stop();

        /// <summary>
        /// Starts raising the Elapsed event by setting Enabled to true.
        /// </summary>
        void Start();
    }
}
