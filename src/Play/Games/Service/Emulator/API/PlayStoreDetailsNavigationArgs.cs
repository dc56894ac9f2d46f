using System;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Android asks to open the Play Store details page of <see cref="PackageName"/>. A subscriber
/// that opens it sets <see cref="Handled"/>.
/// </summary>
public class PlayStoreDetailsNavigationArgs : EventArgs
{
    public int AndroidUserId { get; init; }

    public string PackageName { get; init; } = "";

    public bool Handled { get; set; }
}
