using Microsoft.Win32;
using System;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Launch
{
    /// <summary>
    /// Logs issues encountered by the applicator pre-startup to the given recorder module.
    /// </summary>
    public class ApplicatorLoggingHelper
    {
        private readonly IRecorderModule _recorderModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly int _applicatorResult;

        // Exit code for the applicator when it applied the new version successfully.
        private const int SuccessExitCode = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicatorLoggingHelper"/> class.
        /// </summary>
        /// <param name="recorderModule">Recorder to record the applicator issues with.</param>
        /// <param name="launchArgs">The launch args with details about the applicator launch.</param>
        /// <param name="battlestarEnvironment">Configuration details about the Battlestar working installation directory.</param>
        public ApplicatorLoggingHelper(IRecorderModule recorderModule, LaunchArgs launchArgs, IBattlestarEnvironment battlestarEnvironment)
        {
            _recorderModule = Utils.Require.NotNull(recorderModule);
            // A missing result is stored as 0, which equals the success code, but logging happens
            // only when a result was actually supplied.
            _applicatorResult = Utils.Require.NotNull(launchArgs).ApplyNewVersionResult ?? 0;
            _battlestarEnvironment = battlestarEnvironment;

            // Logging happens once, in the constructor, only when the launch carried an applicator
            // result.
            if (launchArgs.ApplyNewVersionResult != null) 
            {
                // Log once, with more comprehensive, detailed data, if and when the Applicator has finished.
                LogApplicatorResult();
            }
        }

        /// <summary>
        /// Log that the applicator either succeeded, or failed with a failure descriptor.
        /// </summary>
        private void LogApplicatorResult()
        {
            // Any nonzero exit code counts as failure and is recorded as the event descriptor.
            bool applicatorSuccessful = _applicatorResult == SuccessExitCode;

            IRecorderLogger recorderLogger = _recorderModule.GlobalRecorderLogger;
            RecordDetails recordDetails = CreateBssUpdateApplyRecordDetails(applicatorSuccessful);

            if (applicatorSuccessful)
            {
                recorderLogger.LogInstantEvent(BattlestarEventCode.BattlestarUpdateApplySuccess, recordDetails);
            }
            else
            {
                recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.BattlestarUpdateApplyFailure, _applicatorResult, recordDetails);
            }
        }
        
        private RecordDetails CreateBssUpdateApplyRecordDetails(bool applicatorSuccessful)
        {
            // Outside side-by-side installs no update details are attached and the events are
            // logged with null details.
            if (!_battlestarEnvironment.IsInstalledInSxsuMode)
            {
                return null;
            }
            
            return new RecordDetails
            {
                GoogleUpdaterDetails = _battlestarEnvironment.OmahaDetails,
                BattlestarUpdateDetails = CreateBattlestarUpdateDetails(applicatorSuccessful),
            };
        }

        private BattlestarUpdateDetails CreateBattlestarUpdateDetails(bool applicatorSuccessful)
        {
            var bssDetails = new BattlestarUpdateDetails
            {
                InstallFolderType = _battlestarEnvironment.InstallFolderType
            };

            // The applicator version is looked up only on failure, to help diagnose it.
            if (applicatorSuccessful)
            {
                return bssDetails;
            }

            string applicatorVersion = GetApplicatorVersion();
            if (!string.IsNullOrEmpty(applicatorVersion))
            {
                bssDetails.ApplicatorVersion = applicatorVersion;
            }
            return bssDetails;
        }

        private string GetApplicatorVersion()
        {
            // Without an app ID there is no registry key to read, so no version is reported.
            if (string.IsNullOrEmpty(_battlestarEnvironment.OmahaAppId))
            {
                return null;
            }

            try
            {
                // Reads the 32-bit registry view of the updater's client key; a missing key gives
                // null and no version.
                using (RegistryKey updKey = Registry.LocalMachine.OpenSubKey(
                    $@"SOFTWARE\WOW6432Node\Google\Update\Clients\{_battlestarEnvironment.OmahaAppId}"))
                {
                    string productVersion = updKey?.GetValue("pv") as string;
                    if (productVersion != null && !string.IsNullOrEmpty(productVersion))
                    {
                        return productVersion;
                    }
                }
            }
            catch (Exception e)
            {
                // Registry errors are logged and treated as an unknown version, so failure logging
                // still proceeds.
                _log.Error($"error reading registry key Update\\Clients\\...: {e}");
            }

            return null;
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
