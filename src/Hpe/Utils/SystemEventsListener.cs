using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// <see cref="ISystemEventsListener"/> over <see cref="SystemEvents"/> (power mode and session
    /// switch notifications) and <see cref="NetworkChange"/>.
    /// </summary>
    public sealed class SystemEventsListener : ISystemEventsListener, IDisposable
    {
        private readonly object _mutex = new object();
        private TaskCompletionSource? _networkAvailable;

        public SystemEventsListener()
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        public event Action<SuspendResumeEvent>? SuspendResumeObserved;

        public event Action<LockUnlockScreenEvent>? LockUnlockScreenObserved;

        public bool IsNetworkAvailable() => NetworkInterface.GetIsNetworkAvailable();

        public Task WaitForNetworkAvailableAsync(CancellationToken cancellationToken)
        {
            Task networkAvailable;
            using (Lock.On(_mutex))
            {
                // Checked under the lock, so a change reported right after the check completes
                // the task handed out here.
                if (IsNetworkAvailable())
                {
                    return Task.CompletedTask;
                }

                _networkAvailable ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                networkAvailable = _networkAvailable.Task;
            }

            return networkAvailable.WaitAsync(cancellationToken);
        }

        public void Dispose()
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            SuspendResumeObserved?.Invoke(e.Mode switch
            {
                PowerModes.Suspend => SuspendResumeEvent.Suspend,
                PowerModes.Resume => SuspendResumeEvent.Resume,
                _ => SuspendResumeEvent.Unknown,
            });
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            LockUnlockScreenObserved?.Invoke(e.Reason switch
            {
                SessionSwitchReason.SessionLock => LockUnlockScreenEvent.Locked,
                SessionSwitchReason.SessionUnlock => LockUnlockScreenEvent.Unlocked,
                _ => LockUnlockScreenEvent.Unknown,
            });
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                return;
            }

            TaskCompletionSource? networkAvailable;
            using (Lock.On(_mutex))
            {
                networkAvailable = _networkAvailable;
                _networkAvailable = null;
            }

            networkAvailable?.TrySetResult();
        }
    }
}
