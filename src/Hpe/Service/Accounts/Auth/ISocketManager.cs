using System;

namespace Google.Hpe.Service.Accounts.Auth {

// TestIt.IgnoreDependencyChecks
// This class exists to allow us to mock out localhost sockets for better
// unit tests.
public interface ISocketManager : IDisposable {

  /// <summary>
  /// Listens on localhost for an incoming request for a while. Only one address/port will be
  /// listened to. Once the callback has been called, no more callbacks will be made, and the socket
  /// will be closed.
  /// </summary>
  /// <param name="readCallback">The callback for when a message is read, or an error occurs.</param>
  /// <param name="timeoutAction">The callback for when listening runs past the timeout duration.</param>
  void ListenOnLocalhost(SocketManager.ReadCallback readCallback, Action timeoutAction);

  /// <summary>
  /// Extends the duration that this socket is listening for a socket from the current time.
  /// </summary>
  /// <returns>Whether the socket was still open, and if the duration could be extended.</returns>
  bool ExtendListenIfOpen();

  /// <summary>
  /// Gets the localhost url that this socket is listening on.
  /// </summary>
  /// <returns>Url of the localhost listener.</returns>
  string GetLocalhostUrl();
}

}
