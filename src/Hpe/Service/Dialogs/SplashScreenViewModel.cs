using System.Windows;
using Google.Play.Games.WpfUtils.ViewModels;

namespace Google.Hpe.Service.Dialogs;

/// <summary>
/// The view model of the setup splash screens shown while the service starts: which splash it is, the application's
/// name, the folder of the installed content and the size the window was given.
/// </summary>
public class SplashScreenViewModel : BindableBase
{
    /// <summary>
    /// The kinds of setup splash screen.
    /// </summary>
    public enum SplashScreenType
    {
        /// <summary>The animated splash, shown for English.</summary>
        AnimatedSetupSplashScreen,

        /// <summary>The still splash with a progress bar, shown for the other languages.</summary>
        SimplifiedSetupSplashScreen,
    }

    private double _width;
    private double _height;

    public SplashScreenViewModel(SplashScreenType type, string? applicationName, string contentDir)
    {
        Type = type;
        ApplicationName = applicationName;
        ContentDir = contentDir;
    }

    public SplashScreenType Type { get; }

    public string? ApplicationName { get; }

    /// <summary>
    /// The folder of the installed content, where the splash's media are.
    /// </summary>
    public string ContentDir { get; }

    public double Width
    {
        get => _width;
        private set => SetProperty(ref _width, value);
    }

    public double Height
    {
        get => _height;
        private set => SetProperty(ref _height, value);
    }

    /// <summary>
    /// Takes the size the window was given, so the view lays out its content at that size.
    /// </summary>
    public void Initialize(Size dimensions)
    {
        Width = dimensions.Width;
        Height = dimensions.Height;
    }

    public override string ToString() => $"Splash screen (type={Type})";
}
