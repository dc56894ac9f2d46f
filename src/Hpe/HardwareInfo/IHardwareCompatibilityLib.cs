namespace Google.Hpe.HardwareInfo;

/// <summary>
/// The host's hardware features that decide which emulator features can run.
/// </summary>
public interface IHardwareCompatibilityLib
{
    /// <summary>Whether the CPU has the AES instructions (AES-NI) that the emulator's encryption relies on.</summary>
    bool IsAesInstructionSetSupported();
}
