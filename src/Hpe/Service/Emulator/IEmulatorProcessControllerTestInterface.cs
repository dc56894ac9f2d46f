/*
 * Test-only members for an emulator process controller: they start or stop the emulator, wait for
 * the emulator-ready scope and fetch it.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.Emulator
{
    // For testing.
    internal interface IEmulatorProcessControllerTestInterface
    {
        /// <summary>
        /// The default token never signals cancellation.
        /// </summary>
        Task WaitUntilEmulatorReadyScopeAvailableAsync(CancellationToken cancellationToken = new CancellationToken());
        Scoped<IEmulatorReadyController> GetEmulatorReadyScope();
        Task<bool> StartEmulatorAsync();
        Task<bool> StopEmulatorAsync(Stopping.Types.StoppingReason stoppingReason);
    }
}
