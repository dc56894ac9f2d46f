namespace Google.Hpe.Service.AndroidUsers {

  using Google.Play.Games.Service.Emulator.API;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// An interface for removing Android users from the Android guest.
  /// </summary>
  internal interface IAndroidUserRemover {

    /// <summary>
    /// For the guest Android user with the given user ID, removes the user from the Android guest,
    /// deletes all of its internal storage, and makes its user ID eligible for resuse by Android
    /// users that the user creates thereafter.
    /// This method's task conveys success even if the specified Android user does not exist.
    /// </summary>
    /// <param name="userId">The user ID of the Android user to be removed.</param>
    /// <param name="emulatorAndroidUserRequestsController">The emulator's Android user requests
    /// controller.</param>
    /// <param name="cancellationToken">
    /// The token used to observe cancellation requests. A cancellation request is honored
    /// on a best-effort basis. If a cancellation request is canceled before this method has been
    /// called, then the cancellation request will have no effect upon execution of this method.
    /// </param>
    /// <returns>
    /// A task that conveys success if and only if the Android user with the specified user ID is
    /// confirmed to be removed from Android and have no internal storage after the completion of
    /// this method.
    /// </returns>
    Task<bool> RemoveAndroidUserAsync(
        int userId,
        IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
        CancellationToken cancellationToken);
  }
}
