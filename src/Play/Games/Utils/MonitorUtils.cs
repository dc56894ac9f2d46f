using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Google.Play.Games.Utils
{
    /// <summary>
    /// Display helpers over the Win32 monitor APIs.
    /// </summary>
    public static class MonitorUtils
    {
        private const uint MonitorDefaultToNull = 0;
        private const int EnumCurrentSettings = -1;
        private const long NanosecondsPerSecond = 1_000_000_000;

        /// <summary>
        /// The length of one refresh at <paramref name="hertz"/>, in nanoseconds, rounded to the
        /// nearest (60 Hz gives 16,666,667). 0 Hz gives 0.
        /// </summary>
        public static uint ConvertHertzToPeriodNs(uint hertz)
        {
            if (hertz == 0)
            {
                return 0;
            }

            return (uint)((NanosecondsPerSecond + hertz / 2) / hertz);
        }

        /// <summary>
        /// The monitor that shows the largest part of the window; null for no window, or if the
        /// window is on no monitor.
        /// </summary>
        public static IntPtr? GetMonitorForWindow(IntPtr? windowHandle)
        {
            if (windowHandle is not { } hwnd || hwnd == IntPtr.Zero)
            {
                return null;
            }

            IntPtr monitor = NativeMethods.MonitorFromWindow(hwnd, MonitorDefaultToNull);
            return monitor == IntPtr.Zero ? null : monitor;
        }

        /// <summary>
        /// The monitor's resolution in physical pixels (its current display mode, unaffected by
        /// DPI scaling). A zero handle means the primary monitor. Returns an empty size if the
        /// mode can't be read.
        /// </summary>
        public static Size GetActualScreenSize(IntPtr monitorHandle)
        {
            string? deviceName = null;
            if (monitorHandle != IntPtr.Zero)
            {
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (!NativeMethods.GetMonitorInfoW(monitorHandle, ref info))
                {
                    return Size.Empty;
                }

                deviceName = info.szDevice;
            }

            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            if (!NativeMethods.EnumDisplaySettingsW(deviceName, EnumCurrentSettings, ref mode))
            {
                return Size.Empty;
            }

            return new Size(mode.dmPelsWidth, mode.dmPelsHeight);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;

            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;

            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEX lpmi);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool EnumDisplaySettingsW(string? lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);
        }
    }
}
