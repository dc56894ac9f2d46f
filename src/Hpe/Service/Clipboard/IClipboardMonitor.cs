using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Clipboard
{
    /// <summary>
    /// Watches the system clipboard and raises an event on each change. Initialize exactly once and
    /// dispose when done; handlers must not assume they run on the WPF thread.
    /// </summary>
    public interface IClipboardMonitor : IDisposable
    {
        /// <summary>
        /// Initializes the monitor.
        /// </summary>
        /// <exception cref="InvalidOperationException">If the monitor was already initialized.</exception>
        Task InitializeAsync();

        /// <summary>
        /// Event that fires every time the clipboard contents changes.
        /// </summary>
        /// <remarks>
        /// This gets triggered on a thread that is not the main (WPF) thread, but it does
        /// get triggered from whatever thread the Monitor class was constructed on.
        /// </remarks>
        event EventHandler OnClipboardContentChanged;
    }
}
