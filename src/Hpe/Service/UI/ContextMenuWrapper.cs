using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;

namespace Google.Hpe.Service.UI
{
    /// <summary>
    /// The tray's context menu: a WPF <see cref="ContextMenu"/> whose items are added through
    /// <see cref="IMenuItemCollection"/>, shown by the notify icons it creates.
    /// </summary>
    public sealed class ContextMenuWrapper : IContextMenu
    {
        private readonly ContextMenu _contextMenu = new();
        private readonly IUser32NativeMethods _user32NativeMethods;
        private readonly IShell32NativeMethods _shell32NativeMethods;

        public ContextMenuWrapper(IUser32NativeMethods user32NativeMethods, IShell32NativeMethods shell32NativeMethods)
        {
            _user32NativeMethods = Require.NotNull(user32NativeMethods);
            _shell32NativeMethods = Require.NotNull(shell32NativeMethods);
        }

        public Dispatcher Dispatcher => _contextMenu.Dispatcher;

        public bool InvokeRequired => !Dispatcher.CheckAccess();

        public INotifyIcon CreateNotifyIcon() => new NotifyIcon(_contextMenu, _user32NativeMethods, _shell32NativeMethods);

        public void BeginInvoke(System.Delegate method) => Dispatcher.BeginInvoke(method);

        public bool TryClickMenuItemByName(string name)
        {
            var item = _contextMenu.Items.OfType<MenuItem>().FirstOrDefault(i => Equals(i.Header, name));
            item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
            return item != null;
        }

        public IMenuItem AddMenuItem(string displayText) => MenuItemWrapper.AddTo(_contextMenu, displayText);

        public void AddSeparator() => _contextMenu.Items.Add(new Separator());

        public void ClearItems() => _contextMenu.Items.Clear();
    }
}
