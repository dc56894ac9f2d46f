/*
 * Exposes the self-update state as an observable, paired with the controller that checks for and
 * starts updates.
 */
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.SelfUpdate
{
    public interface ISelfUpdateModule
    {
        IStateObservable<SelfUpdateState> ObservableSelfUpdateState { get; }

        ISelfUpdateController SelfUpdateController { get; }
    }
}
