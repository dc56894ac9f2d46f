using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.UserData;

/// <summary>
/// Owns the emulator's per-user disk images, kept in the "userdata" folder of the user's local app data folder
/// (userdata.img, metadata.img, misc.img; the root file system is the environment's or aggregate.img of the
/// images folder). Its state (the image paths, the data set id, the device serial number and the wipe flags) is
/// stored, so a data set and its id outlive a restart; the stored state is loaded once the emulator can run.
/// </summary>
public sealed class UserDataModule : Module<EmulatorCompatible>, IUserDataModule
{
    private const string UserDataFolderName = "userdata";

    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IStatePersister _statePersister;
    private readonly MutableProtoObservable<UserDataModuleState> _state = new(new UserDataModuleState());
    private readonly Lazy<Task> _loaded;

    public UserDataModule(
        IBattlestarEnvironment battlestarEnvironment,
        IStatePersister statePersister,
        IKernel32NativeMethods kernel32NativeMethods)
    {
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        _statePersister = Require.NotNull(statePersister);
        _loaded = new Lazy<Task>(LoadStateAsync, LazyThreadSafetyMode.ExecutionAndPublication);
        UserDataController = new UserDataController(this, _state, Require.NotNull(kernel32NativeMethods));
        WhenActive().AsyncCall(_ => _loaded.Value);
    }

    /// <inheritdoc />
    public IStateObservable<UserDataModuleState> ObservableUserDataModuleState => _state.AsStateObservable;

    /// <inheritdoc />
    public IUserDataController UserDataController { get; }

    /// <inheritdoc />
    public string UserDataRootPath => Path.Combine(_battlestarEnvironment.LocalAppDataDir, UserDataFolderName);

    /// <inheritdoc />
    public long UserDataImgSizeBytes => UserDataConstants.DefaultUserDataImgSize;

    /// <summary>The emulator's root file system: the environment's when it names one, else the images folder's.</summary>
    internal string AggregateImgPath =>
        _battlestarEnvironment.EmulatorRootFileSystem ?? Path.Combine(_battlestarEnvironment.ImagesRootDir, "aggregate.img");

    /// <summary>Completes once the stored state is loaded (loading it on the first call).</summary>
    internal Task EnsureLoadedAsync() => _loaded.Value;

    private Task LoadStateAsync() =>
        _statePersister.LoadValueInto(_state, stored =>
        {
            // A preparation outcome is of the run that made it; a mark or request made before the load is kept.
            var current = _state.GetCurrentState();
            stored.ClearPreparation();
            stored.MarkedForDeletion |= current.MarkedForDeletion;
            stored.DataWipeRequested |= current.DataWipeRequested;
            if (string.IsNullOrEmpty(stored.AvdSerialNumber))
            {
                stored.AvdSerialNumber = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            }

            return stored;
        }, ModuleShutdownToken);
}
