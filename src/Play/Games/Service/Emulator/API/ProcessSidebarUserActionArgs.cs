using Google.Play.Games.Shared.V1;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// The user took <see cref="Action"/> in the sidebar of the VM window that has the host display id
/// given.
/// </summary>
public sealed class ProcessSidebarUserActionArgs : SurfaceEventArgs
{
    public ProcessSidebarUserActionArgs(long hostDisplayId, SidebarUserAction action)
        : base(new SourceDisplayId.Host(hostDisplayId))
    {
        Action = action;
    }

    public SidebarUserAction Action { get; }
}
