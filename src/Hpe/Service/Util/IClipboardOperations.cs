namespace Google.Hpe.Service.Util;

using System.Windows;
using Google.Play.Games.Logging;

/// <summary>
/// Provides an abstraction over clipboard operations.
/// </summary>
public interface IClipboardOperations
{
    /// <summary>
    /// Sets the <paramref name="text"/> to the clipboard.
    /// </summary>
    /// <param name="text">Text to set</param>
    /// <returns>True if successfully set.</returns>
    bool TrySetText(string text);

    /// <summary>
    /// Gets the text from clipboard.
    /// </summary>
    /// <param name="text">Text read from the clipboard.</param>
    /// <returns>True if successfully read.</returns>
    bool TryGetText(out string? text);
}
