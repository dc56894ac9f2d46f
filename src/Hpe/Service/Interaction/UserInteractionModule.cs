/*
 * Keeps one observable record each of the most recent game launch, install and uninstall, holding
 * the package, session id, last update time and outcome. Every method opens a mutation on the
 * shared state, edits it and lets the using block dispose the mutation. A Start call replaces the
 * record for its kind outright. The matching Complete or Fail call changes that record only when
 * its session id matches, so it has an effect only after a Start for the same session.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using System;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Interaction
{
    using UserInteractionProtoObservable = MutableProtoObservable<UserInteractionState>;

    /// <summary>
    /// Tracks the state of the user interaction with this device.
    /// </summary>
    public class UserInteractionModule : Module<Runnable>, IUserInteractionModule
    {
        /// <summary>
        /// Source of every UpdateTime stamped below; a Start and its later Complete or Fail each
        /// read it separately, so their times differ by the gap between the calls.
        /// </summary>
        private readonly IClock _clock;
        
        /// <summary>
        /// Read-only view of the state; callers observe changes but can alter them only through the
        /// Start, Complete and Fail methods.
        /// </summary>
        public IStateObservable<UserInteractionState> UserInteractionStateObservable => _userInteractionState.AsStateObservable;

        /// <summary>
        /// Begins as an empty UserInteractionState, so until the first Start call all three Last
        /// records are unset and any Complete or Fail call finds nothing to match.
        /// </summary>
        private readonly UserInteractionProtoObservable _userInteractionState = new UserInteractionProtoObservable(new UserInteractionState());

        public UserInteractionModule(IClock clock)
            : base()
        {
            // Require.NotNull checks the clock here, at construction, rather than on the first
            // timestamp.
            _clock = Require.NotNull(clock);
        }


        public void StartGameLaunch(string packageName, Guid sessionGuid)
        {
            // Unlike Complete and Fail, this path never calls SetShouldCommit, so the replacement
            // is kept unconditionally.
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                // Replaces any earlier launch record, finished or not, so a late Complete or Fail
                // for the old session no longer matches; for example Start(p, A), Start(p, B),
                // CompleteGameLaunch(A) leaves launch B as only started.
                state.LastGameLaunch = new AndroidGameLaunch
                {
                    LaunchDetails = new AndroidGameInteractionDetails
                    {
                        PackageName = packageName,
                        SessionGuid = sessionGuid,
                        UpdateTime = _clock.UtcNow
                    },
                    Started = new InteractionStarted()
                };
            }
        }

        public void CompleteGameLaunch(Guid sessionGuid)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                // The null-conditional chain yields null when there is no launch or no details,
                // and null never equals a Guid, so an absent record takes the same path as a
                // different session.
                if (state.LastGameLaunch?.LaunchDetails?.SessionGuid == sessionGuid)
                {
                    state.LastGameLaunch.Succeeded = new InteractionSucceeded();
                    // UpdateTime moves to the moment of completion, so it reflects the latest
                    // change rather than the start.
                    state.LastGameLaunch.LaunchDetails.UpdateTime = _clock.UtcNow;
                    // Returning inside the using still disposes the mutation, with its commit
                    // setting left untouched.
                    return;
                }

                // Reached only on a mismatch; the mutation is marked not to commit, so a stray or
                // stale session id leaves the observed state as it was.
                mutation.SetShouldCommit(isCommitted: false);
            }
        }

        public void FailGameLaunch(Guid sessionGuid, InteractionFailureReason reason)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                if (state.LastGameLaunch?.LaunchDetails?.SessionGuid == sessionGuid)
                {
                    // Stores the caller's reason alongside the failure; Started stays set, as the
                    // success path also leaves it.
                    state.LastGameLaunch.Failed = new InteractionFailed { Reason = reason };
                    state.LastGameLaunch.LaunchDetails.UpdateTime = _clock.UtcNow;
                    return;
                }

                mutation.SetShouldCommit(isCommitted: false);
            }
        }

        public void StartGameInstall(string packageName, Guid sessionGuid)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                // Same replacement rule as launches, applied to the separate install record; the
                // launch and uninstall records are untouched.
                state.LastGameInstall = new AndroidGameInstall
                {
                    InstallDetails = new AndroidGameInteractionDetails
                    {
                        PackageName = packageName,
                        SessionGuid = sessionGuid,
                        UpdateTime = _clock.UtcNow
                    },
                    Started = new InteractionStarted()
                };
            }
        }

        public void CompleteGameInstall(Guid sessionGuid)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                // Each kind keeps its own session, and the id is checked only against
                // LastGameInstall here.
                if (state.LastGameInstall?.InstallDetails?.SessionGuid == sessionGuid)
                {
                    state.LastGameInstall.Succeeded = new InteractionSucceeded();
                    state.LastGameInstall.InstallDetails.UpdateTime = _clock.UtcNow;
                    return;
                }

                // As for launches, an unknown or superseded install session changes nothing.
                mutation.SetShouldCommit(isCommitted: false);
            }
        }

        public void FailGameInstall(Guid sessionGuid, InteractionFailureReason reason)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                if (state.LastGameInstall?.InstallDetails?.SessionGuid == sessionGuid)
                {
                    state.LastGameInstall.Failed = new InteractionFailed { Reason = reason };
                    state.LastGameInstall.InstallDetails.UpdateTime = _clock.UtcNow;
                    return;
                }

                mutation.SetShouldCommit(isCommitted: false);
            }
        }

        public void StartGameUninstall(string packageName, Guid sessionGuid)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                // Uninstalls follow the same Start, Complete and Fail pattern on their own record.
                state.LastGameUninstall = new AndroidGameUninstall
                {
                    UninstallDetails = new AndroidGameInteractionDetails
                    {
                        PackageName = packageName,
                        SessionGuid = sessionGuid,
                        UpdateTime = _clock.UtcNow
                    },
                    Started = new InteractionStarted()
                };
            }
        }

        public void CompleteGameUninstall(Guid sessionGuid)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                if (state.LastGameUninstall?.UninstallDetails?.SessionGuid == sessionGuid)
                {
                    state.LastGameUninstall.Succeeded = new InteractionSucceeded();
                    state.LastGameUninstall.UninstallDetails.UpdateTime = _clock.UtcNow;
                    return;
                }

                mutation.SetShouldCommit(isCommitted: false);
            }
        }

        public void FailGameUninstall(Guid sessionGuid, InteractionFailureReason reason)
        {
            using (var mutation = _userInteractionState.Mutate(out var state))
            {
                if (state.LastGameUninstall?.UninstallDetails?.SessionGuid == sessionGuid)
                {
                    state.LastGameUninstall.Failed = new InteractionFailed { Reason = reason };
                    state.LastGameUninstall.UninstallDetails.UpdateTime = _clock.UtcNow;
                    return;
                }

                // A mismatch on the uninstall session leaves the state uncommitted, as with the
                // other kinds.
                mutation.SetShouldCommit(isCommitted: false);
            }
        }
    }
}
