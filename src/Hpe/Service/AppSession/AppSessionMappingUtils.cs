/*
 * Translates enum values between the message types used by different parts of the service: task
 * launch failures, emulator stop and request-failure reasons, app exit reasons, window modes and
 * sidebar visibility. The app session stopping reason is the hub: two methods produce it, from
 * emulator request failures and from app exit reasons, and three consume it, turning it into a
 * launch failure reason, an interaction failure reason or a game ended reason. Every method is a
 * static switch with no shared state, so calls can come in any order. Each switch has a fallback
 * arm, so an unlisted input, including a numeric value the enum does not declare, yields a default
 * instead of an exception. The window mode and sidebar converters come in inverse pairs.
 */
using System;

namespace Google.Hpe.Service.AppSession
{
    public static class AppSessionMappingUtils
    {
        public static LaunchFailureReasonWrapper.Types.LaunchFailureReason ConvertTaskLaunchFailureReason(
            V1.TaskLaunchFailure.Types.FailureReason reason)
        {
            // Maps the six named task failure reasons one-to-one by name. This method returns only
            // those six values or Unspecified, while ConvertAppSessionStoppingReasonAtStart
            // returns other members of the same launch failure enum.
            switch (reason)
            {
                case V1.TaskLaunchFailure.Types.FailureReason.InsufficientDiskSpace:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.InsufficientDiskSpace;
                case V1.TaskLaunchFailure.Types.FailureReason.TaskCrashed:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.TaskCrashed;
                case V1.TaskLaunchFailure.Types.FailureReason.EmulatorCrashed:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.EmulatorCrashed;
                case V1.TaskLaunchFailure.Types.FailureReason.HeartbeatMissed:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.HeartbeatMissed;
                case V1.TaskLaunchFailure.Types.FailureReason.DeviceConnectedConfigError:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.DeviceConnectedConfigError;
                case V1.TaskLaunchFailure.Types.FailureReason.DeviceNotControllable:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.DeviceNotControllable;
                // Catches the source enum's own unspecified value and any undeclared number cast
                // to the enum type.
                default:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.Unspecified;
            }
        }
        
        public static GameEndedReasonWrapper.Types.GameEndedReason ConvertEmulatorStoppingReason(
            Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason reason)
        {
            // Only two outcomes exist here. Succeeded and Killed both count as an ordinary Exited,
            // and every other stopping reason, including an unspecified or undeclared one, reads
            // as Crashed. The discard arm makes the switch expression exhaustive, so it cannot
            // throw a SwitchExpressionException.
            return reason switch
            {
                Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason.Succeeded =>
                    GameEndedReasonWrapper.Types.GameEndedReason.Exited,
                Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason.Killed =>
                    GameEndedReasonWrapper.Types.GameEndedReason.Exited,
                _ => GameEndedReasonWrapper.Types.GameEndedReason.Crashed
            };
        }

