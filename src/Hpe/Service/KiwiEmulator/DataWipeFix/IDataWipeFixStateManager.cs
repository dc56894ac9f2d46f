using System;
using System.Collections.Generic;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Defines the public interface for managing the persistence, retrieval, and synchronization logic of the
    /// Userdata wipe fix module state across multiple user accounts. This manager acts as the central persistent store
    /// and cross-account reconciler for application installation states.
    /// </summary>
    public interface IDataWipeFixStateManager : IScopeHosted, IScopeHost
    {
        /// <summary>
        /// Observable state for DataWipeFix.
        /// </summary>
        IStateObservable<DataWipeFixModuleState> ObservableDataWipeState { get; }

        /// <summary>
        /// Retrieves the last captured application install request for a 
        /// given account Id.
        /// </summary>
        /// <param name="appLibraryId">The unique identifier of the Google UserId.</param>
        /// <returns>The captured snapshot of app library id state, or an empty snapshot if not found.</returns>
        UserAppLibrarySnapshot GetAppLibrarySnapshot(AppLibraryId appLibraryId);

        /// <summary>
        /// Determines if any user account has an active, tracked installed game.
        /// </summary>
        /// <returns>True if any tracked app has a non-pending reinstall state across all users.</returns>
        bool HasInstalledGamesInAnyLibrary();

        /// <summary>
        /// Captures the current installed applications for the active foreground user
        /// and the default user,updates the cross-account tracking state, 
        /// if the instance is newly started or API states changes.
        /// </summary>
        void CaptureAndUpdateDataWipeFixState();

        /// <summary>
        /// Cross-populates newly encountered installed applications into 
        /// other foreground application libraries and their respective saved snapshots to keep everything in sync.
        /// Returns a list of install requests for the foreground user.
        /// </summary>
        /// <param name="gamesToInstall">User-selected game package names for reinstallation.</param>
        /// <param name="foregroundAppLibraryId">The ID of the active foreground application library.</param>
        List<InstallGameRequest> GetInstallGameRequestsAndUpdateState(HashSet<string> gamesToInstall, AppLibraryId foregroundAppLibraryId);
        
        /// <summary>
        /// Removes an application library state and its associated snapshot from the persistent store completely.
        /// </summary>
        /// <param name="appLibraryId">The application library ID to remove.</param>
        void RemoveAppLibraryId(AppLibraryId appLibraryId);

        /// <summary>
        /// Determines if we are in the PersistRestart *grace period*. The intent is to eliminate the edge case received
        /// emulator API calls from affecting the state.
        /// </summary>
        /// <returns>True if the restart was requested less 30s ago.</returns>
        bool WasRestartRequestedRecently();

        /// <summary>
        /// Records the last emulator restart time.
        /// </summary>
        void SaveLastRestartTime();

        /// <summary>
        /// Notify this component when emulator API activities (install,uninstall,authchange requirests)
        /// can be paused, as a new install/API changes means userdata was wiped, so we do not want
        /// to capture the wiped state as the basis for data wipe logic.
        /// </summary>
        void SetSnapshotUpdatesPaused(bool isPaused);
    }

    /// <summary>
    /// Defines test interface for DataWipeFixStateManager.
    /// </summary>
    public interface IDataWipeFixStateManagerTestInterface : IDataWipeFixStateManager
    {
        /// <summary>
        /// Waits until every queued state change has been processed, so a test can check state
        /// without racing the observable updates. This matters for the grace period tracked by
        /// WasRestartRequestedRecently and SaveLastRestartTime, because a test must see the restart
        /// time that was saved before it checks whether a restart was requested recently.
        /// </summary>
        System.Threading.Tasks.Task ProcessAllStateChangesAsync();

        /// <summary>
        /// Sets the system boot time for testing purposes only.
        /// </summary>
        /// <param name="bootTimeUtc">The system boot time.</param>
        void SetSystemBootTime(DateTimeOffset bootTimeUtc);
    }
}
