namespace Google.Play.Games.ShellUtils;

/// <summary>
/// What a Windows shortcut (.lnk file) holds: where the file goes, what it opens, its tooltip and
/// its icon.
/// </summary>
public sealed record ShortcutDetails
{
    /// <summary>The .lnk file to write.</summary>
    public NormalizedPath PathName { get; init; }

    /// <summary>What the shortcut opens: a program path or a URL.</summary>
    public NormalizedPath Target { get; init; }

    /// <summary>The tooltip of the shortcut.</summary>
    public string? Description { get; init; }

    /// <summary>The file holding the icon; none keeps the icon of the target.</summary>
    public NormalizedPath IconPathName { get; init; }

    /// <summary>Which icon of <see cref="IconPathName"/> to show.</summary>
    public int IconIndex { get; init; }
}
