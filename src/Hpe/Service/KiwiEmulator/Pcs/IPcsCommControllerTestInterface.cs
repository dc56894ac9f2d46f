using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    /// <summary>
    /// Interface to enable testing of the PCS communication controller.
    /// </summary>
    internal interface IPcsCommControllerTestInterface : IPcsCommController
    {
        /// <summary>
        /// Timeout for PCS connections.
        /// </summary>
        TimeSpan PcsConnectionTimeout { get; set; }

        /// <summary>
        /// Gets the task of the current connection.
        /// </summary>
        Task ConnectionTask { get; }
    }
}
