namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// The user asked to exit the app shown on a surface.
/// </summary>
public sealed class AppExitRequestedArgs : SurfaceEventArgs
{
    private AppExitRequestedArgs(SourceDisplayId displayId)
        : base(displayId)
    {
    }

    /// <summary>
    /// An exit asked for from the overlay on the guest display <paramref name="guestDisplayId"/>.
    /// </summary>
    public static AppExitRequestedArgs FromOverlay(int guestDisplayId) =>
        new(new SourceDisplayId.Guest(guestDisplayId));

    /// <summary>
    /// An exit asked for from the VM window with the host display id <paramref name="hostDisplayId"/>.
    /// </summary>
    public static AppExitRequestedArgs FromWindow(long hostDisplayId) =>
        new(new SourceDisplayId.Host(hostDisplayId));
}
