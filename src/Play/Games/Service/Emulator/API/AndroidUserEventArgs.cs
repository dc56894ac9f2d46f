using System;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// An event raised for the Android user with the id <see cref="AndroidUserId"/>.
/// </summary>
public class AndroidUserEventArgs : EventArgs
{
    public int AndroidUserId { get; init; }
}
