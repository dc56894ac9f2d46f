using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.AppLibrary {

  /// <summary>
  /// An interface for calling SystemStateManager in Google.Play.Games.Service assembly.
  /// </summary>
  public interface IAppLibrarySystemState {

    /// <summary>
    /// Whether this user is offline or not.
    /// </summary>
    bool IsOffline();

    /// <summary>
    /// Gets the current system state of the host.
    /// </summary>
    HostSystemStateWrapper.Types.HostSystemState GetHostSystemState();

    /// <summary>
    ///  Gets the connectivity status for the Network Interface Check (NIC).
    /// </summary>
    PcsSystemHealthReport.Types.Connectivity GetNetworkInterfaceCheckConnectivity();

    /// <summary>
    /// Gets the connectivity status of the Internet Health Check (IHC).
    /// </summary>
    PcsSystemHealthReport.Types.Connectivity GetInternetHealthCheckConnectivity();
  }
}
