using System.Runtime.InteropServices;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// <see cref="IHardwareCompatibilityLib"/> over the Win32 display APIs: each display device
    /// attached to the desktop is read in its current display mode.
    /// </summary>
    public sealed class HardwareCompatibilityLib : IHardwareCompatibilityLib
    {
        private const int EnumCurrentSettings = -1;
        private const int AttachedToDesktop = 0x1;

        public bool IsAesInstructionSetSupported() =>
            System.Runtime.Intrinsics.X86.Aes.IsSupported || System.Runtime.Intrinsics.Arm.Aes.IsSupported;

        public uint GetHighestActiveRefreshRate()
        {
            uint highest = 0;
            var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            for (uint i = 0; EnumDisplayDevicesW(null, i, ref device, 0); i++)
            {
                var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
                if ((device.StateFlags & AttachedToDesktop) != 0 &&
                    EnumDisplaySettingsW(device.DeviceName, EnumCurrentSettings, ref mode) &&
                    mode.DisplayFrequency > highest)
                {
                    highest = (uint)mode.DisplayFrequency;
                }

                device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            }

            return highest;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DisplayDevice
        {
            public int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int IcmMethod;
            public int IcmIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumDisplayDevicesW(string? device, uint devNum, ref DisplayDevice displayDevice,
            uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DevMode devMode);
    }
}
