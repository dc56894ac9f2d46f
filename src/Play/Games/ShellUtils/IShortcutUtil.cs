namespace Google.Play.Games.ShellUtils;

/// <summary>Writes Windows shortcuts and their icon files.</summary>
public interface IShortcutUtil
{
    /// <summary>
    /// Writes the .lnk file of <paramref name="details"/>, replacing one already there. The folder
    /// must exist. Throws <see cref="ShortcutException"/> when the shell cannot write it.
    /// </summary>
    Task CreateShortcutAsync(ShortcutDetails details);

    /// <summary>
    /// Writes an icon (.ico) file made from the image at <paramref name="imageFilePath"/> (scaled
    /// down to the largest icon size when bigger), replacing one already there. Throws
    /// <see cref="ShortcutException"/> when the icon file cannot be written.
    /// </summary>
    Task CreateIconFromImageAsync(string imageFilePath, string iconFilePath);
}
