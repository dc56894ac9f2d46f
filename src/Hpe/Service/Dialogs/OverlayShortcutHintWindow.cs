using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Google.Hpe.Service.Dialogs;

/// <summary>
/// A small borderless, topmost hint that slides in from the left edge of a monitor, stays for a few
/// seconds and slides back out, telling the player the overlay's shortcut. It never takes focus, so
/// the game keeps its input. Created once and reused; only used on the main thread.
/// </summary>
public sealed class OverlayShortcutHintWindow : Window
{
    private const string HintText = "Press Shift + Tab to open the overlay";
    private static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ShownDuration = TimeSpan.FromSeconds(3);

    private readonly TranslateTransform _slide = new();

    private OverlayShortcutHintWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;

        var hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x21, 0x24)),
            CornerRadius = new CornerRadius(0, 8, 8, 0),
            Padding = new Thickness(16, 12, 16, 12),
            RenderTransform = _slide,
            Child = new TextBlock { Text = HintText, Foreground = Brushes.White, FontSize = 16 },
        };
        // The window stays put at the monitor's edge and the hint slides inside it, clipped, so it
        // never shows on a neighbouring monitor.
        Content = new Grid { ClipToBounds = true, Children = { hint } };
    }

    /// <summary>
    /// Creates the hint window, not yet shown.
    /// </summary>
    public static OverlayShortcutHintWindow Create() => new();

    /// <summary>
    /// Shows the hint at the left edge of the given monitor, vertically centred, sliding in and
    /// back out; the window hides when the slide-out ends. Calling again restarts the slide.
    /// </summary>
    public void SlideInAndOutFromScreenLeftEdge(IntPtr monitorHandle)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfoW(monitorHandle, ref info))
        {
            return;
        }

        Show();
        var dpi = VisualTreeHelper.GetDpi(this);
        var monitor = info.Monitor;
        Left = monitor.Left / dpi.DpiScaleX;
        Top = (monitor.Top + (monitor.Bottom - monitor.Top) / 2.0) / dpi.DpiScaleY - ActualHeight / 2;

        var hidden = -ActualWidth;
        var slide = new DoubleAnimationUsingKeyFrames();
        slide.KeyFrames.Add(new DiscreteDoubleKeyFrame(hidden, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(SlideDuration)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(SlideDuration + ShownDuration)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(hidden,
            KeyTime.FromTimeSpan(SlideDuration + ShownDuration + SlideDuration)));
        slide.Completed += (_, _) => Hide();
        _slide.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MonitorInfo info);
}