        /// <summary>
        ///     Convert the EmulatorStoppingReasons in to AppSessionStoppingReasons
        /// </summary>
        public static AppSessionState.Types.Stopping.Types.StoppingReason ConvertToAppSessionStoppingReason(
            Emulator.EmulatorRequestResult.Types.Failure.Types.Reason reason)
        {
            // Most failure reasons map by name. Four are renamed, and the comments on those arms
            // trace what the renamed value becomes in the three methods below that take a stopping
            // reason.
            switch (reason)
            {
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.ExceededRetryLimit:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.ExceededRetryLimit;
                // CommandPerformedInVain has no stopping reason of its own and folds into
                // GeneralCloudServicesError. Downstream that value becomes Unknown as a launch
                // failure, TemporaryServiceIssue as an interaction failure and Exited as a game
                // ended reason.
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.CommandPerformedInVain:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.GeneralCloudServicesError;
                // ProtocolException becomes BadRequest. ConvertAppSessionStoppingReasonAtStart has
                // no BadRequest arm, so it ends there as Unspecified, while
                // ToInteractionFailureReason turns it into FailedToLaunchGame.
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.ProtocolException:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.BadRequest;
                // Traced example: KnownSymptomaticFailure becomes ErrOutOfMemoryGpu here, then
                // KnownSymptomaticFailure again in ConvertAppSessionStoppingReasonAtStart,
                // OutOfGpuMemory in ToInteractionFailureReason, and Unspecified in
                // ConvertToGameEndedReason, which has no arm for it.
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.KnownSymptomaticFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.ErrOutOfMemoryGpu;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.AbandonForDriverIncompatibility:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.AbandonForDriverIncompatibility;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.ModuleLoadRetryFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.ModuleLoadRetryFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.RendererDeviceLost:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.RendererDeviceLost;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.BootFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.BootFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.DecoderRetry:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.DecoderRetry;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.RendererCreationFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.RendererCreationFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.CreateSessionFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.CreateSessionFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.SessionShutdownRetryFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.SessionShutdownRetryFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.RecordingRetryFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.RecordingRetryFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.TooManyEncoderCreationFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.TooManyEncoderCreationFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.RecordingDirectoryCreationFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.RecordingDirectoryCreationFailure;
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.StreamingRetryFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.StreamingRetryFailure;
                // KnownTransientFailure becomes the generic Other.
                // ConvertAppSessionStoppingReasonAtStart turns Other back into
                // KnownTransientFailure, so that round trip keeps the transient meaning, but
                // ToInteractionFailureReason maps Other to MisconfiguredSystem.
                case Emulator.EmulatorRequestResult.Types.Failure.Types.Reason.KnownTransientFailure:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.Other;
                // Unknown is kept apart from the Other used for known transient failures. No
                // consumer in this class has an arm for Unknown, so it becomes Unspecified as a
                // launch failure, MisconfiguredSystem as an interaction failure and Unspecified as
                // a game ended reason.
                default:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.Unknown;
            }
        }

        /// <summary>
        ///     Convert the V1 stopping details message to App session state's
        /// </summary>
        public static AppSessionState.Types.Stopping.Types.StoppingReason
            ConvertToAppSessionStoppingReasonFromAppExitReason(V1.AppStoppingDetails.Types.AppExitReason reason)
        {
            // Each of the nine named exit reasons maps by name. Every result has an arm in
            // ConvertToGameEndedReason, so after both steps only ScreenshotTimeoutCrash changes
            // spelling, to ScreenshotTimeout. None of the nine has an arm in
            // ConvertAppSessionStoppingReasonAtStart or ToInteractionFailureReason, so those
            // return Unspecified and MisconfiguredSystem for them.
            switch (reason)
            {
                case V1.AppStoppingDetails.Types.AppExitReason.ClientRequested:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.ClientRequested;
                case V1.AppStoppingDetails.Types.AppExitReason.RendererDeviceLostCrash:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.RendererDeviceLostCrash;
                case V1.AppStoppingDetails.Types.AppExitReason.RendererDisconnectedCrash:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.RendererDisconnectedCrash;
                case V1.AppStoppingDetails.Types.AppExitReason.ScreenshotTimeoutCrash:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.ScreenshotTimeoutCrash;
                case V1.AppStoppingDetails.Types.AppExitReason.PlayerStopped:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.PlayerStopped;
                case V1.AppStoppingDetails.Types.AppExitReason.MsiTerminated:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.MsiTerminated;
                case V1.AppStoppingDetails.Types.AppExitReason.AppUnnavigated:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.AppUnnavigated;
                case V1.AppStoppingDetails.Types.AppExitReason.OtherTransient:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.OtherTransient;
                case V1.AppStoppingDetails.Types.AppExitReason.KilledByTimeout:
                    return AppSessionState.Types.Stopping.Types.StoppingReason
                        .KilledByTimeout;
                // Unmatched exit reasons become Unknown, and ConvertToGameEndedReason later turns
                // that into Unspecified.
                default:
                    return AppSessionState.Types.Stopping.Types.StoppingReason.Unknown;
            }
        }

