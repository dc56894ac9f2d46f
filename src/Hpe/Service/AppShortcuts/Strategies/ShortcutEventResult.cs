namespace Google.Hpe.Service.AppShortcuts.Strategies
{
    /// <summary>
    /// The outcome of creating, updating or deleting a shortcut, logged as the descriptor of its
    /// lifecycle event.
    /// </summary>
    public enum ShortcutEventResult
    {
        Success = 0,
        GenericError = 1,
        ShortcutNotPresent = 2,
        AccessDenied = 3,
        PathNotFound = 4,
        PathTooLong = 5,
        DiskFull = 6,
    }
}
