/*
 * Requests account additions and removals, restarts, instance switches and stops for a client
 * process. Restart may take the next account scope and an email of an account to remove.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.Client;

public interface IClientProcessInvalidationHelper
{
    void AddAccount();
    void RemoveAccount(RemoveAccountRequest request);
    void Restart(Scoped<IAccountController> nextAccountScope = null, string accountEmailForRemoval = null);
    void SwitchInstance(SwitchInstanceRequest request);
    void Stop();
}
