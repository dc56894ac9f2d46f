/*
 * Declares a message transport that also reports an input port number and an output port number. A
 * parameterless exception type is nested inside the interface.
 */
using System;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public interface IPcsConnection : IMessageTransport
    {
        int InputPort { get; }
        int OutputPort { get; }

        public class VsockConnectionFailedException : Exception
        {
            public VsockConnectionFailedException() { }
        }
    }
}
