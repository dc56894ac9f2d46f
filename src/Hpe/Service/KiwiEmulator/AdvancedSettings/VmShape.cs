namespace Google.Hpe.Service.KiwiEmulator.AdvancedSettings
{
    /// <summary>
    /// The footprint the user picks for the VM, from the lightest to the largest; the vCPU count
    /// and guest memory each one gives depend on the host's CPU and RAM tiers.
    /// </summary>
    public enum VmShape
    {
        /// <summary>No shape picked; footprint control leaves the flag limits in force.</summary>
        Unknown = 0,

        /// <summary>The smallest footprint, the same on every supported host.</summary>
        Efficiency = 1,

        /// <summary>The default footprint once footprint control is on.</summary>
        Balanced = 2,

        /// <summary>The largest footprint, only for hosts whose CPU and RAM are above the low tier.</summary>
        Performance = 3,
    }
}
