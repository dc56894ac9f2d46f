using Google.Hpe.Service.Accounts.Auth.Api;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Accounts.Storage;

/// <summary>
/// Records the storage events of the accounts, whose descriptor is an error type or a clean-up
/// activity.
/// </summary>
public static class AccountsStorageRecorderExtensions
{
    public static void LogInstantEventWithDescriptor(this IRecorderLogger recorderLogger,
        BattlestarEventCode eventCode, long errorType, RecordDetails? details = null) =>
        recorderLogger.LogInstantEventWithDescriptor(eventCode, errorType, details);

    public static void LogInstantEventWithDescriptor(this IRecorderLogger recorderLogger,
        BattlestarEventCode eventCode, AuthBridgeErrorType errorType, RecordDetails? details = null) =>
        recorderLogger.LogInstantEventWithDescriptor(eventCode, (long)errorType, details);

    public static void LogInstantEventWithDescriptor(this IRecorderLogger recorderLogger,
        BattlestarEventCode eventCode, NonOnboardedAccountCleanupActivity activity,
        RecordDetails? details = null) =>
        recorderLogger.LogInstantEventWithDescriptor(eventCode, (long)activity, details);
}
