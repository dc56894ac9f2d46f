/*
 * Watches the Windows clipboard through a message-only window created on the main-thread
 * dispatcher, and raises OnClipboardContentChanged for each WM_CLIPBOARDUPDATE message.
 * InitializeAsync must run before any events arrive, and later calls keep the existing window.
 * Dispose removes the listener and the hook and disposes the window, all on the dispatcher thread.
 */
using System;
using System.Windows.Interop;
using System.Windows.Threading;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using System.Threading.Tasks;
using System.Threading;

namespace Google.Hpe.Service.Clipboard {
  public sealed class ClipboardMonitor : IClipboardMonitor, IDisposable {
    public event EventHandler OnClipboardContentChanged;

    private readonly Dispatcher _mainThreadDispatcher;
    private readonly IUser32NativeMethods _user32NativeMethods;
    private HwndSource _hwndSource;

    public ClipboardMonitor(Dispatcher mainThreadDispatcher, IUser32NativeMethods user32NativeMethods) {
      _mainThreadDispatcher = Require.NotNull(mainThreadDispatcher);
      _user32NativeMethods = Require.NotNull(user32NativeMethods);
    }

    async Task IClipboardMonitor.InitializeAsync() {
      await _mainThreadDispatcher.InvokeAsync(
        () => {
          if (_hwndSource != null) {
            return; // Already initialized.
          }
          // The HWND_MESSAGE parent makes this a zero-sized, message-only window, which receives
          // clipboard notifications without being shown.
          _hwndSource = new HwndSource(0, 0, 0, 0, 0, 0, 0, null, NativeTypes.HWND_MESSAGE);
          _hwndSource.AddHook(WndProc);
          _user32NativeMethods.AddClipboardFormatListener(_hwndSource.Handle);
        });
    }

    public void Dispose() {
      // atomic swap 
      var localHwndSource = Interlocked.Exchange(ref _hwndSource, null);
      if (localHwndSource != null) {
        _mainThreadDispatcher.Invoke(() => {
          _user32NativeMethods.RemoveClipboardFormatListener(localHwndSource.Handle);
          localHwndSource.RemoveHook(WndProc);
          localHwndSource.Dispose();
        });
      }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
      const int WM_CLIPBOARDUPDATE = 0x031D;
      switch (msg) {
        case WM_CLIPBOARDUPDATE:
          handled = true;
          // The event is raised on the dispatcher thread, so handlers should hand long work to
          // another thread.
          OnClipboardContentChanged.TryInvoke(this);
          break;
        default:
          break;
      }
      return IntPtr.Zero;
    }
  }
}
