/*
 * Hosts the multiple-games dialog: the window takes its flow direction from the localization
 * layout, binds to the given view model, and closes with whatever result the view model raises
 * through RequestClose.
 */
using Google.Hpe.Service.KiwiEmulator.DataWipeFix;
using System.Windows;
using Google.Play.Games.WpfUtils.Localization;

namespace Google.Hpe.Service.DataWipeFix
{
    /// <summary>
    /// Interaction logic for MultipleGamesDialogWindow.xaml.
    /// </summary>
    public partial class MultipleGamesDialogWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MultipleGamesDialogWindow"/> class.
        /// </summary>
        internal MultipleGamesDialogWindow(MultipleGamesDialogViewModel multipleGamesDialogViewModel)
        {
            FlowDirection = Layout.GetFlowDirection();
            InitializeComponent();
            DataContext = multipleGamesDialogViewModel;
            multipleGamesDialogViewModel.RequestClose += OnViewModelRequestClose;
        }

        private void OnViewModelRequestClose(object sender, bool dialogResult)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and returns this
            // value to the ShowDialog caller.
            DialogResult = dialogResult;
        }
    }
}
