using Google.Hpe.Scoping;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary
{
  /// <summary>
  /// Exposes APIs to manage and access of the available dynasty games for all the account.
  /// </summary>
  // Throws exceptions from methods.
  // TestIt.IgnoreDependencyChecks
  public interface IAvailableDynastyGamesManager : IScopeHosted
  {
    /// <summary>
    /// Loads all the dynasty games from Cloud Gaming Catalog API for the specified account
    /// </summary>
    /// <param name="email">The email representing account</param>
    /// <param name="cancellationToken">The cancellation token to cancel the asynchronous operation</param>
    /// <exception cref="Play.Gateway.Resilience.Exceptions.ServerErrorExceedException">Thrown when an internal server error occurred and exceeded rety attempt</exception>
    Task<List<DynastyGame>> GetAvailableDynastyGamesAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes cached dynasty games and fetches all the dynasty games newly and caches
    /// </summary>
    /// <param name="email">The email representing account to fetch dynasty games</param>
    /// <param name="cancellationToken">The cancellation token to cancel the asynchronous operation</param>
    Task ClearCacheAndFetchDynastyGamesAgainAsync(string email, CancellationToken cancellationToken = default);
  }
}
