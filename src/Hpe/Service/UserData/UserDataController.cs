using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.UserData;

/// <summary>
/// Prepares and deletes the user data image of <see cref="UserDataModule"/>. A prepare makes the folder and, when
/// the image is missing, a new sparse image with a new data set id; an image marked for deletion is deleted by the
/// next clean-up (or, failing that, before the next prepare), which ends its data set.
/// </summary>
public sealed class UserDataController : IUserDataController
{
    private const string UserDataImgFileName = "userdata.img";
    private const string MetadataImgFileName = "metadata.img";
    private const string MiscImgFileName = "misc.img";
    private const long MetadataImgSize = 16L * 1024 * 1024;
    private const long MiscImgSize = 1024L * 1024;

    // FSCTL_SET_SPARSE; without it NTFS allocates the whole image at once.
    private const uint FsctlSetSparse = 0x000900C4;

    // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL as HRESULTs.
    private const int DiskFullHResult = unchecked((int)0x80070070);
    private const int HandleDiskFullHResult = unchecked((int)0x80070027);

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly UserDataModule _module;
    private readonly MutableProtoObservable<UserDataModuleState> _state;
    private readonly IKernel32NativeMethods _kernel32NativeMethods;
    private readonly SemaphoreSlim _imageLock = new(1, 1);

    internal UserDataController(
        UserDataModule module,
        MutableProtoObservable<UserDataModuleState> state,
        IKernel32NativeMethods kernel32NativeMethods)
    {
        _module = module;
        _state = state;
        _kernel32NativeMethods = kernel32NativeMethods;
    }

    /// <inheritdoc />
    public string GetUserDataSetId()
    {
        var id = _state.GetCurrentState().UserDataSetId;
        return string.IsNullOrEmpty(id) ? null! : id;
    }

    /// <summary>
    /// Makes the user data folder and, when missing, a sparse image of <paramref name="userDataPartitionSizeBytes"/>
    /// bytes (<see cref="IUserDataModule.UserDataImgSizeBytes"/> when not positive) with a new data set id; the
    /// state ends ready or with the error.
    /// </summary>
    /// <returns>True when a new image was made (the caller keeps it as "newly created").</returns>
    public async Task<bool> PrepareAsync(long userDataPartitionSizeBytes)
    {
        await _module.EnsureLoadedAsync().ConfigureAwait(false);
        await _imageLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_state.GetCurrentState().MarkedForDeletion)
            {
                DeleteMarkedImage();
            }

            _state.Mutate(state =>
            {
                state.PreparingUserData = new UserDataModuleState.Types.PreparingUserData();
                return true;
            });

            var rootPath = _module.UserDataRootPath;
            var userdataImgPath = Path.Combine(rootPath, UserDataImgFileName);
            var size = userDataPartitionSizeBytes > 0 ? userDataPartitionSizeBytes : _module.UserDataImgSizeBytes;
            var (created, error) = await Task.Run(() => CreateImageIfMissing(rootPath, userdataImgPath, size))
                .ConfigureAwait(false);
            // The metadata and misc partitions the emulator's disks name beside it are made with it.
            foreach (var (name, partitionSize) in new[] { (MetadataImgFileName, MetadataImgSize), (MiscImgFileName, MiscImgSize) })
            {
                error ??= (await Task.Run(() => CreateImageIfMissing(rootPath, Path.Combine(rootPath, name), partitionSize))
                    .ConfigureAwait(false)).Error;
            }
            var aggregateImgPath = _module.AggregateImgPath;

            _state.Mutate(state =>
            {
                state.UserdataImgPath = userdataImgPath;
                state.MetadataImgPath = Path.Combine(rootPath, MetadataImgFileName);
                state.MiscImgPath = Path.Combine(rootPath, MiscImgFileName);
                state.AggregateImgPath = aggregateImgPath;
                if (error != null)
                {
                    state.UserDataError = error;
                    return true;
                }

                // An image found without a known id (its state was lost) starts a data set of its own.
                if (created || string.IsNullOrEmpty(state.UserDataSetId))
                {
                    state.UserDataSetId = Guid.NewGuid().ToString();
                }

                state.UserDataReady = new UserDataModuleState.Types.UserDataReady();
                return true;
            });

