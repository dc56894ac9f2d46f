using System;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// An event that concerns one emulator surface, named by the display it came from.
/// </summary>
public abstract class SurfaceEventArgs : EventArgs
{
    protected SurfaceEventArgs(SourceDisplayId displayId)
    {
        DisplayId = displayId ?? throw new ArgumentNullException(nameof(displayId));
    }

    /// <summary>
    /// The display the event came from: a guest (Android) display or a host window.
    /// </summary>
    public SourceDisplayId DisplayId { get; }

    /// <summary>
    /// Names a display either by its guest display id or by its host display id.
    /// </summary>
    public abstract record SourceDisplayId
    {
        private SourceDisplayId()
        {
        }

        /// <summary>A display named by its Android display id.</summary>
        public sealed record Guest(int GuestDisplayId) : SourceDisplayId;

        /// <summary>A display named by its host window's id.</summary>
        public sealed record Host(long HostDisplayId) : SourceDisplayId;
    }
}
