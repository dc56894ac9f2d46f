/*
 * Starts the client, user-requested by default, opens deep links by URL, slug or package details
 * page, and launches settings. The factory takes no arguments.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client;

public interface IClientController
{
    Scope AsScope { get; }
    Task StartClientAsync(bool isUserRequested = true);
    Task OpenDeepLinkAsync(string url);

    Task OpenDeepLinkSlugAsync(string deepLinkSlug);
    Task OpenDeepLinkDetailsPageAsync(string packageName);

    Task LaunchSettingsAsync();

    public interface IFactory
    {
        IClientController Create();
    }
}
