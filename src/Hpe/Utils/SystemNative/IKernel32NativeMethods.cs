using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// The kernel32 functions the service calls, behind an interface so callers can be given a
    /// fake. Errors are reported the Win32 way; read them with
    /// <see cref="Marshal.GetLastWin32Error"/>.
    /// </summary>
    public interface IKernel32NativeMethods
    {
        /// <summary>
        /// SetProcessShutdownParameters: the order in which this process is shut down relative to
        /// others, and the SHUTDOWN_* flags.
        /// </summary>
        bool SetProcessShutdownParameters(uint level, uint flags);

        /// <summary>
        /// LoadLibraryW; returns <see cref="IntPtr.Zero"/> on failure.
        /// </summary>
        IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// CreateFileW; the returned handle is invalid on failure.
        /// </summary>
        SafeFileHandle CreateFile(
            string fileName,
            EFileAccess desiredAccess,
            EFileShare shareMode,
            IntPtr securityAttributes,
            ECreationDisposition creationDisposition,
            EFileAttributes flagsAndAttributes,
            IntPtr templateFile);

        bool DeviceIoControl(
            IntPtr device,
            uint ioControlCode,
            IntPtr inBuffer,
            uint inBufferSize,
            IntPtr outBuffer,
            uint outBufferSize,
            ref uint bytesReturned,
            IntPtr overlapped);

        /// <summary>
        /// GetCompressedFileSizeW: the low 32 bits of the size on disk (uint.MaxValue may mean an
        /// error), the high 32 bits in <paramref name="fileSizeHigh"/>.
        /// </summary>
        uint GetCompressedFileSizeW(string fileName, out uint fileSizeHigh);

        /// <summary>
        /// Milliseconds since the system started; it keeps counting while the machine sleeps.
        /// </summary>
        ulong GetTickCount64();

        /// <summary>
        /// SECURITY_ATTRIBUTES: the security descriptor of a new handle and whether child
        /// processes inherit it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int Length;
            public IntPtr SecurityDescriptor;
            public int InheritHandle;
        }

        /// <summary>
        /// CreateFile desired access (GENERIC_*).
        /// </summary>
        [Flags]
        public enum EFileAccess : uint
        {
            GENERIC_READ = 0x80000000,
        }

        /// <summary>
        /// CreateFile share mode (FILE_SHARE_*).
        /// </summary>
        [Flags]
        public enum EFileShare : uint
        {
            NONE = 0x0,
        }

        /// <summary>
        /// CreateFile creation disposition.
        /// </summary>
        public enum ECreationDisposition : uint
        {
            OPEN_EXISTING = 3,
        }

        /// <summary>
        /// CreateFile flags and attributes (FILE_ATTRIBUTE_* and FILE_FLAG_*).
        /// </summary>
        [Flags]
        public enum EFileAttributes : uint
        {
            NORMAL = 0x00000080,
            OVERLAPPED = 0x40000000,
        }
    }
}
