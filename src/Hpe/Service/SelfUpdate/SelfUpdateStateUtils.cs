/*
 * Turns a SelfUpdateState into the one status line shown to the user. GetStatusText first derives
 * fallback text from the module state and returns empty early for states that show nothing. The
 * Omaha update status then either keeps that fallback or replaces it with availability, download
 * or install text, filling placeholders such as {NEXT_VERSION} by string replacement. When an
 * update is pending relaunch but no staged version is known, GetErrorStatusText reads whichever
 * error case the state carries and maps it to generic, install-failed or busy text.
 */
using Google.Play.Games.Service.Resources;
using Google.Play.Games.OmahaInteg;
using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Service.SelfUpdate
{
  public static class SelfUpdateStateUtils
  {
    /// <summary>
    /// The module state is read first. ModuleUninitialized, ModuleNotApplicableForInstall and any
    /// unlisted module state return empty, whatever OmahaUpdateStatus holds.
    /// </summary>
    public static string GetStatusText(this SelfUpdateState selfUpdateState)
    {
      string statusTextForModuleState;
      switch (selfUpdateState.ModuleState)
      {
        case ModuleState.ModuleUninitialized:
          return "";

        // A staged version wins over any error: StagedVersion "2.1" yields the relaunch text with
        // {STAGED_VERSION} set to 2.1. Without a staged version, non-empty error text is returned
        // at once and skips the status switch below.
        case ModuleState.ModuleUpdatePendingRelaunch:
          if (!string.IsNullOrEmpty(selfUpdateState.StagedVersion))
          {
            statusTextForModuleState = StringResources.SelfUpdateRelaunchForNewVersion
              .Replace("{STAGED_VERSION}", selfUpdateState.StagedVersion);
          }
          else
          {
            var errorStatusText = GetErrorStatusText(selfUpdateState);
            if (!string.IsNullOrEmpty(errorStatusText))
            {
              return errorStatusText;
            }
            statusTextForModuleState = "";
          }
          break;

        case ModuleState.ModuleCheckingForUpdate:
          statusTextForModuleState = StringResources.SelfUpdateCheckingForUpdate;
          break;

        case ModuleState.ModuleStartingUpdate:
          statusTextForModuleState = StringResources.SelfUpdateStartingUpdate;
          break;

        case ModuleState.ModuleNotApplicableForInstall:
          // Empty string since not managed by Omaha
          return "";

        default:
          return "";
      }

      // statusTextForModuleState is the fallback for statuses that have no text of their own. It
      // is empty when pending relaunch found neither a version nor an error.
      switch (selfUpdateState.OmahaUpdateStatus)
      {
        // Consolidated cases
        case OmahaUpdateStatus.StatusError:
        case OmahaUpdateStatus.StatusUnknown:
        case OmahaUpdateStatus.StatusIdle:
        case OmahaUpdateStatus.StatusChecking:
        case OmahaUpdateStatus.InstallComplete:
          return statusTextForModuleState;

        case OmahaUpdateStatus.StatusUpdateAvailable:
          return StringResources.SelfUpdateNewVersionAvailable
            .Replace("{NEXT_VERSION}", selfUpdateState.NextVersion);
        case OmahaUpdateStatus.StatusStartingDownload:
        case OmahaUpdateStatus.StatusDownloadInitializing:
          return StringResources.SelfUpdateStartingDownload;
        case OmahaUpdateStatus.StatusDownloading:
          return StringResources.SelfUpdateDownloading
             .Replace("{DOWNLOADED_PERCENTAGE}", selfUpdateState.DownloadedPercentage.ToString());
        case OmahaUpdateStatus.StatusWaitingToRetryDownload:
        case OmahaUpdateStatus.StatusDownloaded:
        case OmahaUpdateStatus.StatusWaitingToInstall:
          return StringResources.SelfUpdateDownloadComplete;
        case OmahaUpdateStatus.StatusPreparingForInstall:
          return StringResources.SelfUpdateReadyToInstall;
        case OmahaUpdateStatus.StatusStartingInstall:
          return statusTextForModuleState;
        case OmahaUpdateStatus.StatusInstalling:
          return StringResources.SelfUpdateInstallingUpdate
            .Replace("{INSTALL_PERCENTAGE}", selfUpdateState.InstallProgress.ToString());
        // Example: pending relaunch with no version and no error leaves the fallback empty, so
        // InstallerResultCode 5 yields the install-failed text with {ERROR_CODE} set to 5.
        case OmahaUpdateStatus.StatusWaitingForInstall:
          if (string.IsNullOrEmpty(statusTextForModuleState) &&
              selfUpdateState.InstallerResultCode != 0)
          {
            // Only displayed if there is no module state text and result code was non-zero
            return StringResources.SelfUpdateErrorInstallFailed
              .Replace("{ERROR_CODE}", selfUpdateState.InstallerResultCode.ToString());

          }
          return statusTextForModuleState;

        case OmahaUpdateStatus.StatusError_LegacyOmaha:
          return StringResources.SelfUpdateOmahaPaused;
        case OmahaUpdateStatus.StatusNoUpdate:
          if (string.IsNullOrEmpty(statusTextForModuleState))
          {
            // "no update available" text only shows when nothing else is shown.
            return StringResources.SelfUpdateNoUpdate_v2025;
          }
          return statusTextForModuleState;
        case OmahaUpdateStatus.StatusUpdateCheckPaused:
          // Message for all callers is the module state message, regardless of type.
          return statusTextForModuleState;
        // Any OmahaUpdateStatus value not listed above throws InvalidOperationException instead of
        // falling back to the module text.
        default:
          throw new InvalidOperationException($"Unexpected OmahaUpdateStatus " +
            $"{selfUpdateState.OmahaUpdateStatus}");
      }
    }

    // Returns the status to display as a result of an error during checking/updating, if any.
    private static string GetErrorStatusText(SelfUpdateState selfUpdateState)
    {
      // errorCode stays 0 unless the ModuleError or OmahaError case sets it. Only those two cases
      // reach the code mapping below.
      int errorCode = 0;
      switch (selfUpdateState.ErrorTypeCase)
      {
        case SelfUpdateState.ErrorTypeOneofCase.ModuleError:
          // Only a COMException supplies an HResult. Any other exception type yields 0, and its
          // Message is shown instead.
          errorCode = (selfUpdateState.ModuleError.Exception as COMException)?.HResult ?? 0;
          if (errorCode == 0)
          {
            return StringResources.SelfUpdateErrorGeneric
              .Replace("{ERROR_MESSAGE}", selfUpdateState.ModuleError.Exception.Message);
          }
          break;
        case SelfUpdateState.ErrorTypeOneofCase.OmahaError:
          errorCode = selfUpdateState.OmahaError.ErrorCode;
          if (errorCode == 0)
          {
            return ""; // Not an error, just means update is turned off or Omaha is in a transitioning state.
          }
          break;
        // The applicator's exit code is shown through its ToString text and never reaches the code
        // mapping below.
        case SelfUpdateState.ErrorTypeOneofCase.ApplicatorError:
          return StringResources.SelfUpdateErrorGeneric.Replace("{ERROR_MESSAGE}",
                                                                selfUpdateState.ApplicatorError.ExitCode.ToString());
        default:
          return ""; // No error
      }

      // These are errors we encounter when costarting with Omaha, so we want to give users a more friendly
      // message that indicates we're not having a problem.
      switch (errorCode)
      {
        // For this code a non-zero installer result takes priority; otherwise control falls
        // through to the generic hex text.
        case -2147219198:
          if (selfUpdateState.InstallerResultCode != 0)
          {
            return StringResources.SelfUpdateErrorInstallFailed
              .Replace("{ERROR_CODE}", selfUpdateState.InstallerResultCode.ToString());
          }
          break;
        case -1606219747:
          return StringResources.SelfUpdateErrorOmahaBusy;
      }

      // X8 prints eight uppercase hex digits of the two's-complement value: -1 becomes 0xFFFFFFFF
      // and 255 becomes 0x000000FF.
      return StringResources.SelfUpdateErrorGeneric.Replace("{ERROR_MESSAGE}", $"0x{errorCode:X8}");
    }
  }
}
