using System.Reflection;
using Google.Hpe.Service.UserData;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Xunit;

namespace Google.Hpe.Service.Tests.UserData;

public class UserDataModuleTests
{
    private const long ImageSize = 1 << 20;

    [Fact]
    public async Task AMarkedDataSetIsDeletedByCleanUpAndANewOneIsPreparedNextTime_AndTheDataSetOutlivesARestart()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var environment = Host.Of<IBattlestarEnvironment>(folder);
        var kernel32 = Host.Of<IKernel32NativeMethods>(folder);
        var dataStore = new DataStore(folder);
        var persister = new StatePersister(dataStore);
        var module = new UserDataModule(environment, persister, kernel32);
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

        // After a restart the stored data set is found again, with its id and serial number.
        await persister.FinalizePersistenceAsync();
        var restarted = new UserDataModule(environment, new StatePersister(dataStore), kernel32);
        Assert.False(await restarted.UserDataController.PrepareAsync(ImageSize));
        Assert.Equal(secondId, restarted.UserDataController.GetUserDataSetId());
        Assert.Equal(serial, restarted.ObservableUserDataModuleState.GetCurrentState().AvdSerialNumber);
    }

    /// <summary>The machine's folders (one temporary folder, no root file system of its own) and kernel32.</summary>
    public class Host : DispatchProxy
    {
        private string _folder = "";

        public static T Of<T>(string folder) where T : class
        {
            var proxy = DispatchProxy.Create<T, Host>();
            ((Host)(object)proxy)._folder = folder;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            "get_" + nameof(IBattlestarEnvironment.LocalAppDataDir) or "get_" + nameof(IBattlestarEnvironment.ImagesRootDir) => _folder,
            "get_" + nameof(IBattlestarEnvironment.EmulatorRootFileSystem) => null,
            nameof(IKernel32NativeMethods.DeviceIoControl) => true,
            _ => throw new NotSupportedException(targetMethod?.Name),
        };
    }
}
