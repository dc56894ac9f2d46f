namespace Google.Hpe.Service;

/// <summary>
/// A suffix added to kernel object names to ensure they are unique for the running environment.
/// </summary>
public record KernelObjectNameSuffix(string Suffix)
{
}

/// <summary>
/// Kernel object suffix for the development environment.
/// </summary>
public record KernelObjectNameSuffixDev : KernelObjectNameSuffix
{
    /// <summary>
    /// Dev and prod use different suffixes so each environment gets its own names for system-wide
    /// kernel objects.
    /// </summary>
    public KernelObjectNameSuffixDev() : base("googleplaygames_dev")
    {
    }
}

/// <summary>
/// The default kernel object suffix for the production environment.
/// </summary>
public record KernelObjectNameSuffixProd : KernelObjectNameSuffix
{
    public KernelObjectNameSuffixProd() : base("googleplaygames")
    {
    }
}
