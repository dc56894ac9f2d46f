namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// The hypervisor the emulator VM runs on. Some have a second name.
/// </summary>
public enum HypervisorType
{
    /// <summary>No hypervisor is enabled.</summary>
    None = 0,

    /// <summary>The Windows Hyper-V hypervisor.</summary>
    Hyperv = 1,

    /// <summary>Hyper-V by another spelling.</summary>
    HyperV = Hyperv,

    /// <summary>The Windows Hypervisor Platform, the API over Hyper-V that user programs run VMs with.</summary>
    WindowsHypervisorPlatform = 2,

    /// <summary>The Windows Hypervisor Platform by its short name.</summary>
    Whpx = WindowsHypervisorPlatform,

    /// <summary>The Windows Hypervisor Platform by the name of the snapshot-capable path.</summary>
    Wmf = WindowsHypervisorPlatform,

    /// <summary>The emulator's own hypervisor driver (HAXM-derived), used where Hyper-V is off.</summary>
    Haxm = 3,

    /// <summary>The emulator's own hypervisor driver by its other name.</summary>
    Ghaxm = Haxm,

    /// <summary>A QHVC hypervisor.</summary>
    Qhvc = 4,

    /// <summary>An AH hypervisor.</summary>
    Ah = 5,

    /// <summary>A hypervisor for machines with several GPUs.</summary>
    CoboraMultiGpu = 6,
}
