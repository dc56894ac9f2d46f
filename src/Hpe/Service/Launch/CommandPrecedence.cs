namespace Google.Hpe.Service.Launch;

/// <summary>
/// Describes precedence when processing commands.
/// </summary>
public enum CommandPrecedence
{
    /// <summary>
    /// Command has precedence over normal processing.
    /// </summary>
    LifecycleChanging,

    /// <summary>
    /// Command is processed in normal order.
    /// </summary>
    Normal,

    /// <summary>
    /// Command is only processed if no other command was processed.
    /// </summary>
    Fallback,
}
