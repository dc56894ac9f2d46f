namespace Google.Hpe.Service.Launch;

/// <summary>
/// The stage the program is in, as crash annotations and recorder event descriptors report it: the launch mode,
/// then the program stage. The two startup-phase names are the stages at which those phases are reached.
/// </summary>
public enum BssProgramStage
{
    Init = 0,
    PrimaryBss = 1,
    SubsequentBss = 2,
    UninstallingPrimaryBss = 3,
    UninstallingSubsequentBss = 4,
    Runnable = 5,
    Visible = 6,
    EmulatorCompatible = 7,
    Shutdown = 8,

    /// <summary>The utility modules are prepared once the program is runnable.</summary>
    BATTLESTAR_STARTUP_STAGE_PREPARE_PHASE_UTILITY_MODULES = Runnable,

    /// <summary>The UI resources are prepared once the program is visible.</summary>
    BATTLESTAR_STARTUP_STAGE_PREPARE_PHASE_UI_RESOURCES = Visible,
}
