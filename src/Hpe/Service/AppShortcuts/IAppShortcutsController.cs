/*
 * Handles a request to create shortcuts and returns a bool outcome.
 */
using Google.Hpe.Service.V1;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppShortcuts
{
    public interface IAppShortcutsController
    {
        Task<bool> HandleShortcutsCreationRequestAsync(CreateShortcutsRequest request);
    }
}
