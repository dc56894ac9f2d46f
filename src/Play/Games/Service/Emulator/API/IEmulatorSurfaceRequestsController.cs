using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Sends the requests about the emulator's windows, displays and audio. Each returns whether the
/// request was sent.
/// </summary>
public interface IEmulatorSurfaceRequestsController
{
    Task<bool> ShowWindowAsync(ShowWindowRequest request);

    Task<bool> HideWindowAsync(HideWindowRequest request);

    Task<bool> SetAndroidDisplayAsync(SetAndroidDisplayRequest request);

    Task<bool> SetAudioStateRequestAsync(SetAudioStateRequest request);

    Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request, CancellationToken cancellationToken);

    Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request);

    Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request);

    Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request);
}
