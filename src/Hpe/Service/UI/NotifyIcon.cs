using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;

namespace Google.Hpe.Service.UI {
   /// <summary>
   /// The native tray icon in the system tray. Uses normal Shell_Notify semantics where the lifetime
   /// of the application determines the lifetime of the icon (and not anything like the lifetime
   /// of a particular window.)
   /// </summary>
   public class NotifyIcon : Component, INotifyIcon {
      /// <summary>
      /// Raised after a mouse button is double-clicked over the tray icon. Unlike other WPF-style
      /// event handlers, this one uses normal Events semantics, so that this event isn't always
      /// allocated with every instance of this class.
      /// </summary>
      public event RoutedEventHandler DoubleClick {
         add => Events.AddHandler(_eventDoubleClick, value);
         remove => Events.RemoveHandler(_eventDoubleClick, value);
      }

      /// <summary>
      /// Private message number that the shell posts back to the hidden window for mouse events on
      /// the icon; the mouse event itself arrives in lParam.
      /// </summary>
      private const NativeTypes.WindowMessage CustomTrayMouseMessage = (NativeTypes.WindowMessage)0x800;

      private static readonly object _eventDoubleClick = new object();

      /// <summary>
      /// Shared across instances so each icon gets a distinct uID for the same process; the
      /// increment is not locked, so icons are expected to be created on one thread.
      /// </summary>
      private static int _nextId;

      private readonly int _id;
      private readonly IntPtr _windowHandle;
      private readonly System.Windows.Controls.ContextMenu _contextMenu;
      private readonly IUser32NativeMethods _user32NativeMethods;
      private readonly IShell32NativeMethods _shell32NativeMethods;

      // protects the tray icon updates against re-entry from WindowProc
      private readonly object _syncObj = new object();

      private bool _added;

      // controls whether the icon is shown in the tray or not
      private bool _visible;

      // backing store for Icon property
      private System.Drawing.Icon _icon;

      // backing store for Text property
      private string _text = "";

      // set when a theme change is a captured from WM_THEMECHANGED
      private bool _themeChanged;

      public System.Drawing.Icon Icon {
         get => _icon;
         set {
            if (_icon == value) {
               return;
            }
            _icon = value;
            UpdateIcon(_visible);
         }
      }

      public string Text {
         get => _text;
         set {
            if (value == null) {
               _text = "";
            } else if (value.Length >= 64) {
               // The limit keeps the tip within the fixed-size tooltip buffer of NOTIFYICONDATA
               // with room for the terminator, so 63 characters is the longest accepted.
               throw new ArgumentOutOfRangeException("Text", value, "Tray icon text too long");
            } else if (!value.Equals(_text)) {
               _text = value;
               // Before the icon is added there is nothing to modify; the new text is picked up
               // when it is first added.
               if (_added) {
                  UpdateIcon(showIconInTray: true);
               }
            }
         }
      }

      public bool Visible {
         get => _visible;
         set {
            if (_visible == value) {
               return;
            }
            _visible = value;
            UpdateIcon(value);
         }
      }

      public NotifyIcon(System.Windows.Controls.ContextMenu contextMenu,
                        IUser32NativeMethods user32NativeMethods,
                        IShell32NativeMethods shell32NativeMethods) {
         _contextMenu = Require.NotNull(contextMenu);
         _user32NativeMethods = Require.NotNull(user32NativeMethods);
         _shell32NativeMethods = Require.NotNull(shell32NativeMethods);

         // An unshown window exists only to own a handle that receives tray callback messages; its
         // lifetime bounds the icon's.
         var window = new Window();
         _windowHandle = new WindowInteropHelper(window).EnsureHandle();
         HwndSource.FromHwnd(_windowHandle)?.AddHook(WindowProc);
         _id = ++_nextId;
      }

      private void OnDoubleClick() {
         if (Events[_eventDoubleClick] is RoutedEventHandler handler) {
            handler(this, new RoutedEventArgs());
         }
      }

      private void ShowContextMenu() {
         // When the theme is changed, the tray icon may stop firing mouse events on the
         // window we use to listen for them (ie, a theme change makes the tray icon just...
         // stop working, until the user switches away from Service and back), so update the
         // visual style (and with it, the tray icon) when the context menu is about to be shown.
         if (_themeChanged) {
            _themeChanged = false;
            _contextMenu.UpdateDefaultStyle();
         }

         // This activation is critical to the user experience. If we don't activate our window,
         // then when the user opens and then focuses away from the context menu it won't get
         // dismissed, because it needs to get a deactivation message that it'll never see.
         _user32NativeMethods.SetForegroundWindow(_windowHandle);

         _contextMenu.IsOpen = true;
      }

      private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
         switch ((NativeTypes.WindowMessage)msg) {
            case NativeTypes.WindowMessage.Destroy:
               // Remove the icon when the window goes away, otherwise a dead icon lingers in the
               // tray until the pointer passes over it.
               UpdateIcon(false);
               break;
            case NativeTypes.WindowMessage.ThemeChanged:
               _themeChanged = true;
               break;
            case CustomTrayMouseMessage:
               switch ((NativeTypes.WindowMessage)(int)lParam) {
                  case NativeTypes.WindowMessage.LButtonDoubleClick:
                     OnDoubleClick();
                     break;
                  case NativeTypes.WindowMessage.RButtonUp:
                     ShowContextMenu();
                     break;
               }
               break;
         }
         return IntPtr.Zero;
      }

      /// <summary>
      /// Update the tray icon in two steps:
      ///   1. Update the properties of the NOTIFYICONDATA (that is, set the icon's image to a displayable
      ///      version of NotifyIcon.Icon, the tooltip to NotifyIcon.Text, etc.)
      ///   2. If the icon is not added to the system tray (and it should be), add it.
      ///      If the icon is added to the system tray (and it shouldn't be), remove it.
      ///      If the icon is added and should be, modify it.
      /// </summary>
      /// <param name="showIconInTray">Whether to show the icon in the tray.</param>
      private void UpdateIcon(bool showIconInTray) {
         using (Lock.On(_syncObj)) {
            var data = new IShell32NativeMethods.NOTIFYICONDATA {
               uCallbackMessage = CustomTrayMouseMessage,
               uFlags = IShell32NativeMethods.NotifyIconFlags.Message |
               IShell32NativeMethods.NotifyIconFlags.Tip |
               IShell32NativeMethods.NotifyIconFlags.Info,
               hWnd = _windowHandle,
               uID = _id,
               hIcon = IntPtr.Zero,
               szTip = _text ?? ""
            };

            // Set the icon if one is set.
            if (Icon != null) {
               data.uFlags = data.uFlags | IShell32NativeMethods.NotifyIconFlags.Icon;
               data.hIcon = Icon.Handle;
            }

            // The shell needs an image to add an icon, so with no icon set the entry is removed or
            // never added, even when Visible is true.
            if (showIconInTray && (Icon != null)) {
               if (!_added) {
                  _shell32NativeMethods.Shell_NotifyIcon(
                     IShell32NativeMethods.NotifyIconMessage.Add, data);
                  _added = true;
               } else {
                  _shell32NativeMethods.Shell_NotifyIcon(
                     IShell32NativeMethods.NotifyIconMessage.Modify, data);
               }
            } else if (_added) {
               _shell32NativeMethods.Shell_NotifyIcon(
                  IShell32NativeMethods.NotifyIconMessage.Delete, data);
               _added = false;
            }
         }
      }
   }
}
