namespace Google.Play.Games.OmahaInteg;

/// <summary>
/// The variant of the installed package, as written to the registry by the installer.
/// </summary>
public enum InstallVariant
{
    /// <summary>The variant is not known.</summary>
    Unknown = 0,

    /// <summary>The public release package.</summary>
    PublicGa = 1,

    /// <summary>The full package, with the emulator.</summary>
    Full = 2,

    /// <summary>The thin package, without the emulator.</summary>
    Thin = 3,

    /// <summary>The fast-install package.</summary>
    Fast = 4,

    /// <summary>The package that installs the emulator afterwards.</summary>
    EmulatorInstaller = 5,

    /// <summary>The thin package of the service for trial and acquisition.</summary>
    BssTacThin = 6,
}
