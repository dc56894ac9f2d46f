using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Play.Games.Service.PcGameLibrary.Api.Session
{
    /// <summary>
    /// Gets the session token that a PC game (or its installer) is started with, for one account
    /// and package. Lives in the scope that hosts it.
    /// </summary>
    public interface ISessionTokenResolver : IScopeHosted
    {
        /// <summary>
        /// Requests the session token. An empty token comes with the launch result that explains
        /// why there is none.
        /// </summary>
        Task<SessionTokenResponse> GetSessionTokenAsync();

        /// <summary>
        /// Creates session token resolvers.
        /// </summary>
        public interface IFactory
        {
            /// <summary>
            /// A resolver for <paramref name="packageName"/> under the account of
            /// <paramref name="accountScope"/>, requesting the token for <paramref name="source"/>.
            /// </summary>
            ISessionTokenResolver Create(
                Scoped<IAccountController> accountScope, string packageName, SessionTokenSource source);
        }
    }
}
