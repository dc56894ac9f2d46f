using System.IO.Pipes;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

/// <summary>
/// The file transfer channel over the guest's vsock pipe, its message pipes stood in for by byte pipes (Linux has no
/// message mode), with no delay before it waits for the guest again.
/// </summary>
public class FileTransferCommControllerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task RaisesWhatTheGuestSends_SendsOnlyWhileConnected_AndWaitsForTheGuestAgainOnceItLeaves()
    {
        var guid = Guid.NewGuid();
        var pipes = Stand.Of<INamedPipeService>(("CreateMessageNamedPipe",
            a => (IMessageNamedPipe)new NamedPipeService().CreateByteNamedPipe((string)a[0]!, 1)));
        using var controller = new FileTransferCommController(pipes, guid, Stand.Of<IDelayer>());
        var received = new SemaphoreSlim(0);
        controller.PacketReceived += (_, _) => received.Release();
        using var stop = new CancellationTokenSource();

        await Assert.ThrowsAsync<IpcException>(() => controller.SendPacketAsync(new FileTransferPacket(), default));
        var loop = controller.ConnectAndStartReceivingAsync(stop.Token);
        for (var guestConnection = 0; guestConnection < 2; guestConnection++)
        {
            // The guest's last pipe is gone before it connects again, as a busy pipe keeps it waiting on Windows.
            while (controller.ConnectionState == FileTransferConnectionState.Connected)
            {
                await Task.Delay(10);
            }

            using var guest = new NamedPipeClientStream(".",
                VsockUtils.GetVsockPipeName(guid, FileTransferCommController.Port), PipeDirection.InOut,
                PipeOptions.Asynchronous);
            await guest.ConnectAsync((int)Timeout.TotalMilliseconds);
            await guest.WriteAsync(new byte[] { 0, 0, 0, 0 });
            Assert.True(await received.WaitAsync(Timeout), $"connection {guestConnection}");

            await controller.SendPacketAsync(new FileTransferPacket(), default);
            var sent = new byte[4];
            await guest.ReadExactlyAsync(sent).AsTask().WaitAsync(Timeout);
            Assert.Equal(new byte[4], sent);
        }

        stop.Cancel();
        await loop.WaitAsync(Timeout);
        await Assert.ThrowsAsync<IpcException>(() => controller.SendPacketAsync(new FileTransferPacket(), default));
    }
}
