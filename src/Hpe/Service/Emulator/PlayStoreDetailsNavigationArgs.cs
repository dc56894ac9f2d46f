using System;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Emulator;

/// <summary>
/// Handled is settable so a subscriber can mark the navigation as taken care of.
/// </summary>
public class PlayStoreDetailsNavigationArgs : EventArgs
{
    public AndroidUserId AndroidUserId { get; }

    public string PackageName { get; }

    public bool Handled { get; set; }

    public PlayStoreDetailsNavigationArgs(AndroidUserId androidUserId, string packageName)
    {
        AndroidUserId = androidUserId;
        // An empty package name is rejected; the user id is taken as given.
        PackageName = packageName.RequireNotEmpty();
    }
}
