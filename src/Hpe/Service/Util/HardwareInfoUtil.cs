using System.Collections.Generic;
using System.Linq;
using Google.Hpe.HardwareInfo;

namespace Google.Hpe.Service.Util
{
    public class HardwareInfoUtil
    {
        /// <summary>
        /// Succeeds only when exactly one adapter matches. Zero or several matches, or an empty
        /// description, return the description unchanged.
        /// </summary>
        public static GpuAdapterFindResult FindExactlyOneGpuAdapterFromDescription(
            IReadOnlyCollection<GpuAdapter> gpuAdapters,
            string gpuDescription)
        {
            if (string.IsNullOrEmpty(gpuDescription))
            {
                return new GpuAdapterFindResult.GpuDescription(gpuDescription);
            }

            // The description may hold either a part of the adapter name or the full name
            // (e.g. 'NVIDIA GeForce GTX 1080'), so match in both directions.
            var matchingAdapters = gpuAdapters.Where(
                a =>
                    !string.IsNullOrEmpty(a.Name) &&
                    (a.Name.Contains(gpuDescription) || gpuDescription.Contains(a.Name))).ToList();

            // Is there exactly one match?
            if (matchingAdapters.Count == 1)
            {
                return new GpuAdapterFindResult.MatchingGpuAdapter(matchingAdapters[0]);
            }

            return new GpuAdapterFindResult.GpuDescription(gpuDescription);
        }
    }
}
