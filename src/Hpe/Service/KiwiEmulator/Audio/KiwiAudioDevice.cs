namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// The emulator's audio devices, by the guest display id their volume is set for.
    /// </summary>
    public static class KiwiAudioDevice
    {
        /// <summary>The main PCM device, the one of the guest's main display (id 0).</summary>
        public const int Pcmm = 0;
    }
}
