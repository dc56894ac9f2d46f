using System.IO;
using Google.Hpe.Service.Util;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Service.CrashUploader.Api;
using Jab;

namespace Google.Hpe.Service.CrashUploader
{
    /// <summary>
    /// Registrations of the crash reporter: the service's reporter, its configuration (annotations, attachments, dump
    /// folder) and the client of the crash handler (its
    /// stand-in, whose dump notes go where the handler's reports go: the log folder's CrashReporting/Crashpad/reports).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IBssCrashReporter), typeof(BssCrashReporter))]
    [Singleton(typeof(ICrashReportConfigProvider), typeof(CrashReportConfigProvider))]
    [Singleton(typeof(ICrashReporter), Factory = nameof(CreateCrashReporter))]
    public interface ICrashUploaderServiceProvider
    {
        public static ICrashReporter CreateCrashReporter(ILogDirectory logDirectory) =>
            new LocalCrashReporter(logDirectory.GetLogFilePath(Path.Combine("CrashReporting", "Crashpad", "reports")));
    }
}
