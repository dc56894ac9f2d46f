using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Scoping;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.AppShortcuts.Scopes;

/// <summary>
/// The base <see cref="Scope"/> that handles creating and deleting desktop and start menu
/// shortcuts for PC games using the strategy pattern: the work for each shortcut type is handled by a
/// <see cref="Strategies.ShortcutStrategy"/>.
/// </summary>
internal abstract class BaseAppShortcutsScope : Scope
{
    /// <summary>
    /// Static, so all shortcut scopes share one logger named after this type.
    /// </summary>
    protected static readonly Logger Log = Logger.ForEnclosingType();

    /// <summary>
    /// Passes null to the Scope constructor for every shortcut scope.
    /// </summary>
    protected BaseAppShortcutsScope() : base(null)
    {
    }

    /// <summary>
    /// Throws when the request's package name differs from the one this scope tracks.
    /// </summary>
    public abstract Task HandleShortcutsCreationRequestAsync(CreateShortcutsRequest request);
}
