using System.Windows;
using System.Windows.Controls;

namespace Google.Hpe.Service.UI
{
    /// <summary>
    /// One item of the tray's context menu (a WPF <see cref="MenuItem"/>); the items added to it form its submenu.
    /// </summary>
    public sealed class MenuItemWrapper : IMenuItem
    {
        private readonly MenuItem _menuItem;

        private MenuItemWrapper(MenuItem menuItem)
        {
            _menuItem = menuItem;
        }

        /// <summary>Appends a new item labelled <paramref name="displayText"/> to <paramref name="parent"/>.</summary>
        internal static MenuItemWrapper AddTo(ItemsControl parent, string displayText)
        {
            var menuItem = new MenuItem { Header = displayText };
            parent.Items.Add(menuItem);
            return new MenuItemWrapper(menuItem);
        }

        public bool Checked
        {
            get => _menuItem.IsChecked;
            set => _menuItem.IsChecked = value;
        }

        public bool Enabled
        {
            get => _menuItem.IsEnabled;
            set => _menuItem.IsEnabled = value;
        }

        public event RoutedEventHandler Click
        {
            add => _menuItem.Click += value;
            remove => _menuItem.Click -= value;
        }

        public IMenuItem AddMenuItem(string displayText) => AddTo(_menuItem, displayText);

        public void AddSeparator() => _menuItem.Items.Add(new Separator());

        public void ClearItems() => _menuItem.Items.Clear();
    }
}
