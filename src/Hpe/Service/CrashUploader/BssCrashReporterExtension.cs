/*
 * Publishes hardware and guest-disk facts as crash-report annotations through IBssCrashReporter.
 * One method loops over system-compatibility changes and rewrites five annotations on each change.
 * The GPU method either sets a full adapter description or clears the per-adapter keys. The disk
 * method writes two keys, filling in "Unknown" for missing values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.CrashUploader.Api;

using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.CrashUploader
{
    internal static class BssCrashReporterExtension
    {
        public static async Task RegisterHardwareAnnotationsChangeAsync(
            this IBssCrashReporter crashReporter,
            IAsyncObservable<SystemCompatibilityResult> systemCompatibilityResult,
            CancellationToken cancellationToken)
        {
            // Runs until the observable stops yielding or the token is cancelled. Each change
            // overwrites all five keys, so a crash always carries the latest assessment.
            await foreach (SystemCompatibilityResult result in
                systemCompatibilityResult.AllChangesAsync(cancellationToken))
            {
                var assessment = result.Assessment;
                crashReporter.UpdateAnnotation(
                    "memory",
                    GetMemoryBucket(assessment?.SystemSpec?.SystemMemoryMb));
                // With no assessment or no tier, the name of the enum's zero value is written
                // instead of "Unknown", so the key never goes blank.
                crashReporter.UpdateAnnotation(
                    "machine_tier",
                    assessment?.MachineTier?.MachineTier.ToString() ?? default(Tier).ToString());
                crashReporter.UpdateAnnotation(
                    "storage_type",
                    assessment?.SystemSpec?.SlowestDriveType.ToString() ?? default(DriveType).ToString());
                // The null-conditional chain yields null when SystemSpec is missing, and "Unknown"
                // replaces it.
                crashReporter.UpdateAnnotation(
                    "physical_cpu_cores",
                    assessment?.SystemSpec?.NumPhysicalCores.ToString() ?? "Unknown");
                crashReporter.UpdateAnnotation(
                    "logical_cpu_cores",
                    assessment?.SystemSpec?.NumLogicalCores.ToString() ?? "Unknown");
            }
        }

        public static void SetGpuDeviceAnnotations(
            this IBssCrashReporter crashReporter,
            GpuAdapterFindResult gpuAdapterFindResult)
        {
            // A result matching neither case leaves every existing GPU annotation unchanged.
            switch (gpuAdapterFindResult)
            {
                case GpuAdapterFindResult.MatchingGpuAdapter gpuAdapter:
                    crashReporter.UpdateAnnotation("gpu_desc", gpuAdapter.GpuAdapter.Name);
                    crashReporter.UpdateAnnotation("gpu_driver_version", gpuAdapter.GpuAdapter.DriverVersion);
                    crashReporter.UpdateAnnotation("gpu_vendor_id", gpuAdapter.GpuAdapter.VendorId.ToString());
                    crashReporter.UpdateAnnotation("gpu_device_id", gpuAdapter.GpuAdapter.DeviceId.ToString());
                    crashReporter.UpdateAnnotation("gpu_architecture",
                        gpuAdapter.GpuAdapter.GetGpuManufacturerStringWithArchitecture());
                    crashReporter.UpdateAnnotation("gpu_fallback_type", gpuAdapter.GpuAdapter.FallbackType.ToString());
                    break;
                // Only a description is known. The driver, vendor, device and fallback keys from
                // an earlier matching adapter are removed so they are not reported alongside this
                // description.
                case GpuAdapterFindResult.GpuDescription gpuDescription:
                    crashReporter.UpdateAnnotation("gpu_desc", gpuDescription.Description);
                    crashReporter.RemoveAnnotation("gpu_driver_version");
                    crashReporter.RemoveAnnotation("gpu_vendor_id");
                    crashReporter.RemoveAnnotation("gpu_device_id");
                    crashReporter.RemoveAnnotation("gpu_fallback_type");
                    break;
            }
        }

        public static void SetGuestDiskAnnotations(
            this IBssCrashReporter crashReporter, string guestDataPartitionFormat, long? guestDiskSizeGb)
        {
            // Null inputs become "Unknown", so both keys are written on every call.
            crashReporter.UpdateAnnotation(
                "guest_data_partition_filesystem_type", guestDataPartitionFormat ?? "Unknown");
            crashReporter.UpdateAnnotation(
                "guest_disk_size_gb", guestDiskSizeGb?.ToString() ?? "Unknown");
        }

        /// <summary>
        /// Buckets are in megabytes. For example, 5000 satisfies 4096 ≤ 5000 &lt; 6144 and maps to
        /// "[4GB, 6GB)", while 8192 and above maps to "8GB+".
        /// </summary>
        private static string GetMemoryBucket(int? memoryMb) => memoryMb switch
        {
            null => "Unknown",
            >= 0 and < 4 * 1024 => "[0GB, 4GB)",
            >= 4 * 1024 and < 6 * 1024 => "[4GB, 6GB)",
            >= 6 * 1024 and < 8 * 1024 => "[6GB, 8GB)",
            _ => "8GB+"
        };
    }
}
