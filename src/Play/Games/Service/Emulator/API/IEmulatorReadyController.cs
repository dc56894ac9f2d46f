using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Reached while the emulator runs and takes requests: hands out the controllers for the requests
/// about surfaces and about Android users.
/// </summary>
public interface IEmulatorReadyController
{
    /// <summary>
    /// The controller of the requests about the emulator's windows, displays and audio.
    /// </summary>
    Scoped<IEmulatorSurfaceRequestsController> GetSurfaceRequestsController();

    /// <summary>
    /// The controller of the requests made for Android users.
    /// </summary>
    Scoped<IEmulatorAndroidUserRequestsController> GetAndroidUserRequestsController();

    /// <summary>
    /// Asks Android to clear the data of an Android user.
    /// </summary>
    /// <returns>Whether the request was sent.</returns>
    Task<bool> ClearAndroidUserAsync(ClearAndroidUserRequest request);

    /// <returns>Whether the challenge was sent to the emulator's VM.</returns>
    Task<bool> SendSecurityChallengeToKiwiVmAsync(SecurityChallenge challenge);

    /// <returns>Whether the challenge was sent to Android.</returns>
    Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge);

    /// <summary>
    /// Sets the guest's vsync period.
    /// </summary>
    /// <returns>Whether the request was sent.</returns>
    Task<bool> SetGuestVsyncAsync(SetGuestVsyncRequest request);

    /// <summary>
    /// Answers Android's file picker request.
    /// </summary>
    /// <returns>Whether the response was sent.</returns>
    Task<bool> SendFilePickerResponseAsync(FilePickerResponse response);

    /// <summary>
    /// Tells Android that a purchase completed.
    /// </summary>
    /// <returns>Whether the request was sent.</returns>
    Task<bool> ProcessPurchaseCompletionAsync(ProcessPurchaseCompletionRequest request);
}
