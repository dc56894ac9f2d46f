using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Identity.Api;

namespace Google.Play.Games.Service.GoogleDesktopServices.Identity;

/// <summary>
/// Lists the accounts the desktop identity service holds, or why it could not list them.
/// </summary>
public sealed class GdsIdentityDebugWindow : Window
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly TextBox _accountsText = new() { Margin = new Thickness(10), IsReadOnly = true, Text = "Loading..." };

    private GdsIdentityDebugWindow()
    {
        Title = "Play Games Services Identity Debug";
        Width = 500;
        Height = 300;
        Content = _accountsText;
    }

    /// <summary>
    /// Opens identity debug windows on one identity controller, which must stay active while they are open.
    /// </summary>
    public sealed class Factory
    {
        private readonly IIdentityController _identityController;

        public Factory(IIdentityController identityController)
        {
            _identityController = Require.NotNull(identityController);
        }

        /// <summary>
        /// Shows a new window (on the UI thread) and fills it once the accounts are listed.
        /// </summary>
        public GdsIdentityDebugWindow Create()
        {
            var window = new GdsIdentityDebugWindow();
            window.Show();
            _ = window.LoadAccountsAsync(_identityController);
            return window;
        }
    }

    private async Task LoadAccountsAsync(IIdentityController identityController)
    {
        try
        {
            var accounts = await identityController.ListAccountsAsync(CancellationToken.None);
            _accountsText.Text = $"Accounts: {accounts.Count}\n" +
                                 string.Join("\n", accounts.Select(a => $"{a.AccountId} {a.Email}"));
        }
        catch (Exception e)
        {
            _log.Warn($"Identity accounts not listed: {e}");
            _accountsText.Text = "Accounts not listed: " + e.Message;
        }
    }
}
