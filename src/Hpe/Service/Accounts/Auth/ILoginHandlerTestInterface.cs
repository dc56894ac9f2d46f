/*
 * Combines the login handler contract with one task property that callers can await.
 */
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Auth {
  internal interface ILoginHandlerTestInterface: ILoginHandler, IDisposable {

    Task HandlingOAuthResponseTask {
      get;
    }
  }
}
