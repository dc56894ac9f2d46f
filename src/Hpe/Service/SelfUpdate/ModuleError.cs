using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// An exception that stopped the self-update module. The state keeps its message and, for a
    /// <see cref="COMException"/>, its HResult, so the exception read back is a COMException with that
    /// HResult or a plain exception with that message.
    /// </summary>
    public sealed partial class ModuleError
    {
        /// <summary>The exception, as far as the state keeps it.</summary>
        public Exception Exception
        {
            get => ComExceptionHResult != 0
                ? new COMException(ExceptionMessage, ComExceptionHResult)
                : new Exception(ExceptionMessage);
            set
            {
                ExceptionMessage = value.Message;
                ComExceptionHResult = value is COMException ? value.HResult : 0;
            }
        }
    }
}
