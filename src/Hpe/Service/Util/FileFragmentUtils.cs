using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Google.Hpe.Service.Util
{
    public class FileFragmentUtils
    {
        private const UInt32 FileDeviceFileSystem = 0x00000009;
        /// <summary>
        /// CtlCode runs during static initialization, but it only reads const fields, so their
        /// declaration order below does not matter. With device 9, function 28, method 3 and access
        /// 0 the code is (9 &lt;&lt; 16) | (28 &lt;&lt; 2) | 3 = 0x90073.
        /// </summary>
        private static readonly UInt32 _fsctlGetRetrievalPointers = CtlCode(FileDeviceFileSystem, 28, MethodNeither, FileAnyAccess);
        private const UInt32 MethodNeither = 3;
        private const UInt32 FileAnyAccess = 0;
        private const Int32 ErrorMoreData = 234; // Additional data is available.
        /// <summary>
        /// Packs an I/O control code: device type in bits 16 and up, access in bits 14-15, function
        /// in bits 2-13 and transfer method in bits 0-1.
        /// </summary>
        private static UInt32 CtlCode(UInt32 deviceType, UInt32 func, UInt32 method, UInt32 access)
        {
            return ((deviceType << 16) | (access << 14) | (func << 2) | method);
        }

        /// <summary>
        /// The algorithm is based off on the concept that, as a file is written to the 
        /// file system, it's stored in contiguous fragments.  This method will find the
        /// boundaries of those fragments which then allows you to know how many there are.
        /// The fragmentation count is not a derived property in NTFS.  The file system
        /// tracks how many fragments there are right from the beginning and always 
        /// returns it to you when you do a GetRetrievalPointers call.  In other words,
        /// all we're doing by walking the entire file and counting fragments by ourselves
        /// is one way to figure out how many fragments there are.
        /// </summary>
        /// <param name="filePath">The file to check for fragmentation</param>
        /// <returns>Returns an unsigned int that represents the number of 
        ///		fragments this file had when this method was invoked</returns>
        public static UInt32 GetNumberOfFileFragments(string filePath)
        {
            IntPtr outBuffer = IntPtr.Zero;
            Int64 startingVcn;
            Int64 lastLcn;
            UInt32 numFragments;

            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                LargeInteger startingVcnInput = new LargeInteger();
                GCHandle startingVcnInputHandle = GCHandle.Alloc(startingVcnInput, GCHandleType.Pinned);
                IntPtr startingVcnInputPtr = startingVcnInputHandle.AddrOfPinnedObject();
                startingVcnInput.QuadPart = 0;
                GCHandle inputHandle = GCHandle.Alloc(startingVcnInput, GCHandleType.Pinned);

                // Start with room for 10000 extents. The loop below grows the buffer tenfold each
                // time the driver reports more data.
                UInt32 numberOfExtents = 10000;
                UInt32 bufferSize = RetrievalPointersBuffer.CalculateSizeForNumExtents(numberOfExtents);
                outBuffer = Marshal.AllocHGlobal((int)bufferSize);

                UInt32 bytesReturned = 0;
                bool ioctlResult = false;
                do
                {
                    ioctlResult = Utils.SystemNative.Kernel32NativeMethods.Instance.DeviceIoControl(
                        fs.SafeFileHandle.DangerousGetHandle(),
                        _fsctlGetRetrievalPointers,
                        startingVcnInputPtr,
                        (UInt32)Marshal.SizeOf(typeof(LargeInteger)),
                        outBuffer,
                        bufferSize,
                        ref bytesReturned,
                        IntPtr.Zero);

                    if (!ioctlResult)
                    {
                        // ERROR_MORE_DATA means the buffer was too small for every extent. The
                        // call is retried from the same starting VCN with a larger buffer.
                        if (Marshal.GetLastWin32Error() == ErrorMoreData)
                        {
                            // Checked arithmetic throws OverflowException instead of wrapping to a
                            // small buffer size. The sizes go 10000, 100000, 1000000 extents and
                            // so on.
                            numberOfExtents = checked(numberOfExtents * 10);
                            bufferSize = RetrievalPointersBuffer.CalculateSizeForNumExtents(numberOfExtents);
                            outBuffer = Marshal.ReAllocHGlobal(outBuffer, (IntPtr)bufferSize);
                        }
                        else
                        {
                            // Any other failure is reported as zero fragments, the same value an
                            // empty or fully sparse file gives.
                            Marshal.FreeHGlobal(outBuffer);
                            return 0;
                        }
                    }
                }
                while (!ioctlResult);
            }

            // Only reached after a successful call, so outBuffer holds a complete list of extents.
            var pointers = new RetrievalPointersBuffer(outBuffer);
            startingVcn = pointers.StartingVcn;
            lastLcn = 0;
            numFragments = 0;
            foreach (var extent in pointers.Extents)
            {
                // The length of this extent in clusters, because each extent ends where the next
                // VCN begins.
                var extentSize = extent.NextVcn.QuadPart - startingVcn;

                //
                // If Lcn == -1, that means it's a sparse chunk of the file (not only are
                // these allowed, but they are used for a special pre-allocation method
                // when extending databases to support transactional or atomic updates).
                //
                // This extent doesn't take physical space up on the NTFS volume,
                // so no seeking is required to read it.
                //
                // Therefore, it doesn't count as a fragment.
                //
                if (extent.Lcn.QuadPart > 0)
                {
                    //
                    // If the LCN number isn't in line with the previous one, that means
                    // we have a discontinuity in the file and therefore have found another
                    // fragment.  Note that the first iteration of this loop always hits
                    // this code path because LastLcn is set to 0 to start.
                    //
                    // We are accounting for the optimization where the next VCN extent
                    // happens to start exactly where the previous ended, which does
                    // indeed happen sometimes (the defragger also merges these).
                    //
                    if (lastLcn != extent.Lcn.QuadPart)
                    {
                        // On the first extent lastLcn is 0, so any positive LCN counts as a new
                        // fragment.
                        numFragments++;
                    }

                    //
                    // Update the LastLcn to the start LCN of this chunk + how many clusters it
                    // was offset from the start.
                    //
                    lastLcn = extent.Lcn.QuadPart + extentSize;
                }

                //
                // The starting VCN for the next chunk is always the ending VCN (plus one)
                // of the previous chunk
                //
                startingVcn = extent.NextVcn.QuadPart;
            }

            Marshal.FreeHGlobal(outBuffer);
            return numFragments;
        }
    }
}
