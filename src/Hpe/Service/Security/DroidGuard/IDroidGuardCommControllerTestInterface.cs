using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Security.DroidGuard;

/// <summary>
/// Interface to allow for easier testing of <see cref="IDroidGuardCommController" />.
/// </summary>
internal interface IDroidGuardCommControllerTestInterface : IDroidGuardCommController
{
    /// <summary>
    /// Creates a new connection and waits for a packet.
    /// </summary>
    public Task CreateNewWaitingConnectionAsync(CancellationToken cancellationToken);

    /// <summary>Maximum time to wait for connection beyond which the connection is terminated.</summary>
    TimeSpan ConnectionTimeoutDuration { get; set; }

    /// <summary>Initial delay between retry attempts for creating an asynchronous connection.</summary>
    TimeSpan InitialConnectionRetryDelay { get; }

    /// <summary>Number of attempts to retry waiting for the connection.</summary>
    int WaitingConnectionsRetryAttempts { get; }
}
