using System;

namespace Google.Hpe.Service.Security.Signals;

/// <summary>
/// Source of the Signal.
/// </summary>
[Flags]
public enum Component : byte
{
    /// <summary>
    /// Bit flags, so sources can be combined; the byte backing limits values to eight bits.
    /// </summary>
    Unspecified = 0,
    Service = 1,
    Emulator = 2,
    Client = 4,
    Android = 8,
}
