using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Google.Hpe.Service.AppLibrary;

namespace Google.Hpe.Service.AppLauncher
{
    /// <summary>
    /// The account chooser as a plain modal window on the main thread: a list of the accounts'
    /// emails with Launch and Cancel buttons. <see cref="ShowAsync"/> is the
    /// <see cref="ShowChooserDialogTaskDelegate"/> that <see cref="AccountChooser"/> calls; it
    /// completes with the chosen library, or null when the window is closed or cancelled.
    /// </summary>
    internal sealed class AccountChooserDialog
    {
        private readonly Dispatcher _dispatcher;

        /// <param name="dispatcher">The dispatcher of the main thread, where the window is made.</param>
        public AccountChooserDialog(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public Task<AppLibraryId> ShowAsync(ChooserData chooserData, CancellationToken ct) =>
            _dispatcher.InvokeAsync(() => Show(chooserData, ct)).Task;

        private static AppLibraryId Show(ChooserData chooserData, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return null!;
            }

            var list = new ListBox { ItemsSource = chooserData.Choices.Select(choice => choice.Email).ToList(), SelectedIndex = 0 };
            var launch = new Button { Content = "Launch", IsDefault = true, Margin = new Thickness(4) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(4) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(launch);
            buttons.Children.Add(cancel);
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "Choose the account to play with", Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(list);
            panel.Children.Add(buttons);
            var window = new Window
            {
                Title = chooserData.PackageName,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
            };
            launch.Click += (_, _) => window.DialogResult = list.SelectedIndex >= 0;

            // Cancelling closes the window from any thread; it is closed on its own thread.
            using var registration = ct.Register(() => window.Dispatcher.BeginInvoke(window.Close));
            return window.ShowDialog() == true ? chooserData.Choices[list.SelectedIndex].LibraryId : null!;
        }
    }
}
