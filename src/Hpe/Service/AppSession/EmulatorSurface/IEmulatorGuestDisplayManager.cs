using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.AppSession.EmulatorSurface;

/// <summary>
/// Maps host displays to guest virtual displays for media projection and keeps that mapping in step
/// with the guest emulator's own display registration.
/// </summary>
public interface IEmulatorGuestDisplayManager
{
    /// <summary>
    /// Creates a physical-to-virtual display mapping for media projection on the host and
    /// registers the display with the guest emulator.
    /// </summary>
    /// <returns>Depending on the operation's result:
    /// <list type="bullet">
    /// <item>
    /// <term>null</term>
    /// <description>when the request was gracefully declined for actions such as requesting a
    /// guest display that is already registered.</description>
    /// </item>
    /// <item>
    /// <term>DisplayInfo</term>
    /// <description>when the display information is successfully retrieved.</description>
    /// </item>
    /// <item>
    /// <term>exception</term>
    /// <description>for all other kinds of failures.</description>
    /// </item>
    /// </list>
    /// </returns>
    Task<DisplayInfo?> AddDisplayAsync(
        IRecorderLogger recorderLogger, AddGuestDisplayRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removes the physical-to-virtual display mapping for the given hostDisplayId, and
    /// unregisters it from the guest emulator.
    /// </summary>
    /// <returns>True if the display was removed from guest and removed from mapping.
    /// False when the display was already removed from the guest but not from the mapping.</returns>
    /// <remarks>Guest is treated as the source of truth, so if the operation fails to remove
    /// display from mapping, it is still treated as success.</remarks>
    /// <exception cref="EmulatorException">when the guest id doesn't exist on the host.</exception>
    Task<bool> RemoveDisplayAsync(IRecorderLogger recorderLogger,
        long hostDisplayId, int guestId);

    /// <param name="Id">The host display id to identify the source display.</param>
    /// <param name="Density">The desired density to override the actual value in dpi.</param>
    readonly record struct HostDisplay(long Id, int Density);

    /// <param name="GuestDisplayMetadata">The runtime information about the newly added
    /// guest display obtained from the emulator.</param>
    /// <param name="HostDisplay">See <see cref="HostDisplay"/> for details.</param>
    readonly record struct DisplayInfo(AndroidDisplayMetadata GuestDisplayMetadata,
        HostDisplay HostDisplay);
}
