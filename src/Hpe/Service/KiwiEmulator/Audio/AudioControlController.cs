using System;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Play.Games.Service.Emulator.API;
using Grpc.Core;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>Real-time audio synchronizer between host and kiwi emulator.</summary>
    public interface IAudioControlController
    {
        /// <summary>Gets the observable audio session state.</summary>
        /// <remarks>This observes the state of the IAudioControlController.</remarks>
        IStateObservable<Service.V1.AudioSessionState> ObservableAudioSessionState { get; }

        /// <summary>Initializes pertinent volume state from the emulator.</summary>
        /// <param name="guestDisplayId">Guest's display ID.</param>
        /// <param name="hostDisplayId">Host's display ID.</param>
        /// <param name="volumeLevel">Emulator's Android audio volume.</param>
        /// <param name="isVolumeMuted">Emulator's Android audio mute state.</param>
        void SetInitialVolume(int guestDisplayId, long hostDisplayId, float volumeLevel, bool isVolumeMuted);

        /// <summary>
        /// Raised when the guest reports a new Android volume setting, so the host can mirror it.
        /// The ChangeVolumeSettingArgs type is the same one used by the module and unit events of
        /// the same name.
        /// </summary>
        event EventHandler<ChangeVolumeSettingArgs> VolumeSettingChangeRequested;

        /// <summary>
        /// Gets the index which is used for Android PCM device setup to the virtio-snd device on the guest vm.
        /// Does not match with the card index on host. Always set it on Card 0 on the host. Also applies to the single-instance case.
        /// Index used to mute streams on the host.
        /// </summary>
        int PcmCardIndex { get; }

        /// <summary>Releases the controller to be available for other host application.</summary>
        void Release();

        /// <summary>Syncs the guest and host volume state.</summary>
        void SynchronizeVolumeState();
    }

    /// <summary>Defines the test interface for AudioControlController.</summary>
    public interface IAudioControlControllerTestInterface
    {
        /// <summary>Requests the emulator to change volume.</summary>
        /// <remarks>This is only used for testing.</remarks>
        void RequestVolumeChangeFromPcs(ChangeVolumeControlRequestArgs args);

        /// <summary>Requests the emulator to change volume.</summary>
        /// <remarks>This is only used for testing.</remarks>
        void RequestVolumeChangeFromKiwiVm(ProcessSidebarUserActionRequestArgs args);

        /// <summary> Sets the guest display id.</summary>
        void SetGuestDisplayId(int id);

        /// <summary> Sets the Host display id.</summary>
        void SetHostDisplayId(int id);

        /// <summary>Process the state changes.</summary>
        System.Threading.Tasks.Task ProcessAllStateChangesAsync();
    }
}
