/*
 * WPF window bound to the supplied splash-screen view model that closes itself when the user
 * presses Escape.
 */
using System.Windows;
using System.Windows.Input;

namespace Google.Hpe.Service.AppSession
{
    public partial class SplashScreen : Window
    {
        public SplashScreen(SplashScreenViewModel splashScreenViewModel)
        {
            InitializeComponent();
            this.DataContext = splashScreenViewModel;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
