/*
 * Sealed event arguments that hold a FilePickerRequest. The request is stored exactly as given,
 * with no NotNull() call, and exposed as Request.
 */
using System;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class FilePickerRequestArgs : EventArgs
    {
        public FilePickerRequestArgs(FilePickerRequest request)
        {
            Request = request;
        }

        public FilePickerRequest Request { get; }
    }
}
