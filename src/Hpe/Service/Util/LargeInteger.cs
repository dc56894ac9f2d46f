namespace Google.Hpe.Service.Util;

using System.Runtime.InteropServices;

/// <summary>
/// LARGE_INTEGER union.
/// Use QuadPart to access the long value.
/// [StructLayout(LayoutKind.Explicit)] is used here to emulate a large union type
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct LargeInteger
{
    /// <summary>
    /// A long value.
    /// </summary>
    [FieldOffset(0)]
    public long QuadPart;

    /// <summary>
    /// Low part of 8 byte value.
    /// </summary>
    [FieldOffset(0)]
    public int LowPart;

    /// <summary>
    /// High part of the 8 byte value.
    /// </summary>
    [FieldOffset(4)]
    public int HighPart;
}
