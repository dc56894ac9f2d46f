using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserData;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.UserData;

[Collection(ProgramStages.Name)]
public class UserDataModuleTests
{
    private const long ImageSize = 1 << 20;

    [Fact]
    public async Task AMarkedDataSetIsDeletedByCleanUpAndANewOneIsPreparedNextTime_AndTheDataSetOutlivesARestart()
    {
        // The machine's install and its folders, and Windows marking the image file sparse.
        var machine = EmulatorVmStandIn.Installation.Of(HostStandIn.Of<IBattlestarEnvironment>());
        void Host(IServiceCollection services)
        {
            services.AddSingleton(machine);
            services.AddSingleton(Stand.Of<IKernel32NativeMethods>(("DeviceIoControl", _ => true)));
        }
        await ProgramStages.ActivateAllAsync();
        await using var provider = BssServiceProviderTests.Create(Host);
        var module = provider.GetService<IUserDataModule>();
        var controller = module.UserDataController;

        Assert.True(await controller.PrepareAsync(ImageSize));
        var state = module.ObservableUserDataModuleState.GetCurrentState();
        Assert.NotNull(state.UserDataReady);
        Assert.Equal(ImageSize, new FileInfo(state.UserdataImgPath).Length);
        var firstId = controller.GetUserDataSetId();
        Assert.False(string.IsNullOrEmpty(firstId));

        // Unmarked, a clean-up keeps the image and the next prepare reuses it.
        await controller.CleanUpAsync();
        Assert.False(await controller.PrepareAsync(ImageSize));
        Assert.Equal(firstId, controller.GetUserDataSetId());

        controller.SetDataWipeRequestedFlag(true);
        controller.MarkForDeletion();
        await controller.CleanUpAsync();
        Assert.False(File.Exists(state.UserdataImgPath));
        Assert.Null(controller.GetUserDataSetId());
        Assert.False(module.ObservableUserDataModuleState.GetCurrentState().DataWipeRequested);

        Assert.True(await controller.PrepareAsync(ImageSize));
        var secondId = controller.GetUserDataSetId();
        Assert.NotEqual(firstId, secondId);
        var serial = module.ObservableUserDataModuleState.GetCurrentState().AvdSerialNumber;
        Assert.False(string.IsNullOrEmpty(serial));

        // After a restart on the same machine the stored data set is found again, with its id and serial number.
        await provider.GetService<IStatePersister>().FinalizePersistenceAsync();
        await using var restarted = BssServiceProviderTests.Create(Host);
        var again = restarted.GetService<IUserDataModule>();
        Assert.False(await again.UserDataController.PrepareAsync(ImageSize));
        Assert.Equal(secondId, again.UserDataController.GetUserDataSetId());
        Assert.Equal(serial, again.ObservableUserDataModuleState.GetCurrentState().AvdSerialNumber);
    }
}
