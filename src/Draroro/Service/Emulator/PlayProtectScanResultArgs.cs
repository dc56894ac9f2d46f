using System;
using Google.Draroro.Service.V1;
using Google.Draroro.Utils;

namespace Google.Draroro.Service.Emulator;

/// <summary>
/// Carries a Play Protect scan result; construction rejects a null result.
/// </summary>
public sealed class PlayProtectScanResultArgs : EventArgs
{
    public Google.Draroro.Service.V1.PlayProtectScanResult Result { get; }

    public PlayProtectScanResultArgs(Google.Draroro.Service.V1.PlayProtectScanResult result)
    {
        Result = result.RequireNotNull();
    }
}
