namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Reads hardware properties of the host that bound what the emulator may be set to.
    /// </summary>
    public interface IHardwareCompatibilityLib
    {
        /// <summary>
        /// The highest refresh rate, in hertz, among the displays currently attached to the
        /// desktop; 0 when none can be read.
        /// </summary>
        uint GetHighestActiveRefreshRate();

        /// <summary>Whether the CPU has the AES instructions (AES-NI) that the emulator's encryption relies on.</summary>
        bool IsAesInstructionSetSupported();
    }
}
