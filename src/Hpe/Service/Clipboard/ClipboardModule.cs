/*
 * Keeps the Windows clipboard and the Android guest clipboard in step with each other while the
 * emulator controller is active. Once active, the observer subscribes to Android-originated update
 * requests and to Windows clipboard change events. It then follows guest connection status changes
 * until its token is cancelled, and the finally block removes both subscriptions. Text from
 * Android reaches Windows only while the emulator runs with a visible window. Windows text goes to
 * Android on a thread-pool task, and only while the status is Connected.
 * _lastAndroidClipboardContents, written under _mutex, holds the last text exchanged, so a Windows
 * change caused by an Android update is not sent back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Protobuf;

namespace Google.Hpe.Service.Clipboard {
  public class ClipboardModule : Module<EmulatorCompatible>, IClipboardModuleTestInterface {
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly object _mutex = new object();
    private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
    private readonly IClipboardOperations _clipboardOperations;
    private readonly IClipboardMonitor _clipboardMonitor;

    private Task _updateAndroidClipboardTask = Task.CompletedTask;
    private string _lastAndroidClipboardContents;
    private KiwiEmulatorState.Types.ConnectionStatus _pcsConnectionStatus;

    public ClipboardModule(
      IKiwiEmulatorModule kiwiEmulatorModule,
      IClipboardOperations clipboardOperations,
      IClipboardMonitor clipboardMonitor) {
      _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
      _clipboardOperations = Require.NotNull(clipboardOperations);
      _clipboardMonitor = Require.NotNull(clipboardMonitor);

      WhenActive(_kiwiEmulatorModule.Controller).AsyncCall(ObserveKiwiEmulatorStatesAndEventsAsync);
    }

    /// <summary>
    /// These members give tests the pending push task and the echo-suppression state, and let tests
    /// set the connection status directly.
    /// </summary>
    Task IClipboardModuleTestInterface.UpdateAndroidClipboardTask => _updateAndroidClipboardTask;
    string IClipboardModuleTestInterface.LastAndroidClipboardContents => _lastAndroidClipboardContents;
    KiwiEmulatorState.Types.ConnectionStatus IClipboardModuleTestInterface.PcsConnectionStatus {
      get => _pcsConnectionStatus;
      set => _pcsConnectionStatus = value;
    }

    private async Task ObserveKiwiEmulatorStatesAndEventsAsync(CancellationToken ct) {
      _log.Info($"Clipboard sharing is enabled.");
      _kiwiEmulatorModule.UpdateWindowsClipboardRequested += HandleUpdateWindowsClipboardRequested;

      await _clipboardMonitor.InitializeAsync();
      _clipboardMonitor.OnClipboardContentChanged += OnWindowsClipboardChanged;

      // Clearing this value makes sure that the first push after activation is not suppressed by
      // text recorded during an earlier activation.
      _lastAndroidClipboardContents = default(string);
      try {
        await foreach (var pcsConnectionStatus in _kiwiEmulatorModule.ObservableKiwiEmulatorState
          .AllChangesOfAsync(s => s.Guest, cancellationToken: ct)) {
          // Every status change starts a push. When connected, the push sends the current Windows
          // text. When not connected, it clears the last contents, so text that was sent before a
          // disconnect, say "abc", is not equal to null and is sent again after reconnecting.
          if (_pcsConnectionStatus != pcsConnectionStatus) {
            _pcsConnectionStatus = pcsConnectionStatus;
            // Each run replaces the stored task without awaiting the previous one, so overlapping
            // runs are serialized only by _mutex.
            _updateAndroidClipboardTask = Task.Run(UpdateAndroidClipboard);
          }
        }
      } finally {
        _kiwiEmulatorModule.UpdateWindowsClipboardRequested -= HandleUpdateWindowsClipboardRequested;
        _clipboardMonitor.OnClipboardContentChanged -= OnWindowsClipboardChanged;
      }
    }

    //
    // Android clipboard change event handler
    //

    private void HandleUpdateWindowsClipboardRequested(object sender, UpdateWindowsClipboardRequestArgs args) {
      if (!IsEmulatorWindowForeground()) {
        return;
      }

      // An absent payload yields null through the null-conditional operator, and the bytes are
      // decoded as UTF-8.
      var clipboardData = args.Request.ClipboardData?.ToStringUtf8();
      if (clipboardData == null) {
        _log.Warn($"Clipboard data is null. Ignoring Android clipboard change.");
        return;
      }

      UpdateWindowsClipboard(clipboardData);
    }

    private bool IsEmulatorWindowForeground() {
      var kiwiEmulatorState = _kiwiEmulatorModule.ObservableKiwiEmulatorState.GetCurrentState();
      if (kiwiEmulatorState?.IsRunning() != true) {
        _log.Info($"Emulator is not running. Ignoring Android clipboard change.");
        return false;
      }
      if (kiwiEmulatorState.WindowState?.IsVisible() != true) {
        _log.Info($"Emulator window is not foreground. Ignoring Android clipboard change.");
        return false;
      }
      return true;
    }

    private void UpdateWindowsClipboard(string clipboardData) {
      _log.Info($"Updating Windows clipboard.");
      // Recording the text under the same lock means the Windows change event that this write
      // triggers finds equal contents in UpdateAndroidClipboard and does not echo the text back.
      using (Lock.On(_mutex)) {
        _clipboardOperations.TrySetText(clipboardData);
        _lastAndroidClipboardContents = clipboardData;
      }
    }

    //
    // Windows clipboard change event handler
    //

    private void OnWindowsClipboardChanged(object sender, EventArgs e) {
      _log.Info($"Windows clipboard change detected.");
      _updateAndroidClipboardTask = Task.Run(UpdateAndroidClipboard);
    }

    private void UpdateAndroidClipboard() {
      using (Lock.On(_mutex)) {
        // Clearing the contents while disconnected forces the next connected push to resend, even
        // when the Windows text is unchanged.
        if (_pcsConnectionStatus != KiwiEmulatorState.Types.ConnectionStatus.Connected) {
          _log.Info($"PCS is not connected. Not updating Android clipboard.");
          _lastAndroidClipboardContents = null;
          return;
        }

        if (_clipboardOperations.TryGetText(out var clipboardData)) {
          // This equality check is the echo suppression: text that just came from Android, or that
          // was already sent, is not pushed again.
          if (clipboardData == _lastAndroidClipboardContents) {
            _log.Info(
              $"Windows clipboard is the same as Android. Not updating Android clipboard.");
            return;
          }
          // The returned task is not awaited, so the lock is released without waiting for the
          // guest request, and the text is recorded as sent straight away.
          UpdateAndroidClipboardAsync(MimeType.TextPlain, clipboardData);
          _lastAndroidClipboardContents = clipboardData;
        }
      }
    }

    private async Task UpdateAndroidClipboardAsync(MimeType mimeType, string clipboardData) {
      _log.Info($"Updating Android clipboard with MIME type {mimeType}.");
      await _kiwiEmulatorModule.RequestController.UpdateAndroidClipboardAsync(new UpdateAndroidClipboardRequest {
        MimeType = mimeType,
        ClipboardData = ByteString.CopyFromUtf8(clipboardData),
      });
    }
  }
}
