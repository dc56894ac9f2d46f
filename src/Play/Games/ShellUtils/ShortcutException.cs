namespace Google.Play.Games.ShellUtils;

/// <summary>
/// Thrown by <see cref="IShortcutUtil"/> when a shortcut or an icon could not be written;
/// <see cref="ShortcutResult"/> says why.
/// </summary>
public sealed class ShortcutException : Exception
{
    public ShortcutException(ShortcutResult shortcutResult, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ShortcutResult = shortcutResult;
    }

    /// <summary>Why it failed.</summary>
    public ShortcutResult ShortcutResult { get; }
}
