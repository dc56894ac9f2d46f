namespace Google.Play.Games.WpfUtils.ViewModels;

/// <summary>
/// A button of a message dialog, as its view binds it.
/// </summary>
public sealed class MessageDialogButton : BindableBase
{
    private string _content = "";

    /// <summary>
    /// The button's text.
    /// </summary>
    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }
}
