using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.UserData;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Hosts the <see cref="NexusOdmController"/> while the machine can run the emulator and the flags are in force;
/// it caches the ODM images in &lt;user data root&gt;/odm and, each time it becomes active, deletes the old ones.
/// The module owns the controller and disposes it when its scope ends.
/// </summary>
public sealed class NexusOdmModule : Module<EmulatorCompatible>, INexusOdmModule
{
    public NexusOdmModule(
        IJobObject jobObject,
        IBattlestarEnvironment battlestarEnvironment,
        INexusDriverManagerModule nexusDriverManagerModule,
        IPhenotypeModule phenotypeModule,
        IUserDataModule userDataModule)
    {
        Require.NotNull(jobObject);
        Require.NotNull(battlestarEnvironment);
        Require.NotNull(nexusDriverManagerModule);
        Require.NotNull(phenotypeModule);
        Require.NotNull(userDataModule);

        // The environment is read once the flags are active, not while the container builds the module.
        Controller = WhenActive(phenotypeModule.FlagsController)
            .Hosting(flags => new NexusOdmController(
                new EmulatorBlockDeviceAdapter(jobObject, battlestarEnvironment, nexusDriverManagerModule,
                    phenotypeModule),
                flags, battlestarEnvironment.VendorRootDir, Path.Combine(userDataModule.UserDataRootPath, "odm")))
            .BlockingProvide<INexusOdmController>(c => c);

        // Old images are deleted each time the controller becomes active; the controller is disposed when its
        // scope ends, once a clean-up or extraction under way is over.
        WhenActive(Controller).AsyncCall(async (controller, ct) =>
        {
            await using var _ = controller;
            await controller.DeleteOldOdmFilesAsync(ct);
            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
        });
    }

    /// <inheritdoc />
    public Scoped<INexusOdmController> Controller { get; }

    /// <inheritdoc />
    public Task<EmulatorDiskSetting> GetEmulatorDiskSettingAsync(GpuAdapter? gpuAdapter) =>
        WhenActive(Controller).AsyncReturn(c => c.GetEmulatorDiskSettingAsync(gpuAdapter));
}
