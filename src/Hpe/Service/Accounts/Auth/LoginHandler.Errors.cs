using Google.Hpe.Service.Errors;
using Google.Play.Games.Metrics;

#nullable enable

namespace Google.Hpe.Service.Accounts.Auth
{
    public sealed partial class LoginHandler
    {
        /// <summary>
        /// Logs and records a failed sign-in step, and publishes its error code to the error
        /// state. A step without a code (the user is only sent back to account selection) records
        /// the event with no descriptor and leaves the error state as it is.
        /// </summary>
        private void LogAndUpdateLoginError(ErrorCode? errorCode, BattlestarEventCode eventCode,
            RecordDetails? recordDetails)
        {
            if (errorCode is null)
            {
                _log.Info($"Sign-in step ended without an error code ({eventCode}).");
                _recorderLogger!.LogInstantEventWithDescriptor(eventCode, 0, recordDetails);
                return;
            }

            _log.Error($"Sign-in failed with error code {errorCode.Value} ({eventCode}).");
            _recorderLogger!.LogInstantEventWithDescriptor(eventCode, (long)errorCode.ErrorType, recordDetails);
            _errorState.Commit(errorCode);
        }
    }
}
