/*
 * Holds a graphics choice: an optional GPU adapter plus the stack selection details, both set only
 * at initialization.
 */
using Google.Hpe.HardwareInfo;

using Google.Hpe.Service.RuntimeSettings;
using static Google.Hpe.Service.RuntimeSettings.RuntimeSettingsModuleState.Types;

namespace Google.Hpe.Service.SystemSettings
{
    public class GraphicsPolicy
    {
        public GpuAdapter? GpuAdapter { get; init; }

        public GraphicsStackSelectionInfo SelectionInfo { get; init; }
    }
}
