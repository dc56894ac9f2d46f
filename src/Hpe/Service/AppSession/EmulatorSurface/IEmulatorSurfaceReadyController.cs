using Google.Hpe.Service.V1;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppSession.EmulatorSurface;

/// <summary>
/// Operations on a surface that is attached to a guest display.
/// </summary>
public interface IEmulatorSurfaceReadyController
{
    /// <summary>
    /// Gets the id of the guest display on the core emulator side that this scope's surface is attached to.
    /// </summary>
    int GuestDisplayId { get; }

    /// <summary>
    /// Each bool result reports whether the request succeeded.
    /// </summary>
    Task<bool> ShowAsync(ShowWindowRequest request);

    Task<bool> HideAsync();

    /// <summary>
    /// cancellation stops the request while it is still pending.
    /// </summary>
    Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request, CancellationToken cancellation);

    Task<bool> SetAndroidDisplayAsync(SetAndroidDisplayRequest request);

    Task<bool> SetAudioStateRequestAsync(SetAudioStateRequest request);

    /// <summary>
    /// Replaces the launch request held by this surface.
    /// </summary>
    void UpdateLaunchGameRequest(LaunchGamePcsRequest request);

    /// <summary>
    /// The initial volume of the request is required to inform the Guest VM of the initial state of the volume during
    /// startup. This needs to be done because the initial system sound state is communicated after the initial launch
    /// request. It is needed to start the game with muted audio if system sound is off. If the desktop sidebar is
    /// disabled then there is no initial volume, but instead set to 20%.
    ///
    /// This only needs to be done once.
    /// </summary>
    void SetInitialVolume(float level, bool isMuted);

    /// <summary>
    /// Sends an event to the Guest VM with the latest volume state. This must be done any time the app becomes active
    /// on top of the preexisting activity stack. This allows app's to react to the volume change.
    /// </summary>
    void SynchronizeVolumeState();

    /// <summary>
    /// Shows an overlay subpage on the surface. The bool reports success.
    /// </summary>
    Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request);
    Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request);

    /// <summary>
    /// Enables sharpening filter on the emulator.
    /// This sharpening filter is only needed for AMD devices due GPU issue.
    /// </summary>
    /// <param name="request">please refer to SharpeningFilterRequest for more detail</param>
    Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request);

}
