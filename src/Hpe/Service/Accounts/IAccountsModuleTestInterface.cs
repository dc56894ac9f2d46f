/*
 * Merges the accounts module, module lifecycle, scope hosting and account-scope callbacks into one
 * internal type, and adds an awaitable state-change processing method.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts {

internal interface IAccountsModuleTestInterface
    : IAccountsModule, IModule<Runnable>, IScopeHost, AccountScope.ICallbacks {

  Task ProcessAllStateChangesAsync();
}
}
