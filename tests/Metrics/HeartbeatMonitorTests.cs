using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.Metrics;

// It reads the program's log, which is process-wide: no other test runs meanwhile.
[Collection(ProgramStages.Name)]
public class HeartbeatMonitorTests
{
    /// <summary>
    /// Started with the Runnable stage, the heartbeat monitor records a heartbeat event each second; a beat that comes
    /// late by whole seconds (the machine slept: Windows' tick count jumped) counts them as skipped beats.
    /// </summary>
    [Fact]
    public async Task RecordsAHeartbeatEachSecond_AndCountsTheBeatsMissedWhileTheMachineSlept()
    {
        ulong ticks = 10_000;
        var log = new Lines();
        Logger.AddWriter(log);
        // The skipped beats are told at the debug level.
        var level = Logger.MinimumOutputLevel;
        Logger.MinimumOutputLevel = Severity.Debug;
        try
        {
            await ProgramStages.ActivateAllAsync();
            await using var provider = BssServiceProviderTests.Create(services =>
                services.AddSingleton(Stand.Of<IKernel32NativeMethods>(("GetTickCount64", _ => Interlocked.Read(ref ticks)))));
            // As the stage manager enters the Runnable stage.
            foreach (var service in provider.GetService<IEnumerable<IEagerService<Runnable>>>().Where(s => s is IHeartbeatMonitorModule))
            {
                service.Start();
            }

            Assert.True(await log.WaitForAsync("high-frequency event GeneralHeartbeat"));
            // The machine sleeps 4.5 s: the next beat is 3.5 s late.
            Interlocked.Add(ref ticks, 4_500);
            Assert.True(await log.WaitForAsync("detected SKIPPED HEARTBEATS (3)"));
        }
        finally
        {
            Logger.MinimumOutputLevel = level;
            log.Close();
        }
    }

    /// <summary>The program's log lines, kept until it is closed.</summary>
    private sealed class Lines : ILogWriter
    {
        private readonly List<string> _lines = new();
        private bool _closed;

        public void WriteLine(string line)
        {
            lock (_lines)
            {
                if (!_closed)
                {
                    _lines.Add(line);
                }
            }
        }

        public void Flush()
        {
        }

        public void Close()
        {
            lock (_lines)
            {
                _closed = true;
                _lines.Clear();
            }
        }

        public async Task<bool> WaitForAsync(string text)
        {
            for (var i = 0; i < 100; i++)
            {
                lock (_lines)
                {
                    if (_lines.Any(l => l.Contains(text)))
                    {
                        return true;
                    }
                }
                await Task.Delay(100);
            }
            return false;
        }
    }
}
