using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using System.Collections.Generic;

namespace Google.Hpe.Service.AppLibrary
{
  /// <summary>
  /// Reads the cache without fetching, so tests can check caching and clearing.
  /// </summary>
  internal interface IAvailableDynastyGamesManagerTestInterface : IAvailableDynastyGamesManager
  {
    /// <summary>
    /// Returns cached dynasty games of an email if it exits. Null otherwise
    /// </summary>
    /// <param name="email">Email representing account</param>
    List<DynastyGame> GetCachedDynastyGamesOrNull(string email);
  }
}
