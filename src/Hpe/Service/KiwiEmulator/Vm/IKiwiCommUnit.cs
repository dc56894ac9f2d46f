using System;
using Google.Hpe.Service.Monitoring;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.Vm
{
    /// <summary>
    /// Defines the KiwiVm communication layer between the game PC server and the guest VM.
    /// </summary>
    public interface IKiwiVmCommUnit
    {
        /// <summary>
        /// Gets the KiwiVm Communication state.
        /// </summary>
        IStateObservable<KiwiVmCommState> ObservableKiwiVmCommState { get; }

        /// <summary>
        /// Gets the KiwiVm Controller.
        /// </summary>
        IKiwiVmCommController Controller { get; }

        /// <summary>
        /// Gets the pipe name given.
        /// </summary>
        string PipeName { get; }

        /// <summary>
        /// event indicating that the connection has received a stop process request.
        /// </summary>
        event EventHandler<UserExitGameFromVmRequestArgs>? GameExitRequested;

        /// <summary>
        /// Event indicating that KiwiVm has received a security signal trigger.
        /// </summary>
        event EventHandler<SecurityTriggerArgs>? SecurityTriggerReceived;

        /// <summary>
        /// Event indicating that KiwiVm has received a security signal
        /// </summary>
        event EventHandler<SecuritySignalArgs>? SecuritySignalReceived;
        /// <summary>
        /// Event indicating that KiwiVm has received a request for Foregrounding permission.
        /// </summary>
        event EventHandler<ForegroundingPermissionReceivedArgs>? ForegroundingPermissionReceived;

        /// <summary>
        /// Event indicating that KiwiVm has received a new system health report.
        /// </summary>
        event EventHandler<KiwiVmSystemHealthReportArgs>? KiwiVmSystemHealthReportReceived;

        /// <summary>
        /// Event indicating that KiwiVm has received a new sleep VM response.
        /// </summary>
        event EventHandler<SleepVmResponse>? SleepVmResponseReceived;

        /// <summary>
        /// Event indicating that KiwiVm has received a new snapshot VM response.
        /// </summary>
        event EventHandler<SnapshotVmResponse>? SnapshotVmResponseReceived;

        /// <summary>
        /// Event indicating that KiwiVm has received an add guest display response.
        /// </summary>
        event EventHandler<AddGuestDisplayResponseArgs>? AddGuestDisplayResponseReceived;

        /// <summary>
        /// Event that indicates a change to the state of the Guest Display.
        /// </summary>
        event EventHandler<KiwiVmDisplayStateReceivedArgs>? KiwiVmDisplayStateReceived;

        /// <summary>
        /// Indicates that KiwiVm has received a process sidebar user action request.
        /// </summary>
        event EventHandler<ProcessSidebarUserActionRequestArgs>? ProcessSidebarUserActionRequested;
    }

    /// <summary>
    /// Test-only interface for KiwiVm communication unit testing.
    /// </summary>
    public interface IKiwiVmCommUnitTestInterface : IKiwiVmCommUnit
    {
        /// <summary>
        /// Triggers the process sidebar user action request for testing.
        /// </summary>
        void TriggerProcessSidebarUserActionRequested(ProcessSidebarUserActionRequestArgs args);
    }
}
