using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Sends the requests made for Android users: their creation and removal, their accounts, and the
/// apps they install and run. Each tells whether the request was sent.
/// </summary>
public interface IEmulatorAndroidUserRequestsController
{
    Task<bool> CreateAndroidUserAsync(CreateAndroidUserRequest request);

    Task<bool> RemoveAndroidUserAsync(RemoveAndroidUserRequest request);

    Task<bool> AddAccountAsync(AddAccountRequest request);

    Task<bool> RemoveAccountAsync(RemoveAccountRequest request);

    Task<bool> LaunchAsync(LaunchGamePcsRequest request, CancellationToken cancellationToken);

    Task<bool> ExitCurrentAppAsync(ExitGameRequest request);

    Task<bool> InstallAsync(InstallGameRequest request, CancellationToken cancellationToken);

    Task<bool> CancelInstallAsync(CancelInstallRequest request);

    Task<bool> UninstallAsync(UninstallGameRequest request);

    Task<bool> ResetAdIdAsync(ResetAdIdRequest request);

    Task<bool> ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request);

    Task<bool> PerformGameNotificationActionAsync(AndroidNotificationAction action);

    Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge);

    Task<bool> SendPlayProtectScanRequestAsync();
}
