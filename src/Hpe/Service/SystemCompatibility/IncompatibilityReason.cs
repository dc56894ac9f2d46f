namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Why the machine can't run the emulator VM; <see cref="None"/> when it can.
    /// </summary>
    public enum IncompatibilityReason
    {
        /// <summary>The machine is compatible.</summary>
        None,

        /// <summary>Windows is 32-bit; the emulator VM needs a 64-bit OS.</summary>
        Not64BitOperatingSystem,

        /// <summary>Hardware virtualization is turned off in the firmware (BIOS/UEFI) settings.</summary>
        VirtualizationDisabledInFirmware,

        /// <summary>Virtualization is available but no hypervisor runs: the Windows hypervisor must be turned on.</summary>
        HypervisorNotEnabled,

        /// <summary>The Windows hypervisor has to be turned on and Windows restarted before the VM can run.</summary>
        RestartRequired,
    }
}
