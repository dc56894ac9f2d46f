using System.Reflection;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppLibrary.AndroidAppScopes;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.Phenotype;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class AndroidAppInstallingScopeTests
{
    /// <summary>The Android user in the VM, ready at once: keeps the install requests it is sent.</summary>
    public class AndroidUserInTheVm : DispatchProxy
    {
        public List<InstallGameRequest> Installs { get; } = new();

        private TestScope? _vm;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(IAndroidUserController.EnsureAndroidUserReady) => (_vm ??= TestScope.CreateActive()).WhenActive()
                .JustProvide((IAndroidUserReadyController)(object)this),
            "get_" + nameof(IAndroidUserController.Email) => "player@example.com",
            nameof(IAndroidUserReadyController.InstallAsync) => Install((InstallGameRequest)args![0]!),
            _ => throw new NotSupportedException(targetMethod?.Name),
        };

        private Task<bool> Install(InstallGameRequest request)
        {
            Installs.Add(request);
            return Task.FromResult(true);
        }
    }

    /// <summary>A user-facing Android user controller that is also the ready one (one proxy for both).</summary>
    public interface IAndroidUser : IAndroidUserController, IAndroidUserReadyController
    {
    }

    [Fact]
    public async Task AFreshInstallRequestFromTheLibraryIsSentToTheAndroidUserInTheVm()
    {
        await using var provider = BssServiceProviderTests.Create();
        var user = DispatchProxy.Create<IAndroidUser, AndroidUserInTheVm>();
        var request = new InstallGameRequest { PackageName = "com.example.game" };
        // The state the library gives a fresh request from the client's install handler.
        var install = new MutableProtoObservable<UserInitiatedInstall>(new UserInitiatedInstall
        {
            Status = UserInitiatedInstall.Types.Status.InstallRequested,
            Request = request,
        });
        var scope = provider.GetService<IAndroidAppSubscopeFactory.IInstallingScopeFactory>().Create(
            request.PackageName, install, CallRecorder.Of<IAppInstallationPulseMonitor>(),
            CallRecorder.Of<IAppLibraryRecorderWrapper>(), user,
            new MutableObservable<AndroidUsersState.Types.AndroidUser?>(),
            new PhenotypeFlagsController(new PhenotypeFlagsOverrides(new PhenotypeFlagsOverridesReader(), null,
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()))));
        scope.Start();

        Assert.True(await scope.InstallAsync(request, AttemptEventSourceWrapper.Types.AttemptEventSource.User)
            .WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(request, Assert.Single(((AndroidUserInTheVm)(object)user).Installs));
        Assert.Equal(UserInitiatedInstall.Types.Status.RequestedForInstall, install.GetCurrentState().Status);
    }
}
