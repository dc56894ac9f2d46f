using System.Reflection;
using System.Runtime.CompilerServices;
using Google.Hpe.Service.SelfUpdate;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.OmahaUpdate;
using Google.Play.Games.Service.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace Google.Hpe.Service.Tests.SelfUpdate;

public class SelfUpdateStatusTests
{
    /// <summary>The updater: a check that reports it is checking, and goes on until the test ends it.</summary>
    private sealed class CheckingUpdater : IOmahaUpdateService
    {
        public TaskCompletionSource Checking { get; } = new();

        public async IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(InstallVariant variant,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            yield return new OmahaUpdateState { UpdateStatus = OmahaUpdateStatus.CheckingForUpdate };
            Checking.TrySetResult();
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }

        public IAsyncEnumerable<OmahaUpdateState> UpdateAsync(string version, InstallVariant variant, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public async IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(InstallVariant variant,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            yield break;
        }

        public Task<int> EnableAutoUpdateAsync(bool enabled, CancellationToken cancellationToken) => Task.FromResult(0);
    }

    /// <summary>
    /// An install the updater manages (it has an app id), not side by side, with nothing staged; the rest as the host
    /// stand-in.
    /// </summary>
    public class UpdaterManagedInstall : DispatchProxy
    {
        private readonly IBattlestarEnvironment _host = HostStandIn.Of<IBattlestarEnvironment>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            "get_" + nameof(IBattlestarEnvironment.OmahaAppId) => "{app}",
            nameof(IBattlestarEnvironment.GetCurrentVariant) => InstallVariant.PublicGa,
            nameof(IBattlestarEnvironment.GetStagedVersion) => "",
            nameof(IBattlestarEnvironment.GetCurrentApValue) => null,
            "get_" + nameof(IBattlestarEnvironment.IsInstalledInSxsuMode) => false,
            _ => targetMethod!.Invoke(_host, args),
        };
    }

    [Fact]
    public async Task TheAboutBoxStatusOfACheckInProgressSaysItIsChecking()
    {
        var updater = new CheckingUpdater();
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.RemoveAll<IBattlestarEnvironment>();
            services.AddSingleton(DispatchProxy.Create<IBattlestarEnvironment, UpdaterManagedInstall>());
            services.RemoveAll<IOmahaUpdateService>();
            services.AddSingleton<IOmahaUpdateService>(updater);
        });
        var module = provider.GetService<ISelfUpdateModule>();

        // The about box's "Check for update" button, then its status label's text. The module may be busy a moment
        // (the stages, which another test starts, start it too): the user asks again until the check runs.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!updater.Checking.Task.IsCompleted)
        {
            timeout.Token.ThrowIfCancellationRequested();
            module.SelfUpdateController.CheckForUpdate();
            await Task.WhenAny(updater.Checking.Task, Task.Delay(100, timeout.Token));
        }

        Assert.Equal(StringResources.SelfUpdateCheckingForUpdate, module.ObservableSelfUpdateState.GetCurrentState().GetStatusText());
        Assert.NotEmpty(StringResources.SelfUpdateCheckingForUpdate);
    }
}
