using Google.Hpe.Utils;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// The setup only the primary instance does, after the launch checks have passed and before the
/// app runs: it starts answering Windows' session-ending requests.
/// </summary>
public sealed class PrimaryInstanceSetup
{
    private readonly ShutdownBlocker _shutdownBlocker;

    /// <summary>Constructor.</summary>
    /// <param name="shutdownBlocker">Holds off Windows' session end until the exit is done.</param>
    public PrimaryInstanceSetup(ShutdownBlocker shutdownBlocker)
    {
        _shutdownBlocker = Require.NotNull(shutdownBlocker);
    }

    /// <summary>Does the primary instance's setup. Called once.</summary>
    public void SetUp()
    {
        _shutdownBlocker.Install();
    }
}
