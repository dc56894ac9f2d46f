namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// The guest asks the surface of the guest display it names to use the emulator's mouse input.
/// </summary>
public sealed class UseKiwiMouseArgs : SurfaceEventArgs
{
    public UseKiwiMouseArgs(int guestDisplayId)
        : base(new SourceDisplayId.Guest(guestDisplayId))
    {
    }
}
