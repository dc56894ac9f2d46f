using Google.Hpe.Scoping;

namespace Google.Play.Games.Service.Identity.Api;

/// <summary>
/// The connection to the external accounts manager (the desktop identity service), which keeps
/// the accounts the service is signed in with.
/// </summary>
public interface IIdentityModule
{
    /// <summary>
    /// Active while the identity service can be reached.
    /// </summary>
    Scoped<IIdentityController> IdentityController { get; }
}
