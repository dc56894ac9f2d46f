using System.Windows;

namespace Google.Hpe.Service.Dialogs;

/// <summary>
/// The setup splash screen without animation: the application's name over a running progress bar.
/// </summary>
public partial class SimplifiedSetupSplashScreen : Window
{
    /// <summary>
    /// Sized like the animated splash, so both splashes take the same place on the screen.
    /// </summary>
    public SimplifiedSetupSplashScreen(SplashScreenViewModel splashScreenViewModel)
    {
        InitializeComponent();

        var dimensions = SetupSplashScreenUtils.GetSplashScreenDimensions(this);
        Width = dimensions.Width;
        Height = dimensions.Height;
        splashScreenViewModel.Initialize(dimensions);

        DataContext = splashScreenViewModel;
    }
}
