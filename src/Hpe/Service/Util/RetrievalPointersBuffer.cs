namespace Google.Hpe.Service.Util
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary> Structure which provides a view of the Win2K RETRIEVAL_POINTERS_BUFFER structure
    /// as viewed through the window of Extent Array.  Access to members is facilitated by
    /// marshalling in the data.
    /// See: https://docs.microsoft.com/en-us/windows/win32/api/winioctl/ns-winioctl-retrieval_pointers_buffer
    /// </summary>
    internal struct RetrievalPointersBuffer
    {
        /// <summary>
        /// The layout assumes 64-bit alignment: the count sits at offset 0, the starting VCN at 8,
        /// and each 16-byte extent starts at offset 16.
        /// </summary>
        public int ExtentCount;
        public long StartingVcn;
        public List<Extent> Extents;

        internal RetrievalPointersBuffer(IntPtr ptr)
        {
            ExtentCount = (int) Marshal.PtrToStructure(ptr, typeof(int));
            StartingVcn = (long) Marshal.PtrToStructure(IntPtr.Add(ptr, 8), typeof(long));

            Extents = new List<Extent>();
            for (var i = 0; i < ExtentCount; i++)
            {
                // Extent i is read at 16*(i+1), for example the third extent at 48.
                var extent = (Extent) Marshal.PtrToStructure(
                    IntPtr.Add(ptr, (i + 1) * 16),
                    typeof(Extent));
                Extents.Add(extent);
            }
        }

        /// <summary>
        /// Header of 16 bytes plus two 64-bit integers per extent; 4 extents need 16 + 8*2*4 = 80
        /// bytes.
        /// </summary>
        internal static uint CalculateSizeForNumExtents(uint numExtents)
        {
            return 16 + ((uint) Marshal.SizeOf(typeof(LargeInteger)) * 2 * numExtents);
        }
    }
}
