using System.Windows;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// What a save-file dialog shows: its title, the folder it opens in, the extension added to a
/// name typed without one, whether to ask before overwriting, and the window that owns it.
/// </summary>
public sealed record SaveFileDialogContext(
    string Title,
    string InitialDirectory,
    string DefaultExtension,
    bool AddExtension,
    bool OverwritePrompt,
    Window? Owner);
