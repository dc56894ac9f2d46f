/*
 * Keeps one observable Android user in step with the emulator's reported state. On each emulator
 * state change, it looks up the user by id in the PCS user list and in the per-user state
 * dictionary, building a small snapshot from whatever was found. It then mutates the observable
 * only for fields that are present and differ from the stored values, and reports whether anything
 * was assigned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Emulator;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.AndroidUsers;

internal static class UserStateUtils
{
    /// <summary>
    /// The default value, with a null state and the enum's zero running state, means there is
    /// nothing to apply for this user.
    /// </summary>
    private record struct EmulatorAndroidUserInfo(
        Hpe.Service.V1.AndroidUserState? AndroidUserState,
        Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUserRunningState RunningState);
    
    internal static async Task ObserveEmulatorStateAsync(
        Play.Games.Service.Emulator.API.IEmulatorModule emulatorModule,
        MutableProtoObservable<Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser> androidUser,
        CancellationToken cancellationToken)
    {
        await foreach (var (_, emulatorAndroidUserState) in emulatorModule.ObservableEmulatorState
                           .AllChangesOfAsync(
                               (emulatorState) =>
                               {
                                   // The id is reread from the observable on every emulator
                                   // change. While the user has no id, each change projects to the
                                   // default value and is skipped.
                                   if (androidUser.GetCurrentState().UserId?.Id is not { } androidUserId)
                                   {
                                       return default; // EmulatorAndroidUserInfo with default values
                                   }

                                   // The null-conditional chain yields null when any level of the
                                   // PCS state is missing. If ids repeat, the first match wins.
                                   var matchingUser = emulatorState.PcsState?.AndroidUsers?.AndroidUsers_?.FirstOrDefault(
                                       x => x.UserId?.Id == androidUserId);

                                   var result = default(EmulatorAndroidUserInfo);
                                   
                                   // For example, a Foreground entry maps to Active, and any other
                                   // running state maps to Inactive.
                                   if (matchingUser is not null)
                                   {
                                       // Update running state
                                       result = result with
                                       {
                                           RunningState =
                                               matchingUser.RunningState == Hpe.Service.V1.AndroidUsers.Types.AndroidUser.Types.RunningState.Foreground ?
                                                   Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUserRunningState.Active :
                                                   Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUserRunningState.Inactive, 
                                       };
                                   }

                                   // The user state comes from a separate dictionary keyed by the
                                   // same id, so either field can be set without the other.
                                   if (emulatorState.AndroidUserStates.TryGetValue(androidUserId, out var androidUserState))
                                   {
                                       // Update Android User State
                                       result = result with
                                       {
                                           AndroidUserState = androidUserState,
                                       };
                                   }

                                   return result;
                               },
                               cancellationToken: cancellationToken))
        {
            // Skipping the default value means that a user missing from both sources never clears
            // the observable.
            if (emulatorAndroidUserState == default)
            {
                continue;
            }

            androidUser.Mutate(user =>
            {
                var changed = false;
                
                // Equals is used so that a state equal to the stored one is neither reassigned nor
                // counted as a change.
                if (emulatorAndroidUserState.AndroidUserState is { } androidUserState &&
                    !androidUserState.Equals(user.PcsAndroidUserState))
                {
                    user.PcsAndroidUserState = androidUserState;
                    changed = true;
                }

                // An unset running state means the user was absent from the PCS list, so the
                // stored running state is kept.
                if (emulatorAndroidUserState.RunningState != Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUserRunningState.Unspecified &&
                    user.RunningState != emulatorAndroidUserState.RunningState)
                {
                    user.RunningState = emulatorAndroidUserState.RunningState;
                    changed = true;
                }

                return changed;
            });
        }
    }
}
