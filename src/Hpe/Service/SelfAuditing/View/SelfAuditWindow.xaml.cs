/*
 * Tracks one self-audit window in a static field. Show brings an existing window forward or
 * creates one bound to the view model. Loading registers the window, and closing notifies the view
 * model and clears the field.
 */
using Google.Hpe.Service.SelfAuditing.ViewModel;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Google.Hpe.Service.SelfAuditing.View;

/// <summary>
///     Interaction logic for SelfAuditWindow.xaml
/// </summary>
public partial class SelfAuditWindow : Window
{
    private static readonly Google.Play.Games.Logging.Logger _log = Google.Play.Games.Logging.Logger.ForEnclosingType();
    /// <summary>
    /// Set only in OnLoad, so a window created by Show is untracked until it loads.
    /// </summary>
    private static SelfAuditWindow? _instance;
    public SelfAuditWindow()
    {
        InitializeComponent();
    }

    internal static void Show(SelfAuditViewModel viewModel)
    {
        if (_instance != null)
        {
            _log.Debug($"Self-Audit window already exists on show, bringing to foreground.");
            _instance.Show();
            _instance.Activate();
            return;
        }

        var window = new SelfAuditWindow { DataContext = viewModel };
        viewModel.SetParentWindow(window);
        window.Show();
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        if (_instance != null)
        {
            _log.Error($"Unexpected simultaneous instances, replacing singleton with latest.");
            // During this Close the field still points at the old window, so its close handling
            // treats it as the tracked one before this line replaces it.
            _instance.Close();
        }
        _instance = this;
    }

    private void Window_MouseDown(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
    private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
    {
        Close();
    }

    private void OnClose(object sender, CancelEventArgs e)
    {
        // Only the tracked window notifies its view model and clears the field, so closing a
        // replaced window leaves the current one registered.
        if (_instance == this)
        {
            if (DataContext is SelfAuditViewModel vm)
            {
                vm.OnWindowClose();
            }
            _instance = null;
        }
        else
        {
            _log.Error($"Closing Self-Audit window that is not the singleton instance.");
        }
    }
}
