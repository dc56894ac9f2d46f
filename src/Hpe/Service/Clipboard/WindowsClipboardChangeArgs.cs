/*
 * Carries Windows clipboard text as event data, passing it through Require.NotNull before storing
 * it.
 */
using System;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Clipboard {
  public class WindowsClipboardChangeArgs : EventArgs{
    public WindowsClipboardChangeArgs(string clipboardData) {
      ClipboardData = Require.NotNull(clipboardData);
    }

    public string ClipboardData { get; }
  }
}