        /// <summary>
        ///     Convert from the app session stopping reason to launch failure to determine if launching of the game can
        ///     retried by game loader in crunch.
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public static LaunchFailureReasonWrapper.Types.LaunchFailureReason ConvertAppSessionStoppingReasonAtStart(
            AppSessionState.Types.Stopping.Types.StoppingReason reason)
        {
            // Most arms map by name back to the launch failure enum. This undoes the renames made
            // by ConvertToAppSessionStoppingReason for ErrOutOfMemoryGpu and Other, but not for
            // GeneralCloudServicesError or BadRequest.
            switch (reason)
            {
                case AppSessionState.Types.Stopping.Types.StoppingReason.ErrOutOfMemoryGpu:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.KnownSymptomaticFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ModuleLoadRetryFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.ModuleLoadRetryFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.AbandonForDriverIncompatibility:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.AbandonForDriverIncompatibility;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ExceededRetryLimit:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.ExceededRetryLimit;
                // GeneralCloudServicesError yields Unknown, a member separate from the Unspecified
                // returned by the default arm.
                case AppSessionState.Types.Stopping.Types.StoppingReason.GeneralCloudServicesError:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.Unknown;
                // No method in this class produces DisplayConfigurationFailure or LaunchTimeout as
                // a stopping reason, so these arms apply only to reasons set some other way.
                case AppSessionState.Types.Stopping.Types.StoppingReason.DisplayConfigurationFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.DisplayConfigurationFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.RendererDeviceLost:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.RendererDeviceLost;
                case AppSessionState.Types.Stopping.Types.StoppingReason.BootFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.BootFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.DecoderRetry:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.DecoderRetry;
                case AppSessionState.Types.Stopping.Types.StoppingReason.RendererCreationFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.RendererCreationFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.CreateSessionFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.CreateSessionFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.SessionShutdownRetryFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.SessionShutdownRetryFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.RecordingRetryFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.RecordingRetryFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.TooManyEncoderCreationFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.TooManyEncoderCreationFailure;

                // Known transient failure - should not go through game lifecycle
                case AppSessionState.Types.Stopping.Types.StoppingReason.Other:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.KnownTransientFailure;

                case AppSessionState.Types.Stopping.Types.StoppingReason.RecordingDirectoryCreationFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.RecordingDirectoryCreationFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.StreamingRetryFailure:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.StreamingRetryFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.LaunchTimeout:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.LaunchTimeout;

                // Lands here as Unspecified: BadRequest, Unknown, ServiceUnavailable, and every
                // reason that ConvertToAppSessionStoppingReasonFromAppExitReason can return.
                default:
                    return LaunchFailureReasonWrapper.Types.LaunchFailureReason.Unspecified;
            }
        }

        /// <summary>
        ///     Converts AppSessionState reason to the Interaction message type
        /// </summary>
        /// <param name="reason">AppSessionStopping Reason</param>
        /// <returns>The equivalent interaction failure reason</returns>
        public static Interaction.InteractionFailureReason ToInteractionFailureReason(
            AppSessionState.Types.Stopping.Types.StoppingReason reason)
        {
            // Many stopping reasons collapse into a handful of interaction categories. The default
            // is MisconfiguredSystem, not an unspecified value, so every unlisted reason is
            // reported as a misconfiguration.
            switch (reason)
            {
                case AppSessionState.Types.Stopping.Types.StoppingReason.ErrOutOfMemoryGpu:
                    return Interaction.InteractionFailureReason.OutOfGpuMemory;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ModuleLoadRetryFailure:
                    return Interaction.InteractionFailureReason.ModuleLoadFailure;

                // These five labels fall through to one return. RecordingDirectoryCreationFailure
                // and ServiceUnavailable reach the same TemporaryServiceIssue through separate
                // arms below, so changing this bucket means editing three places.
                case AppSessionState.Types.Stopping.Types.StoppingReason.AbandonForDriverIncompatibility:
                case AppSessionState.Types.Stopping.Types.StoppingReason.ExceededRetryLimit:
                case AppSessionState.Types.Stopping.Types.StoppingReason.GeneralCloudServicesError:
                case AppSessionState.Types.Stopping.Types.StoppingReason.DisplayConfigurationFailure:
                case AppSessionState.Types.Stopping.Types.StoppingReason.RendererDeviceLost:
                    return Interaction.InteractionFailureReason.TemporaryServiceIssue;

                case AppSessionState.Types.Stopping.Types.StoppingReason.DecoderRetry:
                    return Interaction.InteractionFailureReason.DecoderFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.RecordingDirectoryCreationFailure:
                    return Interaction.InteractionFailureReason.TemporaryServiceIssue;

                // BootFailure and Other return the same value as the default arm. Listing them
                // only makes the choice explicit; it changes nothing.
                case AppSessionState.Types.Stopping.Types.StoppingReason.BootFailure:
                case AppSessionState.Types.Stopping.Types.StoppingReason.Other:
                    return Interaction.InteractionFailureReason.MisconfiguredSystem;

                case AppSessionState.Types.Stopping.Types.StoppingReason.StreamingRetryFailure:
                    return Interaction.InteractionFailureReason.StreamingFailure;
                case AppSessionState.Types.Stopping.Types.StoppingReason.BadRequest:
                    return Interaction.InteractionFailureReason.FailedToLaunchGame;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ServiceUnavailable:
                    return Interaction.InteractionFailureReason.TemporaryServiceIssue;

                // Also catches RendererCreationFailure, CreateSessionFailure,
                // SessionShutdownRetryFailure, RecordingRetryFailure,
                // TooManyEncoderCreationFailure, Unknown, and every reason derived from an app
                // exit reason.
                default:
                    return Interaction.InteractionFailureReason.MisconfiguredSystem;
            }
        }

