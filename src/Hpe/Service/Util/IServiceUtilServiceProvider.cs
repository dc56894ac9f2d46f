using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Jab;
using HpSettings = Google.Hpe.Service.Properties.Settings;

namespace Google.Hpe.Service.Util
{
    /// <summary>
    /// Registrations of the service's utilities: the log directory, the HTTP request manager, DNS, and the
    /// user activity monitor (which reads the last input time from Windows).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ILogDirectory), Factory = nameof(CreateLogDirectory))]
    [Singleton(typeof(IHttpRequestManager), typeof(HttpRequestManager))]
    [Singleton(typeof(IDnsWrapper), typeof(DnsWrapper))]
    [Singleton(typeof(IProcessUtil), typeof(ProcessUtil))]
    [Singleton(typeof(Google.Play.Games.Service.Util.Processes.IWindowedProcessWrapperUtil), typeof(Google.Play.Games.Service.Util.Processes.WindowedProcessWrapperUtil))]
    [Singleton(typeof(IUserActivityDetector), typeof(UserActivityDetector))]
    [Transient(typeof(IUserActivityMonitor), typeof(UserActivityMonitor))]
    [Singleton(typeof(IMultiWindowFlags), typeof(MultiWindowFlags))]
    [Singleton(typeof(RefreshRateMonitorModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>),
        typeof(SelfStartingEagerService<EmulatorCompatible, RefreshRateMonitorModule>))]
    public interface IServiceUtilServiceProvider
    {
        public static ILogDirectory CreateLogDirectory(IBattlestarEnvironment battlestarEnvironment) =>
            LogDirectory.Create(battlestarEnvironment.DefaultLogDir, HpSettings.Default.EnableLogCompression);
    }
}
