/*
 * Produces the disk setting for the odm image that the Nexus graphics stack needs, taking the
 * vendor CAB for the chosen GPU and extracting and verifying its odm image into the user data
 * directory. The image is then opened read-only with a file handle, and the open is retried on
 * sharing conflicts. Every failure path logs and returns null instead of throwing, so callers must
 * treat null as "no odm disk". On AMD pre-RDNA GPUs, a failed extraction also marks the Nexus
 * driver invalid through the driver manager.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.IO;
using Google.Hpe.Service.Nexus;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
namespace Google.Hpe.Service.KiwiEmulator
{
    public class EmulatorBlockDeviceAdapter : ScopeHosted, IEmulatorBlockDeviceAdapter
    {
        private static readonly Logger _log =
            Logger.ForEnclosingType();
        private readonly string _vendorDir;
        private readonly IJobObject _jobObject;
        private readonly INexusDriverManagerModule _nexusDriverManagerModule;
        private readonly IPhenotypeModule _phenotypeModule;
        public EmulatorBlockDeviceAdapter(
            IJobObject jobObjectRef,
            IBattlestarEnvironment battlestarEnvironment,
            INexusDriverManagerModule nexusDriverManagerModule,
            IPhenotypeModule phenotypeModule,
            string? vendorDir = null)
        {
            // An explicit vendorDir overrides the environment's vendor root, which is where
            // GetCabPath looks for the GPU's CAB file.
            _vendorDir = vendorDir ?? battlestarEnvironment.VendorRootDir;
            _jobObject = jobObjectRef;
            _nexusDriverManagerModule = Require.NotNull(nexusDriverManagerModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
        }
        public async Task<EmulatorDiskSetting?> GetOdmFileSystemAsync(
            GraphicsApiType graphicsApiType,
            GpuAdapter? gpu,
            string userdataDir,
            bool overlapped,
            long? ioConcurrency)
        {
            // The GPU check comes first because GetCabPath needs the adapter value; non-Nexus
            // stacks then return null as the normal case, not as an error.
            if (!gpu.HasValue)
            {
                _log.Error($"Cannot get odm. No gpu chosen");
                return null;
            }
            if (graphicsApiType != GraphicsApiType.Nexus)
            {
                _log.Info($"Non-Nexus stack, no odm image filesystem expected.");
                return null;
            }
            string odmImgPath = Path.Combine(userdataDir, "odm.img");
            string sourceCabFile = Google.Hpe.HardwareInfo.Nexus.GetCabPath(gpu.Value, _vendorDir);
            // Returns null when either path is null or empty, so a GPU with no CAB on disk yields
            // no odm disk.
            if (string.IsNullOrEmpty(odmImgPath) || string.IsNullOrEmpty(sourceCabFile))
            {
                _log.Error($"Nexus stack, no CAB file found");
                return null;
            }
            VendorCab vendorCab =
                new VendorCab(sourceCabFile, _jobObject);
            // Extraction writes odm.img into userdataDir, and the disk setting below opens that
            // same path.
            if (await vendorCab.VerifyAndExtractOdmAsync(odmImgPath, CancellationToken.None))
            {
                _log.Info($"Nexus extracted cab file {sourceCabFile}; odm image at {odmImgPath}");
                RetryStrategy strategy =
                    RetryStrategy.ExponentialBackoff(
                        3, TimeSpan.FromMilliseconds(100));
                // TryCreateFileHandle opens with no sharing, so any other open handle on odm.img
                // makes the open fail; the error code passed here tells the helper which failure
                // to retry. Task.Run moves the blocking native open off the caller's thread.
                return await FileSystemRetryHelper.ExecuteWithRetryAsync(
                    async (ct) => await Task.Run(() =>
                    {
                        return overlapped ?
                            EmulatorDiskSetting.CreateContinuousReadOnlyWithFileHandleWithOverlappedIO(
                                odmImgPath, ioConcurrency) :
                            EmulatorDiskSetting.CreateContinuousReadOnlyWithFileHandle(
                                odmImgPath);
                    },
                    ct),
                    strategy, /* ERROR_SHARING_VIOLATION */ 32);
            }
            else
            {
                _log.Error($"Failed to verify/extract odm from {sourceCabFile}");
                // Only AMD pre-RDNA adapters get the driver marked invalid; other GPUs just get
                // null back.
                if (gpu.HasValue &&
                    gpu.Value.VendorId == GpuAdapter.AMD_VENDOR_ID &&
                    gpu.Value.IsAmdPreRdnaDevice)
                {
                    await WhenActive<INexusDriverManager>(_nexusDriverManagerModule.NexusDriverManager)
                        .BlockingCall(m => { m.MarkDriverInvalid(); });
                }
                return null;
            }
        }
    }
}
