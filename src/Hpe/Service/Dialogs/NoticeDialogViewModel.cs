/*
 * Holds the application name and the optional notice text that a notice dialog binds to; ToString
 * includes only the text.
 */
using Google.Play.Games.WpfUtils.ViewModels;

namespace Google.Hpe.Service.Dialogs;

public class NoticeDialogViewModel : BindableBase
{
    public NoticeDialogViewModel(string applicationName, string? noticeText = null)
    {
        ApplicationName = applicationName;
        NoticeText = noticeText;
    }

    public string ApplicationName { get; }
    public string NoticeText { get; }

    public override string ToString()
    {
        return $"Notice (text={NoticeText})";
    }
}
