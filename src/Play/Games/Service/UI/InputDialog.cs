using System.Windows;
using System.Windows.Controls;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// A small modal window that asks for one line of text: a question, a labelled text box and an accept button.
/// <see cref="Window.ShowDialog"/> returns true when the user accepted.
/// </summary>
public sealed class InputDialog : Window
{
    private const double Spacing = 10;

    private readonly TextBox _input = new() { MinWidth = 300 };

    public InputDialog(string question, string label, string acceptText)
    {
        Title = question;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var accept = new Button { Content = acceptText, IsDefault = true, MinWidth = 80, Margin = new Thickness(Spacing, 0, 0, 0) };
        accept.Click += (_, _) => DialogResult = true;

        Content = new StackPanel
        {
            Margin = new Thickness(Spacing),
            Children =
            {
                new TextBlock { Text = question, Margin = new Thickness(0, 0, 0, Spacing) },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new Label { Content = label }, _input, accept },
                },
            },
        };
        Loaded += (_, _) => _input.Focus();
    }

    /// <summary>
    /// Whether Enter adds a new line to the text instead of accepting the dialog.
    /// </summary>
    public bool AcceptsReturn
    {
        get => _input.AcceptsReturn;
        set => _input.AcceptsReturn = value;
    }

    /// <summary>
    /// The text as typed.
    /// </summary>
    public string InputText => _input.Text;
}
