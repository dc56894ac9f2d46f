/*
 * Drives the lifecycle of one kind of app shortcut through a small state machine and records a
 * metrics event at each step. A subclass fixes the shortcut type and how the user's shortcut
 * preference is read, and may override how the installed state reacts to events. Callers pass the
 * stored AppShortcutDetails into each method, which changes its State in place. A create request,
 * at tracking start or from a client, moves the entry to pending. OnCreateOrUpdateRequestedAsync
 * then advances pending to installed and writes the shortcut only once installed. File checks,
 * moves and deletes go through IoOperations, and ShortcutUtil writes the shortcut itself.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.ShellUtils;

namespace Google.Hpe.Service.AppShortcuts.Strategies
{
    /// <summary>
    /// Base class to encapsulate shortcut strategy.
    /// </summary>
    internal abstract class ShortcutStrategy
    {
        /// <summary>
        /// Inputs to UpdateShortcutStateForEvent; each state handler maps one of these events to
        /// the next ShortcutState.
        /// </summary>
        protected enum ShortcutEvent
        {
            ReadyToCreate,
            CreateRequestReceived,
            ShortcutNotPresent,
        }

        protected static readonly Logger Log = Logger.ForEnclosingType();

        protected readonly IShortcutUtil ShortcutUtil;
        protected readonly IRecorderLogger RecorderLogger;
        protected readonly IIoOperations IoOperations;

        /// <summary>
        /// Fixed per subclass. It sets the Type of default entries and, through ToMetricsType, the
        /// location reported with every lifecycle event.
        /// </summary>
        public  abstract AppShortcutType AppShortcutType { get; }

        protected ShortcutStrategy(
            IShortcutUtil shortcutUtil,
            IRecorderLogger recorderLogger,
            IIoOperations ioOperations)
        {
            ShortcutUtil = Require.NotNull(shortcutUtil);
            RecorderLogger = Require.NotNull(recorderLogger);
            IoOperations = Require.NotNull(ioOperations);
        }

        /// <summary>
        /// Create the default state for a shortcut.
        /// </summary>
        public AppShortcutDetails CreateDefault()
        {
            // New entries start as not installed. No shortcut is written until a create request
            // moves them to pending and a later create-or-update call advances them to installed.
            return new AppShortcutDetails
            {
                State = ShortcutState.ShortcutNotInstalled,
                Type = AppShortcutType,
            };
        }

        public bool OnTrackingStarted(
            string packageName,
            AppShortcutDetails shortcutDetails,
            IUserSettingsController userSettingsController)
        {
            // The preference is logged as the numeric descriptor before it is checked, so the
            // metric is recorded whatever the user chose.
            DesktopShortcutPreference shortcutPreference = GetGameShortcutPreference(userSettingsController);
            LogShortcutLifecycleEvent(
                packageName,
                BattlestarEventCode.StartupShortcutUserSettings,
                (long)shortcutPreference,
                AppShortcutType.ToMetricsType());
            // The && short-circuits, so the state is left alone unless the preference is Create.
            // It returns true only on a real transition: not installed or installed become pending
            // and return true, while an entry already pending stays put and returns false.
            return shortcutPreference == DesktopShortcutPreference.Create &&
                UpdateShortcutStateForEvent(shortcutDetails, ShortcutEvent.CreateRequestReceived);
        }

        public void OnError(
            string packageName,
            AppShortcutDetails shortcutDetails,
            ShortcutEventResult shortcutEventResult)
        {
            // The failure code depends on whether the file exists at the stored path when the
            // error is reported, not when the failed operation began.
            bool isPresentOnDisk = IoOperations.FileExists(shortcutDetails.PathName);
            LogShortcutLifecycleEvent(
                packageName,
                isPresentOnDisk
                    ? BattlestarEventCode.EnsureShortcutFailure
                    : BattlestarEventCode.CreateShortcutFailure,
                (long)shortcutEventResult,
                AppShortcutType.ToMetricsType());
        }

        protected abstract DesktopShortcutPreference GetGameShortcutPreference(IUserSettingsController userSettingsController);

        public bool OnClientRequestReceived(
            AppShortcutDetails shortcutDetails)
        {
            return UpdateShortcutStateForEvent(shortcutDetails, ShortcutEvent.CreateRequestReceived);
        }

        public async Task OnCreateOrUpdateRequestedAsync(
            string packageName,
            AppShortcutDetails shortcutDetails,
            ShortcutDetails shellShortcutDetails)
        {
            // Checked against the stored path before merging, so it reflects where the shortcut
            // was last known to be. It also picks the verb used in the logs and the event code
            // recorded at the end.
            bool isShortcutPresent = IoOperations.FileExists(shortcutDetails.PathName);
            string operation = isShortcutPresent ? "update" : "create";
            var shortcutEventResult = ShortcutEventResult.GenericError;

            if (isShortcutPresent)
            {
                if (shortcutDetails.PathName != shellShortcutDetails.PathName)
                {
                    Log.Info($"{AppShortcutType} shortcut exists and needs to be renamed.");

                    try
                    {
                        // A failed move is only logged. The method still goes on to merge the
                        // details and call CreateShortcutAsync.
                        IoOperations.MoveFile(shortcutDetails.PathName, shellShortcutDetails.PathName);
                        Log.Info(
                            $"Renamed shortcut from {shortcutDetails.PathName}",
                            $"to {shellShortcutDetails.PathName}.");
                    }
                    catch (System.Exception exception)
                    {
                        Log.Error(
                            $"Could not rename shortcut from {shortcutDetails.PathName}",
                            $"to {shellShortcutDetails.PathName}: {exception:full}.");
                    }
                }
                else
                {
                    Log.Info($"{AppShortcutType} shortcut exists, but does not need to be renamed.");
                }
            }
            else if (UpdateShortcutStateForEvent(shortcutDetails, ShortcutEvent.ShortcutNotPresent))
            {
                // With the base handlers, ShortcutNotPresent leaves every state unchanged. This
                // branch is therefore reached only when an override of CreatedStateEventHandler
                // maps that event to another state while the entry is installed.
                Log.Info($"{AppShortcutType} shortcut does not exist, as it was externally deleted.");
                LogShortcutLifecycleEvent(
                    packageName,
                    BattlestarEventCode.EnsureShortcutDataPerturbation,
                    /*descriptor=*/1,
                    AppShortcutType.ToMetricsType());
            }
            else
            {
                Log.Info($"{AppShortcutType} shortcut does not exist, but wasn't expected to exist.");
            }

            // Copies the shell details into the stored entry and keeps the list of changed fields
            // for the final lifecycle event. Because this runs first, the directory below is taken
            // from the merged path.
            List<ShortcutLifecycleDetails.Types.ShortcutField> changedFields = shortcutDetails.MergeFrom(shellShortcutDetails);
            string directoryPath = System.IO.Path.GetDirectoryName(shortcutDetails.PathName);
            // With the base handlers this moves a pending entry to installed, and entries that are
            // not installed or already installed keep their state. The return value is ignored.
            UpdateShortcutStateForEvent(shortcutDetails, ShortcutEvent.ReadyToCreate);

            // Don't create the shortcut if it's not necessary.
            if (!IsCreationAllowed(shortcutDetails))
            {
                // Returning here skips the final lifecycle event, so nothing is recorded for
                // entries that have not reached installed.
                return;
            }

            // Create and/or update the shortcut.
            try
            {
                // A missing parent folder is created so the write can proceed. An exception from
                // either step is caught below, and the result stays GenericError unless the
                // exception is a ShortcutException.
                if (!IoOperations.DirectoryExists(directoryPath))
                {
                    Log.Info($"Directory {directoryPath} does not exist. Creating.");
                    IoOperations.CreateDirectory(directoryPath);
                }

                await ShortcutUtil.CreateShortcutAsync(shellShortcutDetails);

                shortcutEventResult = ShortcutEventResult.Success;
                Log.Info($"{AppShortcutType} shortcut for {packageName} {operation}d successfully.");
            }
            catch (ShortcutException exception)
            {
                // A ShortcutException carries its own result, which is mapped to the metrics enum;
                // any other exception leaves GenericError.
                shortcutEventResult = exception.ShortcutResult.ToMetricsType();
                Log.Error(
                    $"Failed to {operation} {AppShortcutType} shortcut for {packageName}: {exception:full}.");
            }
            catch (System.Exception exception)
            {
                Log.Error(
                    $"Failed to {operation} {AppShortcutType} shortcut for {packageName}: {exception:full}.");
            }

            // This is logged on success too. The event code is chosen by whether the file existed
            // at the start, and the descriptor carries the result, Success included, together with
            // the changed fields.
            LogShortcutLifecycleEvent(
                packageName,
                isShortcutPresent ? BattlestarEventCode.EnsureShortcutFailure : BattlestarEventCode.CreateShortcutFailure,
                (long)shortcutEventResult,
                AppShortcutType.ToMetricsType(),
                changedFields);
        }

        public void OnDeleteRequested(
            string packageName,
            AppShortcutDetails shortcutDetails)
        {
            // Deletes the file at the stored path and records the outcome, but leaves the entry's
            // State unchanged.
            string shortcutPath = shortcutDetails.PathName;
            ShortcutEventResult shortcutEventResult;

            if (IoOperations.FileExists(shortcutPath))
            {
                try
                {
                    Log.Info($"Deleting {shortcutDetails.Type} shortcut.");
                    IoOperations.DeleteFile(shortcutPath);
                    shortcutEventResult = ShortcutEventResult.Success;
                }
                catch (System.Exception ex)
                {
                    Log.Error($"Failed to delete{shortcutDetails.Type} shortcut: {ex.Message}");
                    shortcutEventResult = ShortcutEventResult.GenericError;
                }
            }
            else
            {
                Log.Warn($"{AppShortcutType} shortcut is already deleted.");
                // A missing file is reported with its own result rather than as an error, and no
                // exception is thrown.
                shortcutEventResult = ShortcutEventResult.ShortcutNotPresent;
            }

            LogShortcutLifecycleEvent(
                packageName,
                BattlestarEventCode.AppShortcutDeleted,
                (long)shortcutEventResult,
                AppShortcutType.ToMetricsType());
        }

        private bool IsCreationAllowed(
            AppShortcutDetails shortcutDetails)
        {
            return shortcutDetails.State == ShortcutState.ShortcutInstalled;
        }

        private bool UpdateShortcutStateForEvent(
            AppShortcutDetails shortcutDetails,
            ShortcutEvent shortcutEvent)
        {
            bool isStateUpdated = false;
            // Dispatches on the current state. A state without a handler yields null, which is
            // logged and treated as no change.
            ShortcutState? newState = shortcutDetails.State switch
            {
                ShortcutState.ShortcutNotInstalled => DefaultStateEventHandler(shortcutEvent),
                ShortcutState.ShortcutPendingInstallation => CreationPendingStateEventHandler(shortcutEvent),
                ShortcutState.ShortcutInstalled => CreatedStateEventHandler(shortcutEvent),
                _ => null,
            };
            if (!newState.HasValue)
            {
                Log.Error($"Could not find event handler for state {shortcutDetails.State}");
                return false;
            }

            // Only a real change is written and reported, so the result tells callers whether the
            // event moved the entry.
            if (newState.Value != shortcutDetails.State)
            {
                shortcutDetails.State = newState.Value;
                isStateUpdated = true;
            }

            return isStateUpdated;
        }

        private ShortcutState DefaultStateEventHandler(
            ShortcutEvent shortcutEvent)
        {
            return (shortcutEvent == ShortcutEvent.CreateRequestReceived) ?
                ShortcutState.ShortcutPendingInstallation : ShortcutState.ShortcutNotInstalled;
        }

        private ShortcutState CreationPendingStateEventHandler(
            ShortcutEvent shortcutEvent)
        {
            return shortcutEvent switch
            {
                ShortcutEvent.ReadyToCreate => ShortcutState.ShortcutInstalled,
                _ => ShortcutState.ShortcutPendingInstallation,
            };
        }

        /// <summary>
        /// Virtual so a subclass can change how an installed shortcut reacts. The base version
        /// sends it back to pending only on a new create request and otherwise keeps it installed.
        /// </summary>
        protected virtual ShortcutState CreatedStateEventHandler(
            ShortcutEvent shortcutEvent)
        {
            return (shortcutEvent == ShortcutEvent.CreateRequestReceived) ?
                ShortcutState.ShortcutPendingInstallation : ShortcutState.ShortcutInstalled;
        }

        private void LogShortcutLifecycleEvent(
            string packageName,
            BattlestarEventCode shortcutEvent,
            long descriptor,
            ShortcutLocation shortcutLocation,
            IEnumerable<ShortcutLifecycleDetails.Types.ShortcutField> changedFields = null)
        {
            var details = new RecordDetails
            {
                PackageDetails = new PackageDetails
                {
                    PackageName = packageName,
                },
                ShortcutLifecycleDetails = new ShortcutLifecycleDetails
                {
                    Location = shortcutLocation,
                },
            };

            // Only the create-or-update path supplies changed fields, so other events leave
            // AffectedFields empty.
            if (changedFields != null)
            {
                details.ShortcutLifecycleDetails.AffectedFields.AddRange(changedFields);
            }

            RecorderLogger.LogInstantEventWithDescriptor(shortcutEvent, descriptor, details);
        }
    }
}
