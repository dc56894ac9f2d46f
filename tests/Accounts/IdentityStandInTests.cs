using Google.Play.Games.Service.Identity;
using Google.Play.Games.Service.Identity.Api;
using Xunit;

namespace Google.Hpe.Service.Tests.Accounts;

/// <summary>
/// The identity service stand-in fails every request the way the callers handle: with an IdentityException.
/// </summary>
public class IdentityStandInTests
{
    [Fact]
    public async Task EveryIdentityRequestFailsAsUnavailable()
    {
        IIdentityController controller = new UnavailableIdentityModule.UnavailableIdentityController();
        var requests = new Func<Task>[]
        {
            () => controller.ListAccountsAsync(CancellationToken.None),
            () => controller.AddExternalAccountAsync("refresh", CancellationToken.None),
            () => controller.RemoveAccountAsync("id", CancellationToken.None),
            () => controller.SetDefaultAccountAsync("id", CancellationToken.None),
        };
        foreach (var request in requests)
        {
            var e = await Assert.ThrowsAsync<IdentityException>(request);
            Assert.Equal(IdentityErrorCode.EM_ERROR_UNAVAILABLE, e.ErrorCode);
        }
    }
}
