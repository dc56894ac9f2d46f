/*
 * Creates context menus on request: stores the user32 and shell32 native-method wrappers checked
 * by Require.NotNull, and passes both to a new ContextMenuWrapper on every CreateContextMenu call.
 */
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;

namespace Google.Hpe.Service.UI {
    public class SystemComponentModelService : ISystemComponentModelService {
        private readonly IUser32NativeMethods _user32NativeMethods;
        private readonly IShell32NativeMethods _shell32NativeMethods;

        public SystemComponentModelService(
            IUser32NativeMethods user32NativeMethods,
            IShell32NativeMethods shell32NativeMethods) {
            _user32NativeMethods = Require.NotNull(user32NativeMethods);
            _shell32NativeMethods = Require.NotNull(shell32NativeMethods);
        }

        public IContextMenu CreateContextMenu() {
            return new ContextMenuWrapper(_user32NativeMethods, _shell32NativeMethods);
        }
    }
}
