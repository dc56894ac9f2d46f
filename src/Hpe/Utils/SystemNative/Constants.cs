namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// Win32 window message numbers posted to other windows.
    /// </summary>
    public static class Constants
    {
        /// <summary>Asks a window to close, as its close button does.</summary>
        public const uint WM_CLOSE = 0x0010;
    }
}
