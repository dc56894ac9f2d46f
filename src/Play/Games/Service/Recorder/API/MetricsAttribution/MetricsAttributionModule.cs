using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API.MetricsAttribution;

/// <summary>
/// Remembers in the data store which <see cref="FirstTimeMetric"/> milestones this device has
/// reached, so that the first occurrence of each is recorded as such once, across runs. The client
/// state details carry the onboarding one (<see cref="FirstTimeMetric.ClientInitialization"/>).
/// </summary>
public sealed class MetricsAttributionModule : IMetricsAttributionModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly object _lock = new();
    private readonly IDataStore _dataStore;
    private PersistentMetricsAttributionState? _state;

    public MetricsAttributionModule(IDataStore dataStore)
    {
        _dataStore = Require.NotNull(dataStore);
    }

    /// <summary>
    /// Returns the details as they stand before this event (so the event that completes the first
    /// onboarding carries first-time onboarding), and marks <paramref name="metric"/> reached when
    /// <paramref name="isFirstTime"/> says this event is one that reaches it.
    /// </summary>
    public ClientStateDetails GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric metric, bool isFirstTime)
    {
        lock (_lock)
        {
            var details = GetClientStateDetails();
            var state = LoadState();
            if (!isFirstTime || state.ReachedMilestones.Contains(metric.ToString()))
            {
                return details;
            }

            state.ReachedMilestones.Add(metric.ToString());
            _ = SaveAsync(state.Clone());
            return details;
        }
    }

    /// <summary>
    /// First-time onboarding holds until this device has completed its first client
    /// initialization.
    /// </summary>
    public ClientStateDetails GetClientStateDetails()
    {
        lock (_lock)
        {
            return new ClientStateDetails
            {
                IsFirstTimeOnboarding =
                    !LoadState().ReachedMilestones.Contains(FirstTimeMetric.ClientInitialization.ToString()),
            };
        }
    }

    private PersistentMetricsAttributionState LoadState() =>
        _state ??= _dataStore.Load<PersistentMetricsAttributionState>();

    private async Task SaveAsync(PersistentMetricsAttributionState state)
    {
        try
        {
            await _dataStore.SaveAsync(state);
        }
        catch (Exception e)
        {
            _log.Warn($"Failed to save the reached first-time milestones: {e}");
        }
    }
}
