/*
 * Extends the access token manager contract with one task property that callers can await.
 */
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts {

internal interface IAccessTokenManagerTestInterface : IAccessTokenManager {
  Task FetchAccessTokenTask { get; }
}

}
