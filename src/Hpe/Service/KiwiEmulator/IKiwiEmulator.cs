/*
 * Declares the contract for one running emulator instance: lifecycle events around start and stop,
 * the communication units for its subsystems, its active flags and policies, and user-data
 * cleanup. A nested factory builds instances from the owning module, the shared state observable,
 * a set of controllers, and a callback that reports how the emulator should exit.
 */
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.GpuControl;
using Google.Hpe.Service.KiwiEmulator.KiwiTombstoned;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.KiwiEmulator.Window;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator
{
    public interface IKiwiEmulator :
        IKiwiEmulatorController,
        IScopeHosted,
        IDisposable
    {
        /// <summary>
        /// The answer returned by the exit callback given to the factory: whether to exit
        /// gracefully, by which method, and an optional wait in milliseconds. The method defaults
        /// to Unspecified and the wait to null.
        /// </summary>
        public class GracefulExitDetails
        {
            public bool Graceful { get; }
            public EmulatorExitMethod ExitMethod { get; }
            public int? WaitTimeMs { get; }

            public GracefulExitDetails(bool graceful, EmulatorExitMethod exitMethod = EmulatorExitMethod.Unspecified, int? waitTimeMs = null)
            {
                this.Graceful = graceful;
                this.WaitTimeMs = waitTimeMs;
                this.ExitMethod = exitMethod;
            }
        }

        /// <summary>
        /// Raised on start with whether the start came from a snapshot. EmulatorStopping carries no
        /// data, while EmulatorStopped carries the exit details.
        /// </summary>
        event EventHandler<EmulatorStartedArgs> EmulatorStarted;
        event EventHandler EmulatorStopping;
        event EventHandler<EmulatorStoppedArgs> EmulatorStopped;

        IPcsCommUnit PcsCommUnit { get; }
        IKiwiVmCommUnit KiwiVmCommUnit { get; }
        ISecureEnvCommUnit SecureEnvCommUnit { get; }
        IEmulatorWindowUnit EmulatorWindowUnit { get; }
        IKiwiEmulatorSnapshotController SnapshotController { get; }
        ExperimentFlagSnapshot.Types.Features.Types.KiwiEmulatorFeature EmulatorLifetimeFlags { get; }
        ExperimentFlagSnapshot ExperimentFlagCheckout { get; }
        IKiwiEmulatorMemoryPolicy MemoryPolicy { get; }
        IDurationTimer DurationTimer { get; }
        string EmulatorSerialLogFile { get; }
        IAudioControlUnit AudioControlUnit { get; }
        IGpuControlCommUnit GpuControlCommUnit { get; }
        Task UpdateAndLogGpuSelectionAsync(GpuAdapter renderingGpu);
        Task CleanUpUserDataAsync(IAccessTokenProvider? accessTokenProvider = null);
        GraphicsApiType GraphicsApiInUse { get; }
        IKiwiTombstonedCommUnit KiwiTombstonedCommUnit { get; }
        bool IsUserDataNewlyCreated { get; }
        GuestFilesystemType PreferredFilesystemType { get; }
        IFileTransferCommService FileTransferCommService { get; }

        public interface IFactory
        {
            /// <summary>
            /// dynamicMemoryManagementEnabled is fixed for the instance at creation.
            /// exitEmulatorGracefully is a callback, so its answer is produced each time it is
            /// invoked rather than once at creation.
            /// </summary>
            IKiwiEmulator Create(
                IKiwiEmulatorModule kiwiEmulatorModule,
                MutableProtoObservable<KiwiEmulatorState> kiwiEmulatorState,
                IPhenotypeFlagsController phenotypeFlagsController,
                IPhenotypeController phenotypeController,
                IHardwareProvider hardwareProvider,
                IKiwiEmulatorScopedController scopedController,
                IHypervisorController hypervisorController,
                IRecorderLogger recorderLogger,
                IRecorderState recorderState,
                Func<IKiwiEmulator.GracefulExitDetails> exitEmulatorGracefully,
                bool dynamicMemoryManagementEnabled);
        }
    }
}
