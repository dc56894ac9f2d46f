/*
 * Keeps the latest Internet connectivity report and runs periodic checks while the runtime is in
 * certain lifecycle stages. The controller exists only while the phenotype flags controller is
 * active, and it is disposed when that scope is invalidated, which stops monitoring. Each
 * scheduled event runs one InternetHealthcheck and stores the report in the owner's field for
 * GetCachedInternetConnectivityReport. It then schedules the next event. HandleLifecycleStage
 * picks the interval from flags and starts or stops this loop.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.NetworkHealthcheck
{
    /// <summary>
    /// Scoped provider of INetworkHealthcheckModule.
    /// </summary>
    public class
        NetworkHealthcheck : Module<Runnable>, INetworkHealthcheckModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Holds Unspecified until the first check completes, which sets it apart from the
        /// UnknownConnectivity that a finished but inconclusive check reports. The controller
        /// replaces the whole report after each check.
        /// </summary>
        private InternetConnectivityReport _internetConnectivity =
            new InternetConnectivityReport(DateTime.Now,
                PcsSystemHealthReport.Types.Connectivity.Unspecified);

        public NetworkHealthcheck(IPhenotypeModule phenotypeModule, IEventSchedulerFactory eventSchedulerFactory) : base()
        {
            Require.NotNull(phenotypeModule);
            Require.NotNull(eventSchedulerFactory);
            Controller =
                WhenActive(phenotypeModule.FlagsController)
                    .BlockingProvide<INetworkHealthcheckModule.IController>(
                        c => new ControllerImpl(this, c, eventSchedulerFactory)).DisposeOnInvalidated();
        }

        /// <summary>
        /// Networkcheck module controller.
        /// </summary>
        public Scoped<INetworkHealthcheckModule.IController> Controller { get; }

        public InternetConnectivityReport GetCachedInternetConnectivityReport()
        {
            return _internetConnectivity;
        }

        /// <summary>
        /// NetworkHealthcheck module controller implementation.
        /// </summary>
        private class ControllerImpl : INetworkHealthcheckModule.IController, IDisposable
        {
            private readonly NetworkHealthcheck _owner;
            private readonly IPhenotypeFlagsController _phenotypeFlagsController;
            private readonly InternetHealthcheck _internetHealthcheck;

            private readonly IEventScheduler _eventScheduler;
            private AtomicInteger _rawHealthcheckIntervalSec;
            private AtomicBoolean _isMonitoring;

            public ControllerImpl(NetworkHealthcheck owner,
                IPhenotypeFlagsController phenotypeFlagsController, IEventSchedulerFactory eventSchedulerFactory)
            {
                _owner = owner;
                _internetHealthcheck = new InternetHealthcheck(Clock.Instance);

                _phenotypeFlagsController = phenotypeFlagsController;
                // Initial value from the default-interval flag; each starting stage in
                // HandleLifecycleStage sets its own interval before calling TryStartMonitoring.
                _rawHealthcheckIntervalSec.Value =
                    phenotypeFlagsController.Flags.NetworkFeature.ServiceInternetHealthcheckDefaultIntervalSec;
                _eventScheduler = eventSchedulerFactory.Create(MonitorNetworkHealth);
            }

            private void TryStartMonitoring()
            {
                // The compare-and-set lets only one caller schedule the first event, so repeated
                // start stages don't stack events. When monitoring is already running, a new
                // interval only takes effect at the next reschedule.
                if (_isMonitoring.CompareAndSet(false, true))
                {
                    _log.Info("starting monitoring.");
                    _eventScheduler.RescheduleEvent(TimeSpan.FromSeconds(_rawHealthcheckIntervalSec.Value), false);
                }
            }

            private void TryStopMonitoring()
            {
                if (_isMonitoring.CompareAndSet(true, false))
                {
                    _log.Info("stopping monitoring.");
                    _eventScheduler.Unschedule();
                }
            }

            private void MonitorNetworkHealth()
            {
                // The scheduler callback starts the async check without awaiting it;
                // MonitorNetworkHealthAsync catches its own exceptions.
                MonitorNetworkHealthAsync();
            }

            private async System.Threading.Tasks.Task MonitorNetworkHealthAsync()
            {
                try
                {
                    var report = await _internetHealthcheck.InternetReachableAsync();

                    // The report is stored even if monitoring was stopped meanwhile, so the cache
                    // reflects the most recently finished check.
                    _owner._internetConnectivity = report;
                    _log.Info($"Internet connectivity: {report.Connectivity}," +
                              $"timestamp: {report.Timestamp}");

                    // A zero or negative interval ends the checks after this one. _isMonitoring
                    // stays true, so TryStartMonitoring will not schedule again until a stop stage
                    // resets it.
                    if (_rawHealthcheckIntervalSec.Value <= 0)
                    {
                        _log.Info($"Internet connectivity checks disabled, interval was:" +
                                  $"{_rawHealthcheckIntervalSec.Value}");
                        return;
                    }

                    // Skipped when TryStopMonitoring ran while the check was in flight, so the
                    // pending check does not undo a stop.
                    if (_isMonitoring)
                    {
                        _eventScheduler.RescheduleEvent(
                            TimeSpan.FromSeconds(_rawHealthcheckIntervalSec.Value), false);
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"unexpected exception: {e}");
                }
            }

            public void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage)
            {
                var networkFeatureFlags = _phenotypeFlagsController.Flags.NetworkFeature;
                switch (lifecycleStage)
                {
                    // Available and Preview use the high-frequency interval, Ga and Premium use
                    // the default one, and any other stage stops monitoring.
                    case RuntimeModuleState.Types.LifecycleStage.Available:
                    case RuntimeModuleState.Types.LifecycleStage.Preview:
                        _rawHealthcheckIntervalSec.Value =
                            networkFeatureFlags.ServiceInternetHealthcheckHighFreqIntervalSec;
                        TryStartMonitoring();
                        break;
                    case RuntimeModuleState.Types.LifecycleStage.Ga:
                    case RuntimeModuleState.Types.LifecycleStage.Premium:
                        _rawHealthcheckIntervalSec.Value =
                            networkFeatureFlags.ServiceInternetHealthcheckDefaultIntervalSec;
                        TryStartMonitoring();
                        break;
                    default:
                        TryStopMonitoring();
                        break;
                }
            }

            /// <summary>
            /// Called when the Controller scope is invalidated, so the schedule does not outlive
            /// the flags controller.
            /// </summary>
            public void Dispose()
            {
                TryStopMonitoring();
            }
        }
    }
}
