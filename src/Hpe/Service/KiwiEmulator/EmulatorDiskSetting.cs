/*
 * Describes one emulator disk: its path, read-only and sparse flags, an optional "overlapped"
 * async executor with an I/O concurrency, and optionally an open Win32 file handle. Static
 * factories fix the flag combinations. The handle-based factories open the file through
 * TryCreateFileHandle, which builds a security descriptor granting access only to the current user
 * and opens the file for exclusive reading. Whether Dispose closes the handle depends on the
 * ownership flag chosen by each factory; settings without a handle dispose nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Microsoft.Win32.SafeHandles;
namespace Google.Hpe.Service.KiwiEmulator
{
    public class EmulatorDiskSetting : IDisposable
    {
        /// <summary>
        /// Access mask granted by the single allow entry in the handle's DACL.
        /// </summary>
        private const int FileAllAccess = 0x1F01FF;
        private SafeFileHandle? _fileHandle;
        private readonly bool _ownsHandle;
        public string Path { get; }
        public bool? ReadOnly { get; }
        public bool Sparse { get; }
        public string? AsyncExecutor { get; }
        public long? IoConcurrency { get; }
        /// <summary>
        /// Exposes the raw handle value, or null when no handle is held or it has already been
        /// disposed.
        /// </summary>
        public nint? FileHandle => _fileHandle?.DangerousGetHandle() ?? null;
        public void Dispose()
        {
            // Handles passed in through CreateWithExternalFileHandle are not owned, so the caller
            // must close them.
            if (_ownsHandle)
            {
                _log.Info($"Disposing file handle for {Path}");
                // Interlocked.Exchange clears the field before disposing, so a repeated or
                // concurrent Dispose closes the handle only once.
                Interlocked.Exchange(ref _fileHandle, null)?.Dispose();
            }
        }
        private static readonly Logger _log =
            Logger.ForEnclosingType();
        public bool FileHandleExists => _fileHandle != null;
        public static EmulatorDiskSetting Create(
            string path,
            bool sparse,
            bool readOnly)
        {
            return new EmulatorDiskSetting(path, sparse, readOnly, ownsHandle: false);
        }
        public static EmulatorDiskSetting CreateSparseReadWrite(string path)
        {
            return new EmulatorDiskSetting(path, sparse: true, readOnly: false, ownsHandle: false);
        }
        public static EmulatorDiskSetting CreateWithOverlappedIO(
            string path,
            bool sparse,
            bool readOnly,
            long? ioConcurrency)
        {
            // No handle is created here, so the default ownsHandle of true only makes Dispose log.
            return new EmulatorDiskSetting(
                path, sparse, readOnly, "overlapped", ioConcurrency);
        }
        public static EmulatorDiskSetting CreateSparseReadWriteWithOverlappedIO(
            string path, long? ioConcurrency)
        {
            return new EmulatorDiskSetting(
                path, sparse: true, readOnly: false, ioConcurrency: ioConcurrency, asyncExecutor: "overlapped");
        }
        public static EmulatorDiskSetting CreateContinuousReadOnlyWithFileHandle(string path)
        {
            // TryCreateFileHandle throws when the file cannot be opened and returns null on an
            // empty path; in that case the setting is built without a handle.
            var fileHandle = TryCreateFileHandle(path, overlapped: false);
            return new EmulatorDiskSetting(
                path,
                sparse: false,
                readOnly: true,
                asyncExecutor: null,
                ioConcurrency: null,
                fileHandle: fileHandle,
                ownsHandle: true);
        }
        public static EmulatorDiskSetting CreateContinuousReadOnlyWithFileHandleWithOverlappedIO(
            string path, long? ioConcurrency)
        {
            var fileHandle = TryCreateFileHandle(path, overlapped: true);
            // ownsHandle is left at its default of true, so this setting closes the overlapped
            // handle when disposed.
            return new EmulatorDiskSetting(
                path,
                sparse: false,
                readOnly: true,
                asyncExecutor: "overlapped",
                ioConcurrency: ioConcurrency,
                fileHandle: fileHandle);
        }
        public static EmulatorDiskSetting CreateWithExternalFileHandle(
            string path,
            SafeFileHandle? handle,
            bool overlapped = false,
            long? ioConcurrency = default)
        {
            // Always read-only and non-sparse; the overlapped flag should match how the caller
            // opened the handle.
            string? asyncExecutor =
                overlapped ? "overlapped" : null;
            return new EmulatorDiskSetting(
                path,
                sparse: false,
                readOnly: true,
                asyncExecutor,
                ioConcurrency,
                fileHandle: handle,
                ownsHandle: false);
        }
        private EmulatorDiskSetting(
            string path,
            bool sparse = false,
            bool readOnly = true,
            string? asyncExecutor = null,
            long? ioConcurrency = null,
            SafeFileHandle? fileHandle = null,
            bool ownsHandle = true)
        {
            Path = path;
            Sparse = sparse;
            ReadOnly = readOnly;
            AsyncExecutor = asyncExecutor;
            IoConcurrency = ioConcurrency;
            _fileHandle = fileHandle;
            _ownsHandle = ownsHandle;
        }
        /// <summary>
        /// Returns null for an empty path, throws Win32Exception if the open fails, and otherwise
        /// returns a valid read handle.
        /// </summary>
        public static SafeFileHandle? TryCreateFileHandle(
            string path, bool overlapped)
        {
            if (string.IsNullOrEmpty(path))
            {
                _log.Error($"Path for file handle is empty.");
                return null;
            }
            SafeFileHandle file = null;
            // Builds a self-relative descriptor owned by the current user, whose DACL has one
            // allow entry for that user alone.
            var currSid = WindowsIdentity.GetCurrent().User;
            var acl = new RawAcl(0, 0);
            var currentUserAce =
                new CommonAce(
                    AceFlags.None,
                    AceQualifier.AccessAllowed,
                    FileAllAccess,
                    currSid!,
                    false,
                    null);
            acl.InsertAce(acl.Count, currentUserAce);
            var descriptor =
                new RawSecurityDescriptor(
                    ControlFlags.None, currSid, null, null, acl);
            byte[] daclBinaryForm = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(daclBinaryForm, 0);
            IntPtr pSecAttrObj = IntPtr.Zero;
            IntPtr pSec = IntPtr.Zero;
            try
            {
                pSec = Marshal.AllocHGlobal(daclBinaryForm.Length);
                Marshal.Copy(daclBinaryForm, 0, pSec, daclBinaryForm.Length);
                IKernel32NativeMethods.SECURITY_ATTRIBUTES secAttrObj = new IKernel32NativeMethods.SECURITY_ATTRIBUTES();
                secAttrObj.Length = Marshal.SizeOf<IKernel32NativeMethods.SECURITY_ATTRIBUTES>(secAttrObj);
                // A nonzero InheritHandle lets child processes inherit the handle.
                secAttrObj.InheritHandle = 1;
                secAttrObj.SecurityDescriptor = pSec;
                pSecAttrObj = Marshal.AllocHGlobal(Marshal.SizeOf<IKernel32NativeMethods.SECURITY_ATTRIBUTES>(secAttrObj));
                Marshal.StructureToPtr<IKernel32NativeMethods.SECURITY_ATTRIBUTES>(secAttrObj, pSecAttrObj, false);
                IKernel32NativeMethods.EFileAttributes attributes =
                    IKernel32NativeMethods.EFileAttributes.NORMAL;
                // The overlapped attribute is required for the handle to be used with the
                // "overlapped" async executor.
                if (overlapped)
                {
                    attributes |= IKernel32NativeMethods.EFileAttributes.OVERLAPPED;
                }
                // OPEN_EXISTING needs the file to already exist, and share mode NONE makes other
                // opens fail while this handle stays open, which is why callers retry on sharing
                // violations.
                file = Kernel32NativeMethods.Instance.CreateFile(
                    path,
                    IKernel32NativeMethods.EFileAccess.GENERIC_READ,
                    IKernel32NativeMethods.EFileShare.NONE,
                    pSecAttrObj,
                    IKernel32NativeMethods.ECreationDisposition.OPEN_EXISTING,
                    attributes,
                    IntPtr.Zero);
                if (file.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    _log.Error($"Failed to open file {path} with error code {err}");
                    throw new Win32Exception(err);
                }
            }
            finally
            {
                // Both unmanaged buffers are freed whether CreateFile succeeds or throws; fields
                // that were never allocated remain Zero and are skipped.
                if (pSecAttrObj != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pSecAttrObj);
                }
                if (pSec != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pSec);
                }
            }
            return file;
        }
    }
}
