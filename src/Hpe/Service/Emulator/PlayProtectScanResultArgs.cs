/*
 * Carries one Play Protect scan result as event arguments; Result is set once in the constructor
 * and cannot change afterwards.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Emulator;

public sealed class PlayProtectScanResultArgs : EventArgs
{
    public Google.Hpe.Service.V1.PlayProtectScanResult Result { get; }

    public PlayProtectScanResultArgs(Google.Hpe.Service.V1.PlayProtectScanResult result)
    {
        Result = result.RequireNotNull();
    }
}
