using System.Windows;
using System.Windows.Controls;
using Google.Play.Games.WpfUtils.Localization;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// The window of a themed dialog: the header, the body and the model's buttons, styled by the application's theme
/// resources. Choosing a button closes it.
/// </summary>
public sealed class ThemedDialogWindow : Window
{
    private const double DialogWidth = 480;
    private const double Spacing = 16;

    public ThemedDialogWindow(DialogModel model)
    {
        Title = model.Header;
        Width = DialogWidth;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = Layout.GetFlowDirection();
        // Without a title bar the window closes only through its buttons.
        WindowStyle = model.HasTitlebar ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        Topmost = true;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (!string.IsNullOrEmpty(model.SecondaryAction))
        {
            buttons.Children.Add(CreateButton(model.SecondaryAction, DialogOutcome.Secondary, isDefault: false));
        }
        buttons.Children.Add(CreateButton(model.PrimaryAction, DialogOutcome.Primary, isDefault: true));

        Content = new StackPanel
        {
            Margin = new Thickness(Spacing),
            Children =
            {
                new TextBlock
                {
                    Text = model.Header,
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, Spacing),
                },
                new TextBlock
                {
                    Text = model.Body,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, Spacing),
                },
                buttons,
            },
        };
    }

    /// <summary>
    /// The button the user chose; <see cref="DialogOutcome.None"/> while none was.
    /// </summary>
    public DialogOutcome Outcome { get; private set; } = DialogOutcome.None;

    private Button CreateButton(string text, DialogOutcome outcome, bool isDefault)
    {
        var button = new Button
        {
            Content = text,
            IsDefault = isDefault,
            MinWidth = 96,
            Margin = new Thickness(Spacing / 2, 0, 0, 0),
        };
        button.Click += (_, _) =>
        {
            Outcome = outcome;
            Close();
        };
        return button;
    }
}
