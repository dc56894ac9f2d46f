namespace Google.Hpe.Utils.Timing
{
    using Jab;

    /// <summary>
    /// Registers the system clock for the time, delay and timer services, and the event
    /// scheduler factory.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IClock), Factory = nameof(GetClock))]
    [Singleton(typeof(IDelayer), Factory = nameof(GetClock))]
    [Singleton(typeof(IDelayerLite), Factory = nameof(GetClock))]
    [Singleton(typeof(ITimer), Factory = nameof(GetClock))]
    [Singleton(typeof(IEventSchedulerFactory), implementationType: typeof(EventSchedulerFactory))]
    public interface ITimingServiceProvider
    {
        /// <summary>
        /// The shared <see cref="Clock"/>, which has no public constructor.
        /// </summary>
        public static Clock GetClock() => Clock.Instance;
    }
}
