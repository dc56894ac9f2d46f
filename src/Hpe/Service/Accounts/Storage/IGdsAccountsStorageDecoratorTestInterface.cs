/*
 * Extends the accounts storage contract with one task property that callers can await.
 */
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Storage {

internal interface IGdsAccountsStorageDecoratorTestInterface : IAccountsStorage {
  Task SyncAccountsTask { get; }
}
}
