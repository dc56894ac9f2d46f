namespace Google.Hpe.Service.Launch;

/// <summary>
/// Single instance detector will either determine this is the first service instance (EmulatorService)
/// or subsequent.
/// </summary>
public enum SingleInstanceState
{
    /// <summary>
    /// This instance is the first launched.
    /// </summary>
    PrimaryInstance,

    /// <summary>
    /// This instance is at least the second launched.
    /// </summary>
    SubsequentInstance,
}
