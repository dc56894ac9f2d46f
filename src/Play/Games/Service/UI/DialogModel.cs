namespace Google.Play.Games.Service.UI;

/// <summary>
/// The content of a themed dialog: a header, a body and up to two action buttons.
/// </summary>
public sealed class DialogModel
{
    /// <summary>The dialog's title.</summary>
    public string Header { get; set; } = "";

    /// <summary>The dialog's text.</summary>
    public string Body { get; set; } = "";

    /// <summary>The text of the primary button.</summary>
    public string PrimaryAction { get; set; } = "";

    /// <summary>The text of the secondary button; empty for no secondary button.</summary>
    public string SecondaryAction { get; set; } = "";

    /// <summary>Whether the dialog has a title bar of its own.</summary>
    public bool HasTitlebar { get; set; }
}
