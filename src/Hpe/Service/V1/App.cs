using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// An app installed in the emulator, as the emulator reports it.
    /// </summary>
    public sealed partial class App
    {
        /// <summary>The app's ABI, from the primary CPU ABI the emulator reports.</summary>
        public AndroidAbi GetAndroidAbi() => PrimaryCpuAbi switch
        {
            "x86_64" => AndroidAbi.X8664,
            "x86" => AndroidAbi.X86,
            _ => AndroidAbi.Unspecified,
        };
    }
}
