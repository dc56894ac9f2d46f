/*
 * Obtains Vulkan GPU information from a GPU-check message stream and turns it into the service's
 * device-property and best-GPU types. Both public methods go through ReadFirstValidMessageAsync.
 * It opens a transport from the retriever and skips results that carry no value. It returns null
 * on timeout, on transport failure or when the stream ends. GetBestRenderingGpuAsync treats that
 * null as an error, while GetVulkanDevicePropertiesAsync returns an empty sequence instead. Each
 * call opens and disposes its own transport, so no message state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.GpuCheck;
using Google.Play.Games.Logging;
using Google.Play.Games.Shared.V1;

namespace Google.Hpe.Service.VulkanDevicePropertiesProvider
{
    public sealed class VulkanDevicePropertiesProviderImpl : IVulkanDevicePropertiesProvider
    {
        private readonly IGpuCheckMessageRetriever _retriever;
        private readonly IDelayerLite _delayerLite;
        /// <summary>
        /// Overall limit for creating the transport and reading a value message; ten minutes unless
        /// set through CreateForTesting.
        /// </summary>
        private readonly TimeSpan _timeout;

        private static readonly Logger _log =
            Logger.ForEnclosingType();

        public VulkanDevicePropertiesProviderImpl(
            IGpuCheckMessageRetriever retriever, IDelayerLite delayerLite) :
            this(retriever, delayerLite, TimeSpan.FromMinutes(10))
        {
        }

        private VulkanDevicePropertiesProviderImpl(
            IGpuCheckMessageRetriever retriever,
            IDelayerLite delayerLite,
            TimeSpan timeout)
        {
            _retriever = Require.NotNull(retriever);
            _delayerLite = Require.NotNull(delayerLite);
            _timeout = timeout;
        }

        /// <summary>
        /// Lets tests supply a short timeout instead of the ten-minute default.
        /// </summary>
        public static VulkanDevicePropertiesProviderImpl CreateForTesting(
            IGpuCheckMessageRetriever retriever,
            IDelayerLite delayerLite, TimeSpan timeout) =>
            new VulkanDevicePropertiesProviderImpl(
                retriever, delayerLite, timeout);

        /// <summary>
        /// Returns the device and driver UUIDs of the GPU that the value message names as best for
        /// rendering; throws InvalidOperationException when no value message arrives or that field
        /// is absent.
        /// </summary>
        public async Task<VulkanGpuIdentifier> GetBestRenderingGpuAsync(
            CancellationToken cancellationToken)
        {
            var gpuIdentifier = await ReadFirstValidMessageAsync(
                cancellationToken);

            if (gpuIdentifier == null)
            {
                throw new InvalidOperationException(
                    "No valid message is received.");
            }

            var bestVulkanGpu =
                gpuIdentifier.Result.GfxstreamBestVulkanGpu ??
                throw new InvalidOperationException(
                    "The gfxstream_best_vulkan_gpu field is missing."
                );

            return new VulkanGpuIdentifier()
            {
                DeviceVals = bestVulkanGpu.DeviceUuid.ToByteArray(),
                DriverVals = bestVulkanGpu.DriverUuid.ToByteArray(),
            };
        }

        /// <summary>
        /// Maps each GPU entry that has Vulkan properties to a VulkanDeviceProperties, and returns
        /// an empty sequence when no value message can be read.
        /// </summary>
        public async Task<IEnumerable<VulkanDeviceProperties>>
            GetVulkanDevicePropertiesAsync(
                CancellationToken cancellationToken)
        {
            GpuCheckMessage result =
                await ReadFirstValidMessageAsync(cancellationToken);

            if (result == null)
            {
                return Enumerable.Empty<VulkanDeviceProperties>();
            }

            // Select is lazy, so the projection below runs when the caller enumerates the result,
            // not when this task completes; that includes the Check.NotNull on the device ID
            // properties.
            return result.Result.GpuProperties
                .Where(prop => prop.VulkanDeviceProperties != null)
                .Select(prop =>
                {
                    var vulkanProperties = prop.VulkanDeviceProperties;
                    var idProps = vulkanProperties.PhysicalDeviceId;

                    Check.NotNull(idProps,
                        "We are creating a Vulkan 1.1 instance in the other "+
                        "process, and VkPhysicalDeviceIDProperties should "+
                        "be always supported and present in the message.");

                    bool discrete = vulkanProperties.DeviceType ==
                        GpuCheckMessage.Types.GpuProperties.Types
                        .VulkanDeviceProperties.Types
                        .VulkanPhysicalDeviceType.Discrete;
                    bool preferred = vulkanProperties.DeviceType ==
                        GpuCheckMessage.Types.GpuProperties.Types
                        .VulkanDeviceProperties.Types
                        .VulkanPhysicalDeviceType.Discrete;

                    // Stays all zero when the message has no LUID, which gives a luid of 0.
                    var luidBytes = new byte[8];

                    if (idProps.Luid != null)
                    {
                        // The low part goes in bytes 0-3 and the high part from byte 4. On a
                        // little-endian machine with 32-bit parts, LowPart 1 and HighPart 2 read
                        // back as 0x0000000200000001 (8589934593).
                        BitConverter.GetBytes(
                            idProps.Luid.LowPart).CopyTo(luidBytes, 0);
                        BitConverter.GetBytes(
                            idProps.Luid.HighPart).CopyTo(luidBytes, 4);
                    }

                    long luid = BitConverter.ToInt64(luidBytes, 0);

                    return new VulkanDeviceProperties()
                    {
                        VendorId = vulkanProperties.VendorId,
                        UniqueIdentifier =
                            new VulkanDeviceProperties.VulkanUniqueIdentifier(
                                luid,
                                idProps.DeviceUuid.ToByteArray(),
                                idProps.DriverUuid.ToByteArray(),
                                vulkanProperties.DriverInfo),
                        DeviceId = vulkanProperties.DeviceId,
                        Discrete = discrete,
                        Preferred = preferred,
                        GuestAngleSupported =
                            vulkanProperties.GuestAngleSupported,
                        VkExtShaderAtomicFloat2Supported =
                            vulkanProperties
                                .VkExtShaderAtomicFloat2Supported,
                        GuestCompressionSupportedForNexus =
                            vulkanProperties.IntelNexusCompressionEnabled,
                        DeviceName = vulkanProperties.DeviceName,
                        TimelineSemaphoreSupported =
                            vulkanProperties.TimelineSemaphoreSupported,
                        DriverVersion =
                            vulkanProperties.DriverVersion
                    };
                });
        }

        private async Task<GpuCheckMessage> ReadFirstValidMessageAsync(
            CancellationToken cancellationToken)
        {
            // The linked source stops the read on either caller cancellation or the timeout, and
            // it is disposed when the method returns.
            using var readCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);

            // Arms the timeout through the injected delayer, so tests can control timing; the call
            // is not awaited.
            readCancellationTokenSource.CancelAfterAsync(
                _delayerLite, _timeout);

            IGpuMessageResultTransport transport;

            try
            {
                transport = _retriever.Create(
                    readCancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // Creation failures are logged and reported as no message rather than thrown.
                _log.Warn(
                    $"Failed to create GPU message transport: {e:full}");
                return null;
            }

            try
            {
                GpuCheckMessageResult result;

                // Skips results whose case is not Value until a value arrives, the stream ends or
                // reading fails.
                do
                {
                    try
                    {
                        result = await transport.ReadNextMessageAsync(
                            readCancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException) when (
                        !cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation while the caller's token is not cancelled can only come
                        // from the timeout, so it is logged as a timeout; cancellation by the
                        // caller is not caught and propagates.
                        _log.Warn("Timed out on retrieving the " +
                                  "message.");
                        return null;
                    }
                    catch (Exception e) when (
                        !(e is OperationCanceledException))
                    {
                        // Any other read error ends the search with null; cancellation exceptions
                        // are excluded so the caller's cancellation keeps propagating.
                        _log.Warn(
                            $"Failed to read the next message: {e:full}");
                        return null;
                    }

                    // A null result marks the end of the stream before any value message.
                    if (result == null)
                    {
                        return null;
                    }
                }
                while (result.ResultCase !=
                       GpuCheckMessageResult
                           .ResultOneofCase.Value);

                return result.Value;
            }
            finally
            {
                // Disposal is handed to BackgroundOperations instead of being awaited, so
                // returning is not delayed. This runs on every path once the transport exists,
                // including exceptions.
                BackgroundOperations.Add(
                    ((IAsyncDisposable)transport).DisposeAsync().AsTask());
            }
        }
    }
}
