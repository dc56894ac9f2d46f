using Jab;

namespace Google.Play.Games.Observables;

/// <summary>
/// Registrations of the observables area: the one <see cref="IStatePersister"/> of the program,
/// which keeps module states saved and finishes saving them at exit.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IStatePersister), implementationType: typeof(StatePersister))]
public interface IObservablesServiceProvider
{
}
