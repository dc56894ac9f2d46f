/*
 * Marks the EULA as accepted in the machine-wide registry once any account is onboarded. The
 * constructor checks the install state and two registry values a single time. Only if that check
 * passes does it schedule an async task for activation; the task waits on the accounts state, then
 * writes the flag. All reads and writes use the 64-bit LocalMachine view under WOW6432Node.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Microsoft.Win32;
using Google.Play.Games.Logging;
using Google.Hpe.Utils.Timing;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// OmahaEulaCheckerModule
    /// This module will check if the EULA has been accepted and if it has not, it will attempt to mark the EULA as
    /// accepted in Omaha once an account has been onboarded.
    /// </summary>
    public class OmahaEulaCheckerModule : Module<Runnable>
    {
        private const string EulaAcceptedFieldName = "eulaaccepted";
        private const int EulaIsAcceptedValue = 1;
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IAccountsModule _accountsModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private string OmahaAppId => _battlestarEnvironment.OmahaAppId;

        public OmahaEulaCheckerModule(IAccountsModule accountsModule, IBattlestarEnvironment battlestarEnvironment)
        {
            _accountsModule = Require.NotNull(accountsModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);

            // The check runs only here, so changes to the install state or the registry after
            // construction are not seen by this instance.
            if (!ShouldRecordEulaAccepted())
            {
                return;
            }

            WhenActive().AsyncCall(RecordEulaAcceptedAfterOnboardingAsync);
        }

        private async Task RecordEulaAcceptedAfterOnboardingAsync(CancellationToken ct)
        {
            _log.Info($"EULA checker active");
            // Completes once at least one account reports IsOnboarded; with no accounts, or none
            // onboarded, it keeps waiting.
            await _accountsModule.AccountsState.WaitUntil(accountsState =>
                accountsState.Accounts.Values.Any(account => account.IsOnboarded), ct);

            RecordEulaAccepted();
        }

        private void RecordEulaAccepted()
        {
            _log.Info($"Attempting to mark EULA accepted");
            // Writes 1 as a DWORD to ClientStateMedium; a failed write is only logged and is not
            // retried.
            if (!RegistryUtils.SetRegistryValue(
                    $@"SOFTWARE\WOW6432Node\Google\Update\ClientStateMedium\{OmahaAppId}", EulaAcceptedFieldName,
                    EulaIsAcceptedValue,
                    RegistryValueKind.DWord,
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
            {
                _log.Warn($"Failed to record EULA accepted");
                return;
            }

            _log.Info($"Successfully recorded EULA accepted");
        }

        private bool ShouldRecordEulaAccepted()
        {
            if (!_battlestarEnvironment.IsInstalled)
            {
                _log.Info($"Instance is not installed; Not attempting to record");
                return false;
            }

            // The ClientState value may hold anything but must exist; the null default stands for
            // an absent value.
            if (RegistryUtils.GetRegistryValue(
                    $@"SOFTWARE\WOW6432Node\Google\Update\ClientState\{OmahaAppId}",
                    EulaAcceptedFieldName, null, RegistryHive.LocalMachine, RegistryView.Registry64, true) == null)
            {
                _log.Info($"ClientState eulaaccepted absent; Not attempting to record");
                return false;
            }

            // Only an int equal to 1 counts as already recorded. A missing value, a 0 or a non-int
            // value all return true and lead to a write.
            if (!(RegistryUtils.GetRegistryValue(
                        $@"SOFTWARE\WOW6432Node\Google\Update\ClientStateMedium\{OmahaAppId}",
                        EulaAcceptedFieldName, null, RegistryHive.LocalMachine, RegistryView.Registry64, true) is int eulaAccepted &&
                    eulaAccepted == EulaIsAcceptedValue))
            {
                return true;
            }

            _log.Info($"eulaaccepted already recorded; Not attempting to record");
            return false;
        }
    }
}
