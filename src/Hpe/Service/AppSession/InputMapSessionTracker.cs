using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.InputMap;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.AppSession
{
    using InputMap = Google.Hpe.Shared.V1.InputMap;

/// <summary>
/// Tracks the input mapping for the current running game session. The initial input map is captured when
/// tracking starts and is available for polling through the <see cref="InitialInputMap"/>
/// property. This allows users of the tracker to determine which input map was used at initial session
/// launch before asynchronous input map updates.
/// 
/// Subsequent changes to the input map are available asynchronously through the
/// <see cref="CurrentInputMap"/> property.
/// </summary>
    public sealed class InputMapSessionTracker : IInputMapSessionTracker, IDisposable
    {
/// <summary>
/// Initial input map configured for the running game. This is captured from the first settings value
/// observed once tracking starts. Once the initial input map is captured, this property subsequently
/// returns that initial input map even after further updates are made to the input map for
/// the running game.
/// </summary>
        public InputMap InitialInputMap
        {
            get => _initialInputMap;
        }

/// <summary>
/// Current input map configured for the running game. Input map updates made after the initial input map
/// was captured will result in a <see cref="IAsyncObservable{T}.ValueStateChange"/> event being
/// reported on the <see cref="CurrentInputMap"/> property.
/// </summary>
        public IAsyncObservable<InputMap> CurrentInputMap
        {
            get => _currentInputMapObservable;
        }

        public InputMapSessionTracker(
            IUserSettingsModule userSettingsModule,
            string packageName)
        {
            _userSettingsModule = userSettingsModule;
            _packageName = packageName;
            // Starts with no committed value and receives its first value only on the second
            // observed settings change.
            _currentInputMapObservable = new MutableObservable<InputMap>();

        }

        /// <summary>
        /// Tracks user setting changes in order to follow changes to the input map.
        /// 
        /// The first observed input map is captured as the <see cref="InitialInputMap"/>. Later updates to the
        /// input map are committed to the <see cref="CurrentInputMap"/> property.
        /// </summary>
        /// <returns>a task that runs until the token is cancelled</returns>
        public async Task StartAsync(CancellationToken token)
        {
            // Only the first value seen by this loop becomes the initial map. Every later value
            // goes to the observable, so the observable never reports the initial value itself.
            bool isFirst = true;

            // Runs until the token is cancelled. The package's settings are re-parsed on each
            // change, and a missing game setting is passed to the parser as a null input map.
            await foreach (var value in _userSettingsModule.ObservableSettingsState
                .LatestChangesOfAsync(s =>
                    InputMapUtil.ParseInputMap(s.GetGameSetting(_packageName)?.InputMap), token))
            {
                if (isFirst)
                {
                    // Written here without synchronisation, so InitialInputMap stays null until
                    // the first settings value arrives and readers must allow for that.
                    _initialInputMap = value;
                    isFirst = false;
                }
                else
                {
                    // Only updates after the first one are committed here, so subscribers see
                    // changes made after launch and not the launch map.
                    _currentInputMapObservable.Commit(value);
                }
            }
        }

        /// <summary>
        /// The tracker holds nothing to release here. The tracking loop ends through the token
        /// passed to StartAsync, not through Dispose.
        /// </summary>
        public void Dispose()
        {
            // no-op
        }

        private readonly IUserSettingsModule _userSettingsModule;
        private readonly string _packageName;

        /// <summary>
        /// Backing observable for tracking the current input map
        /// </summary>
        private readonly MutableObservable<InputMap> _currentInputMapObservable;

        /// <summary>
        /// Backing collected for the initial input map
        /// </summary>
        private InputMap? _initialInputMap;
    }
}
