using System.Diagnostics;
using Google.Play.Games.DataStore;
using Google.Protobuf;

namespace Google.Play.Games.Observables;

/// <summary>
/// The <see cref="IStatePersister"/> of the program. Messages loaded by
/// <see cref="LoadValueInto{T}"/> are read from and saved to the <see cref="IDataStore"/>.
/// </summary>
public sealed class StatePersister : IStatePersister
{
    private readonly IDataStore _dataStore;
    private readonly List<IPersistence> _persistences = new();

    public StatePersister(IDataStore dataStore)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
    }

    public Task Run<T>(IAsyncObservable<T> state, Func<T, Task> saveAsync, CancellationToken cancellationToken)
    {
        var persistence = new Persistence<T>(state, saveAsync);
        lock (_persistences)
        {
            _persistences.Add(persistence);
        }

        return persistence.Start(cancellationToken);
    }

    public async Task LoadValueInto<T>(MutableProtoObservable<T> target, Func<T, T> create,
        CancellationToken ct = default)
        where T : class, IMessage<T>, new()
    {
        var loaded = await Task.Run(() => _dataStore.Load<T>(), ct).ConfigureAwait(false);
        target.Commit(create(loaded));
        _ = Run(target, state => _dataStore.SaveAsync(state), ct);
    }

    public async Task FinalizePersistenceAsync()
    {
        IPersistence[] persistences;
        lock (_persistences)
        {
            persistences = _persistences.ToArray();
            _persistences.Clear();
        }

        foreach (var persistence in persistences)
        {
            await persistence.FinishAsync().ConfigureAwait(false);
        }
    }

    private interface IPersistence
    {
        Task FinishAsync();
    }

    private sealed class Persistence<T> : IPersistence
    {
        private readonly IAsyncObservable<T> _state;
        private readonly Func<T, Task> _saveAsync;
        private readonly SemaphoreSlim _saving = new(1, 1);
        private readonly CancellationTokenSource _stop = new();
        private Task _loop = Task.CompletedTask;
        private bool _hasSaved;
        private T _lastSaved = default!;

        public Persistence(IAsyncObservable<T> state, Func<T, Task> saveAsync)
        {
            _state = state;
            _saveAsync = saveAsync;
        }

        public Task Start(CancellationToken cancellationToken)
        {
            _loop = RunAsync(CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token));
            return _loop;
        }

        public async Task FinishAsync()
        {
            _stop.Cancel();
            await _loop.ConfigureAwait(false);

            if (_state.TryGetCurrentState(out var state))
            {
                await SaveIfChangedAsync(state).ConfigureAwait(false);
            }
        }

        private async Task RunAsync(CancellationTokenSource stop)
        {
            using var _ = stop;
            var cancellationToken = stop.Token;
            try
            {
                await foreach (T state in _state.LatestChangesAsync(cancellationToken).ConfigureAwait(false))
                {
                    await SaveIfChangedAsync(state).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private async Task SaveIfChangedAsync(T state)
        {
            await _saving.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_hasSaved && EqualityComparer<T>.Default.Equals(_lastSaved, state))
                {
                    return;
                }

                await _saveAsync(state).ConfigureAwait(false);
                _lastSaved = state;
                _hasSaved = true;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed save is retried with the next change, or at exit.
                Trace.TraceError($"Saving {typeof(T).Name} failed: {e}");
            }
            finally
            {
                _saving.Release();
            }
        }
    }
}
