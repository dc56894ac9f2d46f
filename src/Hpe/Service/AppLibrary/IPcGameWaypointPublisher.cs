using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Tells the store about PC game events of an account, such as a finished install.
    /// </summary>
    public interface IPcGameWaypointPublisher
    {
        /// <summary>
        /// Publishes that <paramref name="packageName"/> was installed for the account; completes
        /// without publishing when the account is not signed in. Failures are logged, not thrown.
        /// </summary>
        Task PublishInstallEventToWaypointAsync(string packageName, Scoped<IAccountController> accountScope);
    }
}
