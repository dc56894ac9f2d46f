using System;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Runtime
{
    // Holds all the timing policy values for the service runtime. This can enable consumers to more
    // easily update test parameters centrally.
    internal readonly struct LifecyclePolicy
    {
        /// <summary>
        /// Only this controller is kept; the clock and factory are used once in the constructor to
        /// build Timings and are not stored.
        /// </summary>
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private readonly Func<bool> _canEnterDeepIdle;

        internal LifecyclePolicy(
            IClock clock,
            ILifecycleTimingsDelaysFactory delaysFactory,
            IPhenotypeFlagsController phenotypeFlagsController,
            Func<bool> canEnterDeepIdle)
        {
            Require.NotNull(clock);
            Require.NotNull(delaysFactory);
            _phenotypeFlagsController =
                Require.NotNull(phenotypeFlagsController);
            _canEnterDeepIdle = Require.NotNull(canEnterDeepIdle);
            // The delays object reads flags through this same controller, so Timings follows flag
            // changes without being rebuilt.
            Timings = new LifecycleTimings(clock, delaysFactory.Create(_phenotypeFlagsController));
        }

        public LifecycleTimings Timings { get; }

        // Override with the EnableDeepIdleState setting first.
        // Otherwise defer to the experiment flags. Either way, deep idle must also be enterable.
        public bool IsDeepIdleAllowed =>
            (TryParse(Properties.EmulatorSettings.Default.EnableDeepIdleState) ??
            _phenotypeFlagsController.Flags.LifecycleFeature.EnableDeepIdleState) &&
            _canEnterDeepIdle.Invoke();

        /// <summary>
        /// Any value bool.Parse rejects, including null or empty text, yields null so the
        /// experiment flag decides instead of an exception.
        /// </summary>
        private static bool? TryParse(string s)
        {
            try
            {
                return bool.Parse(s);
            }
            catch
            {
                return null;
            }
        }
    }
}
