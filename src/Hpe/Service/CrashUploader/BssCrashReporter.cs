using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Google.Hpe.Utils;

using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;

using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.CrashUploader
{
    /// <summary>
    /// Combine default product annotations, additional annotatinos, crashpad initialization
    /// information, and simulated crash metadata into a crash report and send that to crashpad's
    /// running handler.
    /// </summary>
    public class BssCrashReporter : IBssCrashReporter
    {
        private readonly ConcurrentDictionary<string, string> _annotations;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly ICrashReportConfigProvider _crashReportConfigProvider;
        private readonly ICrashReporter _crashReporter;
        /// <summary>
        /// Deferred so the WMI and registry queries in GetGlobalAnnotations run once, on the first
        /// register or read, and the same session values are reused on every relaunch.
        /// </summary>
        private readonly Lazy<Dictionary<string, string>> _globalAnnotations;

        // Object reference used to ensure no check/relaunch race conditions.
        private readonly object _queryCrashpadHandlerProcessMutex = new object();

        private static readonly Logger _log = Logger.ForEnclosingType();

        private const string CrashReporterProductSubType = "BSService";

        public BssCrashReporter(IBattlestarEnvironment environment,
            ICrashReportConfigProvider crashReportConfigProvider,
            ICrashReporter crashReporter)
        {
            _annotations = new ConcurrentDictionary<string, string>();
            _battlestarEnvironment = Require.NotNull(environment);
            _crashReportConfigProvider = Require.NotNull(crashReportConfigProvider);
            _crashReporter = Require.NotNull(crashReporter);

            // Captures the constructor argument, not the field; both refer to the same non-null
            // provider once Require.NotNull has passed.
            _globalAnnotations = new Lazy<Dictionary<string, string>>(() => crashReportConfigProvider.GetGlobalAnnotations());
        }

        public IReadOnlyDictionary<string, string> Annotations => _annotations;

        public IReadOnlyDictionary<string, string> GlobalAnnotations => _globalAnnotations.Value;

        public string CrashHandlerPipeName
        {
            get
            {
                // Check if the crashpad handler is running. If it's not running, relaunch it.
                CheckAndRelaunchCrashpadHandler();
                // Read after the liveness check so the returned name belongs to a handler that was
                // just confirmed or relaunched.
                return _crashReporter.GetCrashIpcPipename(true);
            }
        }

        public CrashpadInitialization CreateCrashpadInitializationMessage()
        {
            // The collection initializer adds every annotation present at this moment; later
            // updates do not reach a message already built.
            var message = new CrashpadInitialization
            {
                ProductName = _battlestarEnvironment.ProductName,
                ProductVersion = _battlestarEnvironment.VersionCode,
                ProductChannel = _battlestarEnvironment.ReleaseChannel.ToString(),
                CommonAnnotations = { _annotations }
            };
            // Reading this property may relaunch the handler as a side effect, so building the
            // message can block on the relaunch lock.
            string pipeName = CrashHandlerPipeName;
            // PipeName is left unset when none is known, so the receiver can tell "no handler"
            // apart from a named one.
            if (pipeName != null)
            {
                message.PipeName = pipeName;
            }
            return message;
        }
        public void RecordSimulatedCrash(string comments, Exception e)
        {
            _crashReporter.RecordSimulatedCrash(comments, e);
        }

        // Indicates failures such that the annotation will be emitted if sending a crash.
        public void UpdateAnnotation(string key, string value)
        {
            // The local copy is kept so CreateCrashpadInitializationMessage can replay every
            // current annotation to other processes.
            _annotations[key] = value;
            _crashReporter.UpdateAnnotation(key, value);
        }

        public void RemoveAnnotation(string key)
        {
            // Only keys that were present are cleared in the handler, so removing an unknown key
            // makes no call.
            if (_annotations.TryRemove(key, out _))
            {
                // An empty value is what this class sends to clear a key in the handler; the key
                // still exists there.
                _crashReporter.UpdateAnnotation(key, "");
            }
        }

        public void LaunchCrashpadHandler()
        {
            // Taken on the same object as CheckAndRelaunchCrashpadHandler so an explicit launch
            // and a relaunch never register twice at once.
            using (Lock.On(_queryCrashpadHandlerProcessMutex))
            {
                LaunchCrashpadHandlerCore();
            }
        }

        public void RecordCrash(Exception e)
        {
            _crashReporter.RecordCrash(e);
        }

        /// <summary>
        /// Callers must already hold _queryCrashpadHandlerProcessMutex; this method takes no lock
        /// of its own.
        /// </summary>
        private void LaunchCrashpadHandlerCore()
        {
            string pipeName = null;
            try
            {

                pipeName = _crashReporter.Register(
                    _battlestarEnvironment.CrashpadHandlerExePath,
                    _battlestarEnvironment.ProductName,
                    _battlestarEnvironment.VersionCode,
                    GlobalAnnotations,
                    _crashReportConfigProvider.GetGlobalAttachments(),
                    CrashReporterProductSubType,
                    Properties.Settings.Default.CrashReportLogFileName,
                    true);

                _log.Info($"Pipename is {pipeName}");
            }
            catch (InvalidOperationException except)
            {
                // Only InvalidOperationException is swallowed; the handler then stays absent, and
                // the next pipe-name read tries again.
                _log.Error($"Cannot register crash reporter: {except}");
            }
        }

        public void CheckAndRelaunchCrashpadHandler()
        {
            // Local function to check if a crashpad handler process exists.
            bool DoesCrashpadHandlerProcessExist()
            {
                // Can only use FileName to determine exe path of a 64-bit process from a 64-bit process.
                int count = Process.GetProcessesByName("crashpad_handler")
                    .Count(p =>
                    {
                        try
                        {
                            // A null process or module compares unequal and counts as not ours;
                            // handlers started from another path are ignored.
                            return p?.MainModule?.FileName == _battlestarEnvironment.CrashpadHandlerExePath;
                        }
                        catch (Win32Exception e) when (e.NativeErrorCode == 5)
                        {
                            // Crashpad handler processes run by the guest run with elevated privilege,
                            // while this service runs with standard user privilege.
                            // We expect to get ERROR_ACCESS_DENIED (5) when trying to 
                            // access the elevated process from the standard user process.
                            return false;
                        }
                        catch (Exception e)
                        {
                            _log.Info($"Note: failed to access the crashpad handler process: {e:full}");
                            return false;
                        }
                    });
                // Two or more matching handlers still count as running, so no extra handler is
                // launched; only the warning is logged.
                if (count != 1)
                {
                    // Previously, checking for failure to launch of more than one crashpad_handler.exe
                    // was not done. This check can potentially reveal failures in other parts of the
                    // software stack. While we want to know about such circumstances, we do not want
                    // to flood our diagnostic telemetry with such results and alert developers to the
                    // extent that real bugs may be hidden given such noise.
                    _log.Warn($"{count} Crashpad handlers running.");

                    // Only return `false` on a count of 0, as anything more than would be similarly
                    // broken (if not more so).
                    if (count == 0)
                    {
                        return false;
                    }
                }

                return true;
            }

            // The check and launch run under one lock so two callers cannot both see zero handlers
            // and each start one.
            using (Lock.On(_queryCrashpadHandlerProcessMutex))
            {
                if (!DoesCrashpadHandlerProcessExist())
                {
                    _log.Info("Relaunching crashpad handler due to no instances running.");
                    LaunchCrashpadHandlerCore();
                }
            }
        }

        /// <summary>
        /// Returns the number of crash reports and upload attempts recorded by crashpad.
        /// </summary>
        public DatabaseStats DumpStatus()
        {
            return _crashReporter.DumpStatus();
        }
    }
}
