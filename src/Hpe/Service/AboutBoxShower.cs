using System;
using System.Windows.Threading;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Shows at most one AboutBox; repeat requests bring the existing window to the front instead
    /// of creating another.
    /// </summary>
    public sealed class AboutBoxShower : Module<Visible>, IAboutBoxShower
    {
        private readonly AboutBox.Factory _aboutBoxFactory;
        private readonly Dispatcher _mainDispatcher;
        private readonly IPhenotypeModule _phenotypeModule;

        // If an AboutBox has been shown, this is the current instance, which will close when it
        // has been dismissed by the player. Unless the display is shared with other on-screen
        // UI, the current instance always lives alone at the front of the z-order; i.e., we only
        // ever show one AboutBox at a time. Note that this is not thread-safe; we assume that
        // an appropriate, mutually exclusive dispatcher (which must be "_mainDispatcher" -- the
        // UI's read thread) will be used.
        private AboutBox _current;

        /// <summary>
        /// Creates a new AboutBoxShower instance.
        /// </summary>
        public AboutBoxShower(
            AboutBox.Factory aboutBoxFactory,
            Dispatcher mainDispatcher,
            IPhenotypeModule phenotypeModule)
            : base(null)
        {
            _aboutBoxFactory = Require.NotNull(aboutBoxFactory);
            _mainDispatcher = Require.NotNull(mainDispatcher);
            _phenotypeModule = Require.NotNull(phenotypeModule);
        }

        public void ShowAboutBox()
        {
            // Blocks the caller until the flags controller is active, so the release notes URL
            // comes from loaded flags.
            this.WhenActive(_phenotypeModule.FlagsController).BlockingCall(flagsController =>
            {
                ShowAboutBox(flagsController.Flags.ReleaseNotesFeature.ReleaseNotesUrl);
            });
        }

        private void ShowAboutBox(string releaseNotesUrl)
        {
            // The window must be created and touched on the main dispatcher; calls from other
            // threads are re-queued there and return at once.
            if (!_mainDispatcher.CheckAccess())
            {
                // We must wait until the dispatcher is available before we can attempt to call the method,
                // so delegate it to a Task for later execution. No need to wait on this.
                _mainDispatcher.InvokeAsync(() =>
                {
                    ShowAboutBox(releaseNotesUrl);
                });
                return;
            }

            // _current is only read and written on the main dispatcher, which keeps this check and
            // the assignment below from racing.
            if (_current != null)
            {
                _current.Show();
                _current.Activate();
            }
            else
            {
                _current = _aboutBoxFactory.Create(releaseNotesUrl);
                _current.Closed += OnAboutBoxClosed;
                _current.Show();
            }
        }

        private void OnAboutBoxClosed(object sender, EventArgs e)
        {
            // Only clears the reference when the closed window is still the current one, so a
            // stale Closed event cannot drop a newer window.
            if (sender == _current)
            {
                _current = null;
            }
        }
    }
}
