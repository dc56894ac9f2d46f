/*
 * Fills the shared system info with RAM, CPU and GPU details and writes the whole system info as
 * text to system_info.log in the log directory. Hardware retrieval starts in the constructor, so
 * it runs before any feedback is requested, and every CollectOutputAsync call awaits that same
 * task instead of querying again. Retrieval and writing fail separately: a retrieval failure or
 * cancellation is logged, and the system info that is already present is still written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Hpe.Utils;

using System;
namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
    public class HardwareInfoCollector : ILogFilesCollector
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private const string SystemInfoFileName = "system_info.log";

        private readonly IHardwareInfoModule _hardwareInfoModule;
        /// <summary>
        /// Created once per collector; awaiting a faulted task rethrows its exception each time, so
        /// one retrieval failure recurs for every later collection by this instance.
        /// </summary>
        private readonly Task<HwDetails> _hardwareDetailsTask;

        public HardwareInfoCollector(IHardwareInfoModule hardwareInfoModule)
        {
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule, nameof(hardwareInfoModule));
            // Must follow the assignment above, because the retrieval started here reads
            // _hardwareInfoModule.
            _hardwareDetailsTask = CollectHardwareInfoAsync();
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public async Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory, SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken)
        {
            try
            {
                // WaitAsync abandons only this wait on cancellation; the shared retrieval keeps
                // running for later calls.
                var hardwareDetails = await _hardwareDetailsTask.WaitAsync(cancellationToken);
                // If this line or the next throws, the later fields stay unset, and the file is
                // still written below.
                sessionDependentOutput.SystemInfo.Ram = GetRamInBytes(hardwareDetails);
                sessionDependentOutput.SystemInfo.Cpu.Add(GetCpuInfoList(hardwareDetails));
                sessionDependentOutput.SystemInfo.Gpu.Add(GetGpuInfoList(hardwareDetails));
            }
            catch (Exception ex)
            {
                _log.Error($"Error while gathering hardware details: {ex}");
            }

            _log.Info("Writing system information...");

            try
            {
                // Overwrites any existing file and writes everything SystemInfo holds, including
                // fields set elsewhere.
                File.WriteAllText(Path.Combine(logDirectory.FullName, SystemInfoFileName),
                    sessionDependentOutput.SystemInfo.ToString());
            }
            catch (Exception ex)
            {
                _log.Error($"Error while gathering writing system info: {ex}");
            }

            _log.Info("Finished writing system information.");
        }

        private async Task<HwDetails> CollectHardwareInfoAsync()
        {
            var hardwareDetails = await 
                HardwareDetailsRetriever.GetHardwareDetailsAsync(_hardwareInfoModule);

            _log.Info("Finished collecting hardware details");
            return hardwareDetails;
        }

        /// <summary>
        /// Sums module sizes, e.g. two 8589934592-byte modules give 17179869184. Aggregate without
        /// a seed throws on an empty list, so with no modules the CPU and GPU lists are not added
        /// either.
        /// </summary>
        private static ulong GetRamInBytes(HwDetails hardwareDetails)
            => hardwareDetails.Mems.Select(mem => mem.MemorySizeBytes)
                .Aggregate((a, b) => a + b);

        private static IEnumerable<CpuInfo> GetCpuInfoList(HwDetails hardwareDetails) =>
            hardwareDetails.Cpus.Select(cpu =>
                new CpuInfo
                {
                    Name = cpu.CpuVersion,
                    Vendor = cpu.CpuManufacturer,
                });

        /// <summary>
        /// DriverCurrentness takes whichever field the oneof holds; when none is set it becomes
        /// Unspecified.
        /// </summary>
        private static IEnumerable<GpuInfo> GetGpuInfoList(HwDetails hardwareDetails)
            => hardwareDetails.Gpus.Select(gpu => new GpuInfo
            {
                Name = gpu.GpuName,
                Ram = gpu.GpuAdapterVramBytes,
                Vendor = gpu.GpuManufacturer,
                DriverVersion = gpu.GpuDriverVersion,
                DriverCurrentness = gpu.GpuDriverCurrentnessCase switch
                {
                    HwDetails.Types.Gpu.GpuDriverCurrentnessOneofCase.PrimaryDriverCurrentness => gpu.PrimaryDriverCurrentness,
                    HwDetails.Types.Gpu.GpuDriverCurrentnessOneofCase.SecondaryDriverCurrentness => gpu.SecondaryDriverCurrentness,
                    HwDetails.Types.Gpu.GpuDriverCurrentnessOneofCase.DefaultDriverCurrentness => gpu.DefaultDriverCurrentness,

                    _ => GraphicsDriverCurrentness.Unspecified
                }
            });
    }
}
