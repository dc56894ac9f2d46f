using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;

using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Service.Util;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.Properties;

namespace Google.Hpe.Service.CrashUploader
{
    /// <summary>
    /// An adapter from HPE's requirements for CrashUploader.Crash, providing
    /// configuration for Crashpad.
    /// </summary>
    public class CrashReportConfigProvider : ICrashReportConfigProvider
    {
        private readonly ILogDirectory _logDirectory;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        private static readonly Logger _log = Logger.ForEnclosingType();

        // Random GUID that gets outputted as an annotation to every crash report.
        // This enables quick finding of all crash reports based on an exact match with the session ID,
        // without worrying about timestamps.
        private readonly string _bssSessionId;

        // URL; the $BSS_SESSION_ID will be replaced at runtime.
        private const string CrashSearchUrl = "http://reports.example/browse?q=product_name+IN+%28%27Battlestar%27%2C+%27Battlestar_Sensitive%27%29++AND+EXISTS+%28SELECT+1+FROM+UNNEST%28productdata%29+WHERE+key%3D%27bss_session%27+AND+value%3D%27$BSS_SESSION_ID%27%29";

        public CrashReportConfigProvider(
            ILogDirectory logDirectory, 
            IBattlestarEnvironment battlestarEnvironment)
        {
            _logDirectory = Require.NotNull(logDirectory);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            // Generated once per provider instance, so every report from this service run shares
            // one bss_session value.
            _bssSessionId = System.Guid.NewGuid().ToString();
        }

        public virtual Dictionary<string, string> GetGlobalAnnotations()
        {
            // Runs only when global annotations are requested; a WMI failure here is not caught,
            // unlike GetCpuVersion.
            var computerSystem = Retriever.GetComputerSystemEntryFromWmi();
            _log.Info($"Using BSS session ID {_bssSessionId}. Search for crash reports at", 
                $"{CrashSearchUrl.Replace("$BSS_SESSION_ID", _bssSessionId)}");
            return new Dictionary<string, string>()
            {
                ["channel"] = _battlestarEnvironment.ReleaseChannel.ToString(),
                ["bss_session"] = _bssSessionId,
                ["cpu"] = GetCpuVersion(),
                ["system"] = $"{computerSystem.Manufacturer} {computerSystem.Model}",
                ["whpx"] = (Retriever.IsWhpxPresent() == TriState.On).ToString(),
                ["gpu_hw_scheduler"] = Retriever.GetHwGpuSchedulerEnabled().ToString(),
                ["install_folder_type"] = _battlestarEnvironment.InstallFolderType.ToString(),
            };
        }

        /// <summary>
        /// Set up one or more files as attachments. They will always be read when the crash handler
        /// process is initialized.
        /// </summary>
        public List<string> GetGlobalAttachments()
        {
            string gpuLogPath = _logDirectory.GetLogFilePath(
                EmulatorSettings.Default.EmulatorLogsDirectoryName,
                EmulatorSettings.Default.VulkanMemoryLogFileName);

            // The previous run's GPU log is backed up before being handed to the handler as an
            // attachment.
            LogUtil.BackUpLogFile(gpuLogPath);

            string gpuCrashDumpPath = _logDirectory.GetLogFilePath(
              EmulatorSettings.Default.EmulatorLogsDirectoryName,
              EmulatorSettings.Default.GpuCrashDumpFileName);

            // Any old GPU crash dump is deleted so an attachment at this path comes from the
            // current run only.
            LogUtil.DeleteIfPresent(gpuCrashDumpPath);

            // Both paths are returned even when the files do not exist yet.
            return new List<string>() { gpuLogPath, gpuCrashDumpPath };
        }

        public string GetCrashPadDirectory() 
            => _logDirectory.GetLogFilePath(Path.Combine("CrashReporting", "Crashpad", "reports"));

        private static string GetCpuVersion()
        {
            try
            {
                // Only the first CPU entry is used; no entries, a null version or a query failure
                // all yield an empty string.
                return Retriever.GetCpuEntriesFromWmi().FirstOrDefault()?.CpuVersion ?? "";
            }
            catch (Exception e)
            {
                _log.Error($"Failed to retrieve CPU version. {e:full}");
                return "";
            }
        }

        public string GetSessionCrashSearchUrl() => CrashSearchUrl.Replace("$BSS_SESSION_ID", _bssSessionId);
    }
}
