/*
 * Sizes the splash window, gives the same size to its view model, and plays a splash animation;
 * when that ends, the animation is hidden and replaced by a loading indicator that restarts each
 * time it ends.
 */
using Google.Hpe.Service.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace Google.Hpe.Service.Dialogs;

/// <summary>
/// Interaction logic for AnimatedSetupSplashScreen.xaml
/// </summary>
public partial class AnimatedSetupSplashScreen : Window
{
    public AnimatedSetupSplashScreen(SplashScreenViewModel splashScreenViewModel)
    {
        InitializeComponent();

        var dimensions = SetupSplashScreenUtils.GetSplashScreenDimensions(this);
        this.Width = dimensions.Width;
        this.Height = dimensions.Height;
        splashScreenViewModel.Initialize(dimensions);

        this.DataContext = splashScreenViewModel;
        
        SplashAnimation.Play();
    }

    private void OnSplashAnimationEnded(object sender, EventArgs e)
    {
        SplashAnimation.Stop();
        SplashAnimation.Visibility = System.Windows.Visibility.Collapsed;
        LoadingIndicator.Visibility = System.Windows.Visibility.Visible;
    }

    private void OnLoadingIndicatorEnded(object sender, EventArgs e)
    {
        // Seeking back to just past the start after the end makes the indicator play again.
        LoadingIndicator.Position = TimeSpan.FromMilliseconds(1);
    }
}
