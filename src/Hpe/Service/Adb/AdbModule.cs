/*
 * Exposes an ADB controller as a scoped service only when ADB is enabled in settings and both the
 * adb and adbproxy executables exist on disk. Otherwise the service is invalidated from the start.
 * The port properties pass the settings values straight through.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Properties;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using System.IO;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Adb
{
    public class AdbModule : Module<Runnable>, IAdbModule
    {
        public AdbModule(IJobObject jobObjectRef, IBattlestarEnvironment battlestarEnvironment)
            : base(null)
        {
            // Enabled is read only once, here, so the scope does not change if the settings or
            // files change later. The controller is built at construction and marked to be
            // disposed when the emulator-compatible stage scope is invalidated.
            AdbController =
                Enabled
                    ? this.WhenActive(ProgramStageScope<EmulatorCompatible>.Instance)
                        .JustProvide<IAdbController>(
                            new AdbController(jobObjectRef, battlestarEnvironment)).DisposeOnInvalidated()
                    : Scoped<IAdbController>.Invalidated;
        }

        public Scoped<IAdbController> AdbController { get; }

        /// <summary>
        /// Evaluated on each access, so every read checks the file system again.
        /// </summary>
        public bool Enabled =>
            AdbSettings.Default.AdbEnabled &&
            File.Exists(AdbSettings.Default.AdbExecutable) &&
            File.Exists(AdbSettings.Default.AdbProxyExecutable);

        public int AdbPort =>
            AdbSettings.Default.AdbPort;

        public int AdbProxyPort =>
            AdbSettings.Default.AdbProxyPort;
    }
}
