using System.IO;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Util;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Service.CrashUploader.Api;
using Jab;

namespace Google.Hpe.Service.CrashUploader
{
    /// <summary>
    /// Registrations of the crash reporter: the service's reporter, its configuration (annotations, attachments, dump
    /// folder), the client of the crash handler (its
    /// stand-in, whose dump notes go where the handler's reports go: the log folder's CrashReporting/Crashpad/reports),
    /// the crash uploader module, which uploads the reports the handler writes from the Runnable stage on, and the crash
    /// report watcher, which from that stage on checks the handler (relaunching it) and logs the reports' counts.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IBssCrashReporter), typeof(BssCrashReporter))]
    [Singleton(typeof(ICrashReportConfigProvider), typeof(CrashReportConfigProvider))]
    [Singleton(typeof(ICrashReporter), Factory = nameof(CreateCrashReporter))]
    [Singleton(typeof(ICrashUploaderModule), typeof(CrashUploaderModule))]
    [Singleton(typeof(CrashUploaderModule.CrashUploaderModuleParameters), Factory = nameof(CreateCrashUploaderParameters))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, ICrashUploaderModule>))]
    [Singleton(typeof(CrashReportWatcher))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, CrashReportWatcher>))]
    public interface ICrashUploaderServiceProvider
    {
        public static ICrashReporter CreateCrashReporter(ILogDirectory logDirectory) =>
            new LocalCrashReporter(logDirectory.GetLogFilePath(Path.Combine("CrashReporting", "Crashpad", "reports")));

        /// <summary>
        /// The crash uploader's parameters: upload to the crash server, under the crash handler's session id.
        /// </summary>
        public static CrashUploaderModule.CrashUploaderModuleParameters CreateCrashUploaderParameters(
            ICrashReporter crashReporter) => new CrashUploaderModule.CrashUploaderModuleParametersDefault(crashReporter);
    }
}
