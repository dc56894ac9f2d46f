namespace Google.Hpe.Service.UserData;

using System.Threading.Tasks;

/// <summary>
/// Provides capability to initialize and delete user data image
/// </summary>
public interface IUserDataController
{
    /// <summary>
    /// Returns the id of the current user data image.
    /// This is used for methods such as UploadSessionActivity which uploads logs associated with this UserData.
    /// </summary>
    /// <returns>null if the current id has yet to be determined.</returns>
    string GetUserDataSetId();

    /// <summary>
    /// Ensures user data image is available.
    /// </summary>
    /// <param name="userDataPartitionSizeBytes">
    /// This argument has been deprecated
    /// </param>
    /// <returns>True if user data was prepared successfully</returns>
    Task<bool> PrepareAsync(long userDataPartitionSizeBytes);

    /// <summary>
    /// Call this function to prep user data image to be deleted on next CleanUpAsync
    /// Ex: When switching between experiment groups, the graphics stack across groups may be
    /// incompatible so we want to start fresh with a clean user data image
    /// </summary>
    void MarkForDeletion();

    /// <summary>
    /// Deletes user data image
    /// </summary>
    Task CleanUpAsync();

    /// <summary>
    /// Updates the specified <paramref name="wipeRequested"/> flags in user data controller's
    /// <see cref="UserDataModuleState"/>.
    /// </summary>
    /// <param name="wipeRequested">Value to assign to <see cref="UserDataModuleState.DiffDataWipePerformed"/>.
    /// </param>
    void SetDataWipeRequestedFlag(bool wipeRequested);
}
