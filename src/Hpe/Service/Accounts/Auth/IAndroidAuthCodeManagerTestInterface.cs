/*
 * Extends the auth-code manager contract with one task property that callers can await.
 */
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Auth {

internal interface IAndroidAuthCodeManagerTestInterface : IAndroidAuthCodeManager {
  Task WaitingForNetworkTask { get; }
}

}
