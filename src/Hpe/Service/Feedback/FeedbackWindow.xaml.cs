using System.ComponentModel;
using System.Windows;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// The feedback form over a <see cref="FeedbackViewModel"/>. Made to hide on close, it is kept for the next
    /// launch until <see cref="FullyClose"/>; a report sent hides it.
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        private readonly FeedbackViewModel _viewModel;
        private readonly bool _hideOnClose;
        private bool _fullyClosing;

        public FeedbackWindow(FeedbackViewModel viewModel, bool hideOnClose)
        {
            InitializeComponent();
            _viewModel = Require.NotNull(viewModel);
            _hideOnClose = hideOnClose;
            DataContext = viewModel;
        }

        /// <summary>
        /// Closes the window for good.
        /// </summary>
        public void FullyClose()
        {
            _fullyClosing = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_hideOnClose && !_fullyClosing)
            {
                e.Cancel = true;
                Hide();
            }

            base.OnClosing(e);
        }

        private async void OnSendClicked(object sender, RoutedEventArgs e)
        {
            if (await _viewModel.SendAsync())
            {
                Hide();
            }
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e) => Close();
    }
}
