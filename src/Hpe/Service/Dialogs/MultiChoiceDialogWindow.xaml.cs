/*
 * Dialog window bound to a MultiChoiceDialogViewModel that closes itself by setting DialogResult
 * whenever the view model raises RequestClose.
 */
using Google.Play.Games.WpfUtils.Localization;
using System.Windows;

namespace Google.Hpe.Service.Dialogs
{
    /// <summary>
    /// Interaction logic for MultiChoiceDialogWindow.xaml
    /// </summary>
    public partial class MultiChoiceDialogWindow : Window
    {
        internal MultiChoiceDialogWindow(
            MultiChoiceDialogViewModel multiChoiceDialogViewModel)
        {
            FlowDirection = Layout.GetFlowDirection();
            InitializeComponent();
            DataContext = multiChoiceDialogViewModel;
            multiChoiceDialogViewModel.RequestClose += OnViewModelRequestClose;

            // Unsubscribing on close stops a view model that outlives the window from calling back
            // into it.
            Closed += (sender, args) =>
            {
                multiChoiceDialogViewModel.RequestClose -= OnViewModelRequestClose;
            };
        }

        private void OnViewModelRequestClose(object sender, bool dialogResult)
        {
            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = dialogResult;
        }
    }
}
