using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppLauncher
{
    /// <summary>
    /// Lets the user pick which account's library launches an app that several accounts have
    /// installed: it offers each account whose library holds the app installed, and throws
    /// <see cref="UserCanceledLaunchException"/> when the user closes the chooser without a pick.
    /// </summary>
    internal sealed class AccountChooser : IAccountChooser
    {
        private readonly IAppLibraryModule _appLibraryModule;
        private readonly IInstancesModule _instancesModule;
        private readonly ShowChooserDialogTaskDelegate _showChooserDialog;

        public AccountChooser(
            IAppLibraryModule appLibraryModule,
            IInstancesModule instancesModule,
            ShowChooserDialogTaskDelegate showChooserDialog)
        {
            _appLibraryModule = Require.NotNull(appLibraryModule);
            _instancesModule = Require.NotNull(instancesModule);
            _showChooserDialog = Require.NotNull(showChooserDialog);
        }

        /// <inheritdoc />
        public async Task<AppLibraryId> ChooseAppLibraryAsync(string packageName, CancellationToken ct)
        {
            var libraries = (await _appLibraryModule.ObservableAppLibraryModuleState.GetCurrentStateAsync(ct))
                .AndroidGameLibraries.Values;
            var instances = (await _instancesModule.ObservableState.GetCurrentStateAsync(ct)).Instances.Values;

            // Only accounts whose library holds the app installed are offered.
            var choices = instances
                .Select(instance => instance.Associations)
                .Where(associations => associations?.AppLibraryId != null && libraries.Any(library =>
                    associations.AppLibraryId.Equals(library.LibraryId)
                    && library.AndroidGames.TryGetValue(packageName, out var app) && app.IsInstalled()))
                .Select(associations => (associations.AppLibraryId, associations.Email))
                .ToList();

            // Nothing to choose from: the caller reports the app as not installed.
            if (choices.Count == 0)
            {
                return null!;
            }

            var chosen = await _showChooserDialog(new ChooserData(packageName, choices), ct);
            ct.ThrowIfCancellationRequested();
            return chosen ?? throw new UserCanceledLaunchException();
        }
    }
}
