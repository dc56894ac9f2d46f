namespace Google.Play.Games.Service.UI;

/// <summary>
/// How the user ended a dialog.
/// </summary>
public enum DialogOutcome
{
    /// <summary>The dialog was not shown, or was closed without a choice.</summary>
    None = 0,

    /// <summary>The primary button was chosen.</summary>
    Primary,

    /// <summary>The primary button was chosen and it closed the dialog: the same answer as Primary.</summary>
    PrimaryClose = Primary,

    /// <summary>The secondary button was chosen.</summary>
    Secondary = Primary + 1,

    /// <summary>The secondary button was chosen and it closed the dialog.</summary>
    SecondaryClose,

    /// <summary>The first of a dialog's own buttons, its primary action, was chosen.</summary>
    Button1 = Primary,

    /// <summary>The second of a dialog's own buttons, its secondary action, was chosen.</summary>
    Button2 = Secondary,
}
