using Google.Hpe.Service.Accounts.Storage;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Auth.AuthBridge
{
    /// <summary>
    /// Used as an extension to <see cref="AuthStoragePurgeDecorator"/> methods for testing
    /// purposes. This is intended for our tests and should not be used anywhere else.
    /// </summary>
    internal interface IAuthStoragePurgeDecoratorTestInterface : IAccountsStorage
    {
        /// <summary>
        /// Tests await this task to know when auth data deletion has finished.
        /// </summary>
        Task DeleteAuthDataTask { get; }
    }
}
