/*
 * Tracks whether any background work is in progress. Each started piece of work gets a handle
 * carrying a counter-assigned id and a finish callback, and is held in a concurrent map until that
 * callback removes it. After every add or remove, the single state flag is recomputed from whether
 * the map is empty.
 */
using System.Collections.Concurrent;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.BackgroundWork
{
  /// <summary>Module that handles tracking the current state of the background
  /// system (i.e. whether there is background work currently ongoing).</summary>
  public class BackgroundWorkModule : Scoping.Module<Scoping.BssStages.Runnable>, IBackgroundWorkModule
  {
    public IStateObservable<BackgroundWorkState> ObservableBackgroundWorkState =>
    _backgroundWorkState.AsStateObservable;

    private readonly MutableProtoObservable<BackgroundWorkState> _backgroundWorkState =
new MutableProtoObservable<BackgroundWorkState>(
    new BackgroundWorkState { IsBackgroundWorkOngoing = false });

    public BackgroundWorkHandle StartNewBackgroundWork()
    {
      int id = _nextBackgroundWorkId.GetAndIncrement();
      var handle = new BackgroundWorkHandle(OnBackgroundWorkFinished, id);
      _activeWork.TryAdd(id, handle);
      UpdateState();
      return handle;
    }

    private void OnBackgroundWorkFinished(BackgroundWorkHandle work)
    {
      BackgroundWorkHandle removedValue;
      // Removing an id that is not in the map leaves the map unchanged, and the recomputed flag
      // then stays the same.
      _activeWork.TryRemove(work.WorkId, out removedValue);
      UpdateState();
    }

    private void UpdateState()
    {
      _backgroundWorkState.Mutate(state =>
      {
        bool isWorking = !_activeWork.IsEmpty;
        // If a second start arrives while one job is active, the flag is already true, so this
        // returns false and the state is left untouched.
        if (state.IsBackgroundWorkOngoing == isWorking)
        {
          return false;
        }

        state.IsBackgroundWorkOngoing = isWorking;
        return true;
      });
    }

    private readonly ConcurrentDictionary<int, BackgroundWorkHandle> _activeWork =
        new ConcurrentDictionary<int, BackgroundWorkHandle>();
    private AtomicInteger _nextBackgroundWorkId;
  }
}
