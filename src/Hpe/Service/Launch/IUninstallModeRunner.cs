using System.Threading.Tasks;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Runs the uninstall stages when the program exits.
/// </summary>
public interface IUninstallModeRunner
{
    /// <summary>
    /// Runs the given uninstall stages on exit.
    /// </summary>
    /// <param name="uninstallStagesToRun">The uninstall stages to run.</param>
    Task OnExitAsync(UninstallStages uninstallStagesToRun);
}
