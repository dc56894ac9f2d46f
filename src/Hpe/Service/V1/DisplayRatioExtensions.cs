using System;
using KiwiDisplayRatio = Google.Hpe.Service.V1.KiwiVmState.Types.DisplayRatio;
using SurfaceDisplayRatio = Google.Hpe.Service.V1.KiwiVmDisplayState.Types.DisplayRatio;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// Conversions between the ratio the emulator VM reports (<see cref="KiwiVmState"/>) and the
    /// ratio a surface asks for (<see cref="KiwiVmDisplayState"/>), and the shape of each VM ratio.
    /// Native and Unspecified stand for the default 16:9.
    /// </summary>
    public static class DisplayRatioExtensions
    {
        /// <summary>
        /// Width divided by height of the ratio; 16:9 for Native and Unspecified.
        /// </summary>
        public static float ToFloat(this KiwiDisplayRatio ratio) => ratio switch
        {
            KiwiDisplayRatio._4By3 => 4f / 3f,
            KiwiDisplayRatio._18By9 => 18f / 9f,
            KiwiDisplayRatio._21By9 => 21f / 9f,
            KiwiDisplayRatio._16By10 => 16f / 10f,
            KiwiDisplayRatio._3By2 => 3f / 2f,
            KiwiDisplayRatio.Portrait9X16 => 9f / 16f,
            _ => 16f / 9f,
        };

        /// <summary>
        /// Whether the ratio is wider than tall. Native counts as landscape (it is shown as 16:9);
        /// Unspecified names no shape and is not landscape.
        /// </summary>
        public static bool IsLandscape(this KiwiDisplayRatio ratio) =>
            ratio != KiwiDisplayRatio.Unspecified && ratio.ToFloat() > 1f;

        /// <summary>
        /// The VM ratio a surface ratio asks for: Default is the VM's Native ratio.
        /// </summary>
        public static KiwiDisplayRatio ToKiwiDisplayRatio(this SurfaceDisplayRatio ratio) => ratio switch
        {
            SurfaceDisplayRatio.Default => KiwiDisplayRatio.Native,
            SurfaceDisplayRatio.Ratio16By9 or SurfaceDisplayRatio._16By9 => KiwiDisplayRatio.Landscape16X9,
            SurfaceDisplayRatio._16By10 => KiwiDisplayRatio._16By10,
            SurfaceDisplayRatio._21By9 => KiwiDisplayRatio._21By9,
            SurfaceDisplayRatio._3By2 => KiwiDisplayRatio._3By2,
            SurfaceDisplayRatio._9By16 => KiwiDisplayRatio.Portrait9X16,
            _ => KiwiDisplayRatio.Unspecified,
        };

        /// <summary>
        /// The surface ratio that asks for a VM ratio; a VM ratio no surface can ask for (4:3,
        /// 18:9) and Native are the surface's Default.
        /// </summary>
        public static SurfaceDisplayRatio ToSurfaceDisplayRatio(this KiwiDisplayRatio ratio) => ratio switch
        {
            KiwiDisplayRatio.Unspecified => SurfaceDisplayRatio.Unspecified,
            KiwiDisplayRatio.Landscape16X9 => SurfaceDisplayRatio._16By9,
            KiwiDisplayRatio._16By10 => SurfaceDisplayRatio._16By10,
            KiwiDisplayRatio._21By9 => SurfaceDisplayRatio._21By9,
            KiwiDisplayRatio._3By2 => SurfaceDisplayRatio._3By2,
            KiwiDisplayRatio.Portrait9X16 => SurfaceDisplayRatio._9By16,
            _ => SurfaceDisplayRatio.Default,
        };
    }
}
