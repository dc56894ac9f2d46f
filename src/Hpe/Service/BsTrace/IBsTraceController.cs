/*
 * Connects, starts and stops tracing, with stop taking an output path and the guest trace bytes.
 * It also returns an emulator configuration, which may be null.
 */
using Google.Protobuf;
using System.Threading.Tasks;

namespace Google.Hpe.Service.BsTrace;

public interface IBsTraceController
{
    Task ConnectAsync();

    Task<bool> StartTracingAsync();

    Task<bool> StopTracingAsync(string outputTracePath, ByteString guestTrace);

    BsTraceConfiguration? GetEmulatorConfiguration();
}
