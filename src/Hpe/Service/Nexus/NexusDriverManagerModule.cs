using System.IO;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Provides the manager of the bundled Nexus driver for AMD pre-RDNA GPUs, the one driver the
/// service ships rather than takes from the installed graphics driver:
/// &lt;vendorRoot&gt;/umd/amd/pre-rdna/odm.cab.
/// </summary>
public sealed class NexusDriverManagerModule : Module<EmulatorCompatible>, INexusDriverManagerModule
{
    public NexusDriverManagerModule(IBattlestarEnvironment battlestarEnvironment)
    {
        Require.NotNull(battlestarEnvironment);
        // The environment is read once the module is active, not while the container builds it.
        NexusDriverManager = WhenActive().BlockingProvide<INexusDriverManager>(() => new NexusDriverManager(
            Path.Combine(battlestarEnvironment.VendorRootDir, "umd", "amd", "pre-rdna", "odm.cab")));
    }

    /// <inheritdoc />
    public Scoped<INexusDriverManager> NexusDriverManager { get; }
}
