using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// <see cref="IKernel32NativeMethods"/> by P/Invoke into kernel32.dll.
    /// </summary>
    public sealed class Kernel32NativeMethods : IKernel32NativeMethods
    {
        /// <summary>
        /// The shared instance, for code that is not given one.
        /// </summary>
        public static Kernel32NativeMethods Instance { get; } = new Kernel32NativeMethods();

        public bool SetProcessShutdownParameters(uint level, uint flags) =>
            NativeMethods.SetProcessShutdownParameters(level, flags);

        public IntPtr LoadLibrary(string fileName) => NativeMethods.LoadLibraryW(fileName);

        public SafeFileHandle CreateFile(
            string fileName,
            IKernel32NativeMethods.EFileAccess desiredAccess,
            IKernel32NativeMethods.EFileShare shareMode,
            IntPtr securityAttributes,
            IKernel32NativeMethods.ECreationDisposition creationDisposition,
            IKernel32NativeMethods.EFileAttributes flagsAndAttributes,
            IntPtr templateFile) =>
            NativeMethods.CreateFileW(
                fileName,
                desiredAccess,
                shareMode,
                securityAttributes,
                creationDisposition,
                flagsAndAttributes,
                templateFile);

        public bool DeviceIoControl(
            IntPtr device,
            uint ioControlCode,
            IntPtr inBuffer,
            uint inBufferSize,
            IntPtr outBuffer,
            uint outBufferSize,
            ref uint bytesReturned,
            IntPtr overlapped) =>
            NativeMethods.DeviceIoControl(
                device,
                ioControlCode,
                inBuffer,
                inBufferSize,
                outBuffer,
                outBufferSize,
                ref bytesReturned,
                overlapped);

        public uint GetCompressedFileSizeW(string fileName, out uint fileSizeHigh) =>
            NativeMethods.GetCompressedFileSizeW(fileName, out fileSizeHigh);

        public ulong GetTickCount64() => NativeMethods.GetTickCount64();

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetProcessShutdownParameters(uint dwLevel, uint dwFlags);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr LoadLibraryW(string lpLibFileName);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern SafeFileHandle CreateFileW(
                string lpFileName,
                IKernel32NativeMethods.EFileAccess dwDesiredAccess,
                IKernel32NativeMethods.EFileShare dwShareMode,
                IntPtr lpSecurityAttributes,
                IKernel32NativeMethods.ECreationDisposition dwCreationDisposition,
                IKernel32NativeMethods.EFileAttributes dwFlagsAndAttributes,
                IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DeviceIoControl(
                IntPtr hDevice,
                uint dwIoControlCode,
                IntPtr lpInBuffer,
                uint nInBufferSize,
                IntPtr lpOutBuffer,
                uint nOutBufferSize,
                ref uint lpBytesReturned,
                IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

            [DllImport("kernel32.dll")]
            public static extern ulong GetTickCount64();
        }
    }
}
