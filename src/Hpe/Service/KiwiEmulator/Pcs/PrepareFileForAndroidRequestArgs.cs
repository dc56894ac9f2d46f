/*
 * Event payload for PrepareFileForAndroidRequested, which carries the whole incoming request proto
 * to subscribers as it arrived.
 */
using System;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class PrepareFileForAndroidRequestArgs : EventArgs
    {
        public PrepareFileForAndroidRequestArgs(PrepareFileForAndroidRequest request)
        {
            Request = request;
        }

        public PrepareFileForAndroidRequest Request { get; }
    }
}
