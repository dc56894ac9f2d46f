using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;

namespace Google.Hpe.Service.Client;

/// <summary>
/// Ephemeral factory for the ActiveClientController, which represents the controller
/// for the client process representing the instance the user is currently looking at.
/// </summary>
public interface IActiveInstanceClientControllerFactory
{
    /// <summary>
    /// Returns a Scope for the active instance's client controller.
    /// </summary>
    Scope Create(Scoped<IAuthenticatedAccountController> authenticatedAccountScope,
        IClientProcessInvalidationHelper clientProcessInvalidationHelper, IIpcDispatcher<Datagram> ipcDispatcher,
        ILibraryStatePublisher libraryStatePublisher);
}
