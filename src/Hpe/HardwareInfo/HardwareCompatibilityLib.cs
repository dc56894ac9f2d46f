namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Reads the host's hardware features from the CPU this process runs on.
/// </summary>
public sealed class HardwareCompatibilityLib : IHardwareCompatibilityLib
{
    public bool IsAesInstructionSetSupported() =>
        System.Runtime.Intrinsics.X86.Aes.IsSupported || System.Runtime.Intrinsics.Arm.Aes.IsSupported;
}
