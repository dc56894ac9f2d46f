/*
 * Owns one shared AndroidUsersState, held in a MutableProtoObservable that starts from an empty
 * proto message.
 */
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AndroidUsers
{
    public class AndroidUsersStateHolder
    {
        public MutableProtoObservable<AndroidUsersState> State { get; } =
            new MutableProtoObservable<AndroidUsersState>(
                new AndroidUsersState());
    }
}
