/*
 * Renders a MemoryRecommendation for the logger as a brace-delimited block. It writes one indented
 * name: value line per stored property, plus the derived AvailableRamMb and the results of its
 * check methods.
 */
using System;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator;

public class MemoryRecommendationFormatter : LogFormatHandler<MemoryRecommendation>
{
    protected override bool Format(
        MemoryRecommendation memoryRecommendation,
        string format,
        LogFormatHandlerOutput output)
    {
        // Every inner line ends with the platform newline, while the closing brace gets none.
        var nl = Environment.NewLine;
        output.Log($"{{{nl}");
        // A null nullable value interpolates as an empty string, so an unset recommendation shows
        // as "RecommendedRamMb: " with nothing after the colon.
        output.Log($"    RecommendedRamMb: {memoryRecommendation.RecommendedRamMb}{nl}");
        output.Log($"    RecommendedMaxRamMb: {memoryRecommendation.RecommendedMaxRamMb}{nl}");
        output.Log($"    RequiredRamMb: {memoryRecommendation.RequiredRamMb}{nl}");
        output.Log($"    MaximumGuestMemoryMb: {memoryRecommendation.MaximumGuestMemoryMb}{nl}");
        output.Log($"    TotalPhysicalRamMb: {memoryRecommendation.TotalPhysicalRamMb}{nl}");
        output.Log($"    AvailablePhysicalRamMb: {memoryRecommendation.AvailablePhysicalRamMb}{nl}");
        output.Log($"    AvailableVirtualRamMb: {memoryRecommendation.AvailableVirtualRamMb}{nl}");
        output.Log($"    AvailableRamMb: {memoryRecommendation.AvailableRamMb}{nl}");
        output.Log($"    IsConstrainedByAvailableRam: ", $"{memoryRecommendation.IsConstrainedByAvailableRam()}{nl}");
        output.Log($"    HasSufficientMemory: {memoryRecommendation.HasSufficientMemory()}{nl}");
        output.Log($"}}");
        return true;
    }
}
