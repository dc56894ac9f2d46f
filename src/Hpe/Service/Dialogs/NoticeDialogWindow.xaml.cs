/*
 * Window that shows a notice by binding to the given NoticeDialogViewModel, which is checked for
 * null before the XAML loads.
 */
using Google.Hpe.Utils;
using System.Windows;

namespace Google.Hpe.Service.Dialogs
{
    /// <summary>
    /// Interaction logic for NoticeDialogWindow.xaml
    /// </summary>
    public partial class NoticeDialogWindow : Window
    {
        public NoticeDialogWindow(NoticeDialogViewModel noticeViewModel)
        {
            Require.NotNull(noticeViewModel);

            InitializeComponent();

            DataContext = noticeViewModel;
        }
    }
}
