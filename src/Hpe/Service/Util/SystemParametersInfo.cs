
namespace Google.Hpe.Service.Util;

/// <summary>
/// Reads mouse settings through the Win32 SystemParametersInfoW call.
/// </summary>
public static class SystemParametersInfo
{
    /// <summary>
    /// Gets the current mouse sensitivity setting.
    /// </summary>
    /// <returns>The current mouse speed (sensitivity) in range of 1 to 20.</returns>
    public static int GetUserMouseSpeed()
    {
        // Returned when the call fails. It is the middle of the 1 to 20 range.
        const int defaultMouseSpeed = 10;
        const uint spiGetMouseSpeedAction = 0x0070;

        if (Utils.SystemNative.User32NativeMethodsImpl.Instance.SystemParametersInfoW(
                spiGetMouseSpeedAction,
                0,
                out int currentMouseSpeed,
                0))
        {
            return currentMouseSpeed;
        }

        return defaultMouseSpeed;
    }

    /// <summary>
    /// Checks if Enhanced Pointer Precision (aka Mouse Acceleration) is enabled.
    /// When enabled, this causes mouse cursor movement to be modified based on speed,
    /// independent of the sensitivity setting.
    /// </summary>
    /// <returns>True if enhanced pointer precision is enabled or the setting cannot be read; false otherwise.</returns>
    public static bool IsEnhancedPointerPrecisionEnabled()
    {
        const uint spiGetMouseAccelAction = 0x0003;
        // SPI_GETMOUSE fills three ints: two thresholds and the acceleration flag.
        int[] mouseSettings = new int[3];

        if (!Utils.SystemNative.User32NativeMethodsImpl.Instance.SystemParametersInfoW(
                spiGetMouseAccelAction,
                0,
                mouseSettings,
                0))
        {
            // Treated as enabled when the read fails, as the summary states.
            return true;
        }

        // Index 2 holds the acceleration setting, and any non-zero value means enhanced precision
        // is on.
        return mouseSettings[2] != 0;
    }
}
