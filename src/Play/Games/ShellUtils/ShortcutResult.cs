namespace Google.Play.Games.ShellUtils;

/// <summary>Why writing a shortcut or its icon failed.</summary>
public enum ShortcutResult
{
    /// <summary>A failure none of the others names.</summary>
    GenericError,

    /// <summary>The file or its folder may not be written.</summary>
    AccessDenied,

    /// <summary>The folder of the file does not exist.</summary>
    PathNotFound,

    /// <summary>The path is longer than Windows allows.</summary>
    PathTooLong,

    /// <summary>The disk is full.</summary>
    DiskFull,
}
