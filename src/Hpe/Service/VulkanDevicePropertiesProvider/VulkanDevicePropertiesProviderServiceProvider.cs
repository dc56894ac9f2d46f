/*
 * Jab service-provider module that registers the Vulkan device-properties provider, the GPU-check
 * message retriever and a factory-built GPU-check context factory as singletons.
 */
using Jab;

using Google.Hpe.HardwareInfo;
using Google.Play.Games.GpuCheck;
using Google.Play.Games.Ipc;
using Google.Hpe.Service.Util;

using EmulatorSettings = Google.Hpe.Service.Properties.EmulatorSettings;

namespace Google.Hpe.Service.VulkanDevicePropertiesProvider
{
    [ServiceProviderModule]
    [Singleton(typeof(IVulkanDevicePropertiesProvider),
        typeof(VulkanDevicePropertiesProviderImpl))]
    [Singleton(typeof(IGpuCheckMessageRetriever),
        typeof(GpuCheckMessageRetriever))]
    [Singleton(typeof(IGpuCheckContextFactory),
        Factory = nameof(GetGpuCheckContextFactory))]
    public class VulkanDevicePropertiesProviderServiceProvider
    {
        /// <summary>
        /// Jab resolves both parameters from the container. The stdout and stderr log files go in
        /// the log directory under names from emulator settings, and the executable name also comes
        /// from those settings.
        /// </summary>
        public static IGpuCheckContextFactory GetGpuCheckContextFactory(
            INamedPipeService namedPipeService, ILogDirectory logDirectory) =>
            new GpuCheckContextFactory(namedPipeService,
                new GpuCheckContextFactory.CreateOption()
                {
                    StdoutLogFileName = logDirectory.GetLogFilePath(
                        EmulatorSettings.Default
                            .GpuCheckStdoutLogFileName),
                    StderrLogFileName = logDirectory.GetLogFilePath(
                        EmulatorSettings.Default
                            .GpuCheckStderrLogFileName),
                    FileName = EmulatorSettings.Default.GpuCheckExecutable
                });
    }
}
