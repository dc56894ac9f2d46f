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
}