            return created;
        }
        finally
        {
            _imageLock.Release();
        }
    }

    /// <inheritdoc />
    public void MarkForDeletion()
    {
        _log.Info($"user data image marked for deletion");
        _state.Mutate(state =>
        {
            if (state.MarkedForDeletion)
            {
                return false;
            }

            state.MarkedForDeletion = true;
            return true;
        });
    }

    /// <summary>
    /// Deletes the user data image when it is marked for deletion; otherwise does nothing. An image that can't be
    /// deleted yet (still open) stays marked.
    /// </summary>
    public async Task CleanUpAsync()
    {
        await _module.EnsureLoadedAsync().ConfigureAwait(false);
        await _imageLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_state.GetCurrentState().MarkedForDeletion)
            {
                await Task.Run(DeleteMarkedImage).ConfigureAwait(false);
            }
        }
        finally
        {
            _imageLock.Release();
        }
    }

    /// <summary>Sets <see cref="UserDataModuleState.DataWipeRequested"/>; a deleted image clears it.</summary>
    public void SetDataWipeRequestedFlag(bool wipeRequested)
    {
        _state.Mutate(state =>
        {
            if (state.DataWipeRequested == wipeRequested)
            {
                return false;
            }

            state.DataWipeRequested = wipeRequested;
            return true;
        });
    }

    private void DeleteMarkedImage()
    {
        var userdataImgPath = Path.Combine(_module.UserDataRootPath, UserDataImgFileName);
        try
        {
            // A missing image (or folder) counts as deleted.
            if (File.Exists(userdataImgPath))
            {
                File.Delete(userdataImgPath);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"could not delete the user data image {userdataImgPath}, it stays marked: {e}");
            return;
        }

        _log.Info($"deleted the user data image {userdataImgPath}");
        _state.Mutate(state =>
        {
            state.MarkedForDeletion = false;
            state.DataWipeRequested = false;
            state.UserDataSetId = "";
            state.ClearPreparation();
            return true;
        });
    }

    private (bool Created, UserDataError? Error) CreateImageIfMissing(string rootPath, string imgPath, long size)
    {
        try
        {
            Directory.CreateDirectory(rootPath);
            if (File.Exists(imgPath))
            {
                return (false, null);
            }

            using (var stream = new FileStream(imgPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                try
                {
                    if (OperatingSystem.IsWindows() && !MarkSparse(stream))
                    {
                        _log.Error($"could not mark {imgPath} as sparse: error {Marshal.GetLastWin32Error()}");
                        stream.Dispose();
                        File.Delete(imgPath);
                        return (false, Error(UserDataError.Types.ErrorType.FileSparse));
                    }

                    // Other systems' file systems leave the unwritten part of a file unallocated by themselves.
                    stream.SetLength(size);
                }
                catch
                {
                    stream.Dispose();
                    File.Delete(imgPath);
                    throw;
                }
            }

            _log.Info($"created the user data image {imgPath} of {size} bytes");
            return (true, null);
        }
        catch (IOException e) when (e.HResult is DiskFullHResult or HandleDiskFullHResult)
        {
            _log.Error($"no disk space for the user data image {imgPath}: {e}");
            return (false, Error(UserDataError.Types.ErrorType.DiskSpace));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Error($"could not prepare the user data image {imgPath}: {e}");
            return (false, Error(UserDataError.Types.ErrorType.Unspecified));
        }
    }

    private bool MarkSparse(FileStream stream)
    {
        uint bytesReturned = 0;
        return _kernel32NativeMethods.DeviceIoControl(
            stream.SafeFileHandle.DangerousGetHandle(), FsctlSetSparse, IntPtr.Zero, 0, IntPtr.Zero, 0,
            ref bytesReturned, IntPtr.Zero);
    }

    private static UserDataError Error(UserDataError.Types.ErrorType errorType) => new() { ErrorType = errorType };
}
