using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.AndroidUsers.API;

/// <summary>
/// Reached while an Android user is ready: sends the requests made on the user's behalf, each
/// stamped with the user's id. Those returning a bool tell whether the request was sent.
/// </summary>
public interface IAndroidUserReadyController
{
    Task<bool> LaunchAsync(LaunchGamePcsRequest request, CancellationToken cancellationToken);

    Task<bool> ExitCurrentAppAsync(ExitGameRequest request);

    Task<bool> InstallAsync(InstallGameRequest request, CancellationToken cancellationToken);

    Task<bool> CancelInstallAsync(CancelInstallRequest request);

    Task<bool> UninstallAsync(UninstallGameRequest request);

    Task ResetAdIdAsync(ResetAdIdRequest request);

    Task PerformGameNotificationActionAsync(AndroidNotificationAction action);

    Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge);

    Task<bool> SendPlayProtectScanRequestAsync();
}
