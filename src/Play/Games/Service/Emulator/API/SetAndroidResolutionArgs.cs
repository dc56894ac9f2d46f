namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Android asks to change the resolution of the guest display it names.
/// </summary>
public sealed class SetAndroidResolutionArgs : SurfaceEventArgs
{
    public SetAndroidResolutionArgs(int guestDisplayId)
        : base(new SourceDisplayId.Guest(guestDisplayId))
    {
    }
}