        public static GameEndedReasonWrapper.Types.GameEndedReason ConvertToGameEndedReason(
            AppSessionState.Types.Stopping.Types.StoppingReason reason)
        {
            // Mostly maps by name. The exceptions each have their own arm: ExceededRetryLimit,
            // ModuleLoadRetryFailure, ServiceUnavailable, GeneralCloudServicesError and
            // ScreenshotTimeoutCrash.
            switch (reason)
            {
                case AppSessionState.Types.Stopping.Types.StoppingReason.KilledByTimeout:
                    return GameEndedReasonWrapper.Types.GameEndedReason.KilledByTimeout;
                case AppSessionState.Types.Stopping.Types.StoppingReason.EmulatorCrashed:
                    return GameEndedReasonWrapper.Types.GameEndedReason.EmulatorCrashed;
                case AppSessionState.Types.Stopping.Types.StoppingReason.HeartbeatMissed:
                    return GameEndedReasonWrapper.Types.GameEndedReason.HeartbeatMissed;
                case AppSessionState.Types.Stopping.Types.StoppingReason.InsufficientDiskSpace:
                    return GameEndedReasonWrapper.Types.GameEndedReason.InsufficientDiskSpace;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ClientCrashed:
                    return GameEndedReasonWrapper.Types.GameEndedReason.ClientCrashed;
                // Exhausting the retry limit is reported as a plain crash rather than under its
                // own name.
                case AppSessionState.Types.Stopping.Types.StoppingReason.ExceededRetryLimit:
                    return GameEndedReasonWrapper.Types.GameEndedReason.Crashed;
                case AppSessionState.Types.Stopping.Types.StoppingReason.DriversOutOfDate:
                    // User needs to update video drivers
                    return GameEndedReasonWrapper.Types.GameEndedReason.DriversOutOfDate;
                // A module load failure after retries is reported as a misconfigured system.
                case AppSessionState.Types.Stopping.Types.StoppingReason.ModuleLoadRetryFailure:
                    return GameEndedReasonWrapper.Types.GameEndedReason.MisconfiguredSystem;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ServiceUnavailable:
                    return GameEndedReasonWrapper.Types.GameEndedReason.TemporaryServiceUnavailable;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ClientRequested:
                    return GameEndedReasonWrapper.Types.GameEndedReason.ClientRequested;
                // GeneralCloudServicesError gives Exited, the same value
                // ConvertEmulatorStoppingReason uses for Succeeded and Killed, so the two cases
                // look alike to a reader of the result.
                case AppSessionState.Types.Stopping.Types.StoppingReason.GeneralCloudServicesError:
                    return GameEndedReasonWrapper.Types.GameEndedReason.Exited;
                case AppSessionState.Types.Stopping.Types.StoppingReason.LaunchTimeout:
                    return GameEndedReasonWrapper.Types.GameEndedReason.LaunchTimeout;
                case AppSessionState.Types.Stopping.Types.StoppingReason.RendererDeviceLostCrash:
                    return GameEndedReasonWrapper.Types.GameEndedReason.RendererDeviceLostCrash;
                case AppSessionState.Types.Stopping.Types.StoppingReason.RendererDisconnectedCrash:
                    return GameEndedReasonWrapper.Types.GameEndedReason.RendererDisconnectedCrash;
                case AppSessionState.Types.Stopping.Types.StoppingReason.ScreenshotTimeoutCrash:
                    return GameEndedReasonWrapper.Types.GameEndedReason.ScreenshotTimeout;
                case AppSessionState.Types.Stopping.Types.StoppingReason.PlayerStopped:
                    return GameEndedReasonWrapper.Types.GameEndedReason.PlayerStopped;
                case AppSessionState.Types.Stopping.Types.StoppingReason.MsiTerminated:
                    return GameEndedReasonWrapper.Types.GameEndedReason.MsiTerminated;
                case AppSessionState.Types.Stopping.Types.StoppingReason.AppUnnavigated:
                    return GameEndedReasonWrapper.Types.GameEndedReason.AppUnnavigated;
                case AppSessionState.Types.Stopping.Types.StoppingReason.OtherTransient:
                    return GameEndedReasonWrapper.Types.GameEndedReason.OtherTransient;
                case AppSessionState.Types.Stopping.Types.StoppingReason.AppHostTerminated:
                    return GameEndedReasonWrapper.Types.GameEndedReason.AppHostTerminated;
                case AppSessionState.Types.Stopping.Types.StoppingReason.SessionExpired:
                    return GameEndedReasonWrapper.Types.GameEndedReason.SessionExpired;

                // Many emulator-derived reasons have no arm here and end as Unspecified, for
                // example ErrOutOfMemoryGpu, BootFailure, DecoderRetry, Other and Unknown.
                default:
                    return GameEndedReasonWrapper.Types.GameEndedReason.Unspecified;
            }
        }

