using System.Diagnostics;
using Google.Hpe.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// The emulator VM stand-in hung as a real VM hangs: its process is suspended and answers nothing. The program's
/// health monitoring asks the VM every 30 s and counts it unhealthy after six unanswered requests, three minutes and
/// more; so the machine's timers (the program's event schedulers) run <see cref="Speedup"/> times faster.
/// </summary>
internal static class HungVm
{
    public const int Speedup = 30;

    /// <summary>The program's event schedulers, each delay taking a <see cref="Speedup"/>th of its time.</summary>
    public static void RunTimersFast(IServiceCollection services)
    {
        services.RemoveAll<IEventSchedulerFactory>();
        services.AddSingleton<IEventSchedulerFactory>(new FastTimers());
    }

    /// <summary>Suspends the process the container's emulator launched last.</summary>
    public static void Hang(BssServiceProvider provider) =>
        Process.Start("kill", $"-STOP {EmulatorVmStandIn.LaunchedProcessId(provider)}")!.WaitForExit();

    private sealed class FastTimers : IEventSchedulerFactory
    {
        private readonly EventSchedulerFactory _timers = new();

        public IEventScheduler Create(Action callback) => new Fast<object?>(_timers.Create<object?>(_ => callback()));

        public IEventScheduler<T> Create<T>(Action<T> callback) => new Fast<T>(_timers.Create(callback));
    }

    private sealed class Fast<T> : IEventScheduler, IEventScheduler<T>
    {
        private readonly IEventScheduler<T> _timer;

        public Fast(IEventScheduler<T> timer) => _timer = timer;

        public void RescheduleEvent(TimeSpan delay, bool allowEarlierOnly = false) =>
            ((IEventScheduler)_timer).RescheduleEvent(delay / Speedup, allowEarlierOnly);

        public void RescheduleEvent(TimeSpan delay, T state, bool recurring = false) =>
            _timer.RescheduleEvent(delay / Speedup, state, recurring);

        public void Unschedule() => _timer.Unschedule();
    }
}
