using System;
using System.Windows;

namespace Google.Hpe.Service.Dialogs;

/// <summary>
/// Sizes the setup splash screens.
/// </summary>
public static class SetupSplashScreenUtils
{
    private const double BaseWidth = 640;
    private const double AspectRatio = 16.0 / 9.0;

    /// <summary>
    /// The largest share of the work area's width or height a splash takes.
    /// </summary>
    private const double MaxWorkAreaShare = 0.8;

    /// <summary>
    /// The size of a 16:9 splash: <see cref="BaseWidth"/> wide, made smaller to fit in the primary screen's work area
    /// and in the window's own maximum size.
    /// </summary>
    public static Size GetSplashScreenDimensions(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        var width = Math.Min(BaseWidth, Math.Min(workArea.Width * MaxWorkAreaShare, window.MaxWidth));
        var height = Math.Min(workArea.Height * MaxWorkAreaShare, window.MaxHeight);
        width = Math.Min(width, height * AspectRatio);
        return new Size(width, width / AspectRatio);
    }
}
