/*
 * Controls one client process as a scope. It exposes itself as a Scope and as a scoped controller,
 * opens deep links synchronously and settings asynchronously, opens post-game surveys, and
 * resumes. The factory takes an invalidation helper, plus an optional starting account, an
 * optional previous controller, and a user-requested flag that defaults to true.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client;

public interface IClientProcessController
{
    Scope AsScope { get; }
    Scoped<IClientProcessController> AsScopedController { get; }

    void OpenDeepLink(string url);

    /// <summary>
    /// Launches the settings page.
    /// </summary>
    Task OpenSettingsAsync();

    /// <summary>
    /// Opens the post-game survey corresponding to the exit request
    /// </summary>
    void OpenPostGameSurvey(OpenPostGameSurveyRequest request);
    void Resume();

    public interface IFactory
    {
        IClientProcessController Create(IClientProcessInvalidationHelper clientProcessInvalidationHelper,
            Scoped<IAccountController> existingAccountToStartWith = null, IClientProcessController previousClientProcessController = null, bool isUserRequested = true);
    }
}
