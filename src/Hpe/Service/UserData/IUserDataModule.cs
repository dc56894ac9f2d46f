namespace Google.Hpe.Service.UserData;

using Google.Play.Games.Observables;

/// <summary>
/// Represents the UserData Module for the game service
/// </summary>
public interface IUserDataModule
{
    /// <summary>
    /// An observable of the user data module state.
    /// </summary>
    /// <returns>The user data module state observers.</returns>
    IStateObservable<UserDataModuleState> ObservableUserDataModuleState { get; }

    /// <summary>
    /// The UserDataController is used to Prepare and Clean-up the UserData that we use for
    /// this session.
    /// </summary>
    /// <returns>The user data controller.</returns>
    IUserDataController UserDataController { get; }

    /// <summary>
    /// Gets the path to the root directory of the user data.
    /// </summary>
    string UserDataRootPath { get; }

    /// <summary>
    /// Gets the maximum size of the user data image, in bytes.
    /// </summary>
    long UserDataImgSizeBytes { get; }
}
