using Google.Hpe.Scoping;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Google.Hpe.Service.Adb {
/// <summary>
/// API for controlling the ADB connection.
/// </summary>
public interface IAdbController {
  /// <summary>
  /// Requests a trace of the instance from the guest.
  /// </summary>
  /// <param name="onExited">A function to be called when the trace has been pulled off the guest.</param>
  void GatherPerformanceTrace(Action onExited = null);

  /// <summary>
  /// Connects to the guest via ADB.
  /// </summary>
  /// <exception cref="AdbCommandException">Thrown when a command fails due to some error (e.g.
  /// unable to connect).</exception>
  void Connect();

  /// <summary>
  /// Disconnects from the guest via ADB.
  /// </summary>
  void Disconnect();

  /// <summary>
  /// Runs a single ADB command.
  /// </summary>
  /// <remarks>The response is saved into the <see cref="AdbResponse"/> object.</remarks>
  /// <param name="commandArgs">The arguments to append afte the "adb" portion of the command.</param>
  /// <param name="cancellationToken">A cancelation token that can be used to cancel ahead of the timeout.</param>
  /// <param name="timeout">An ADB timeout to give the command. If exceeded, the command is treated as failure.</param>
  /// <exception cref="AdbCommandException">Thrown when a command fails due to some error (e.g.
  /// unable to connect).</exception>
  Task<AdbResponse> RunAdbCommandAsync(string commandArgs, CancellationToken cancellationToken, TimeSpan timeout);
}

/// <summary>
/// The values match process exit codes: zero for success and one for failure.
/// </summary>
public enum AdbExitCode {
  ExitSuccess = 0,
  ExitFailure = 1
}

/// <summary>
/// This is a mutable struct, so assignment copies it, and changing a copy leaves the original
/// untouched.
/// </summary>
public struct AdbResponse {
  public string StdOut;
  public string StdErr;
  /// <summary>
  /// ExitSuccess is zero, so a default AdbResponse reports success with null output strings.
  /// </summary>
  public AdbExitCode ExitCode;
}

}
