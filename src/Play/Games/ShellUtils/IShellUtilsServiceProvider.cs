using Jab;

namespace Google.Play.Games.ShellUtils;

/// <summary>Registers the program's one <see cref="IShortcutUtil"/>.</summary>
[ServiceProviderModule]
[Singleton(typeof(IShortcutUtil), typeof(ShortcutUtil))]
public interface IShellUtilsServiceProvider
{
}