        public static V1.WindowState.Types.Mode ConvertWindowModeToMode(Shared.V1.GameSetting.Types.WindowMode windowMode)
        {
            // Only Windowed and FullScreen carry across. Any other setting, including the
            // unspecified one, becomes Unspecified.
            switch (windowMode)
            {
                case Shared.V1.GameSetting.Types.WindowMode.Windowed:
                    return V1.WindowState.Types.Mode.Windowed;
                case Shared.V1.GameSetting.Types.WindowMode.FullScreen:
                    return V1.WindowState.Types.Mode.FullScreen;
                default:
                    return V1.WindowState.Types.Mode.Unspecified;
            }
        }

        public static Shared.V1.GameSetting.Types.WindowMode ConvertModeToWindowMode(V1.WindowState.Types.Mode mode)
        {
            // This is the inverse of ConvertWindowModeToMode. Windowed and FullScreen survive a
            // round trip in either direction. Any other value lands on the target's unspecified
            // member, which is named WindowModeUnspecified here rather than Unspecified. On the
            // way back it hits the default arm again, so unspecified stays unspecified.
            switch (mode)
            {
                case V1.WindowState.Types.Mode.Windowed:
                    return Shared.V1.GameSetting.Types.WindowMode.Windowed;
                case V1.WindowState.Types.Mode.FullScreen:
                    return Shared.V1.GameSetting.Types.WindowMode.FullScreen;
                default:
                    return Shared.V1.GameSetting.Types.WindowMode.WindowModeUnspecified;
            }
        }

        public static V1.SidebarState.Types.SidebarVisibility ConvertGameSettingVisibilityToSidebarStateVisibility(
            Shared.V1.GameSetting.Types.SidebarVisibility gameSettingSidebarVisibility)
        {
            // Only Show and Hide carry across. Anything else becomes Unspecified.
            switch (gameSettingSidebarVisibility)
            {
                case Shared.V1.GameSetting.Types.SidebarVisibility.Show:
                    return V1.SidebarState.Types.SidebarVisibility.Show;
                case Shared.V1.GameSetting.Types.SidebarVisibility.Hide:
                    return V1.SidebarState.Types.SidebarVisibility.Hide;
                default:
                    return V1.SidebarState.Types.SidebarVisibility.Unspecified;
            }
        }

        public static Shared.V1.GameSetting.Types.SidebarVisibility ConvertSidebarStateVisibilityToGameSettingVisibility(
            V1.SidebarState.Types.SidebarVisibility sidebarVisibility)
        {
            // This is the inverse of ConvertGameSettingVisibilityToSidebarStateVisibility. Show
            // and Hide survive a round trip, and unlisted values fall to Unspecified in both
            // directions.
            switch (sidebarVisibility)
            {
                case V1.SidebarState.Types.SidebarVisibility.Show:
                    return Shared.V1.GameSetting.Types.SidebarVisibility.Show;
                case V1.SidebarState.Types.SidebarVisibility.Hide:
                    return Shared.V1.GameSetting.Types.SidebarVisibility.Hide;
                default:
                    return Shared.V1.GameSetting.Types.SidebarVisibility.Unspecified;
            }
        }
    }
}
