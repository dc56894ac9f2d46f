using Google.Hpe.Service.Accounts;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

/// <summary>
/// Recorder lookups for callers that hold an authenticated account.
/// </summary>
public static class RecorderModuleExtensions
{
    /// <summary>
    /// The logger of events of an authenticated account: the one the account already made through
    /// <see cref="IRecorderModule.GetAccountRecorderLogger(IAccountController)"/>.
    /// </summary>
    public static IRecorderLogger GetAccountRecorderLogger(
        this IRecorderModule recorderModule, IAuthenticatedAccountController account) => account.RecorderLogger;
}
