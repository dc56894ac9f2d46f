using Google.Play.Games.Service.Recorder.API;
using Jab;

namespace Google.Play.Games.Service.Recorder;

/// <summary>
/// Registers the program's recorder.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IRecorderModule), typeof(LocalRecorderModule))]
[Singleton(typeof(API.MetricsAttribution.IMetricsAttributionModule), typeof(API.MetricsAttribution.MetricsAttributionModule))]
public interface IRecorderServiceProvider
{
}
