/*
 * Reads and writes plain text on the Windows clipboard, running every Clipboard call through the
 * dispatcher it was given. This means the WPF Clipboard, which needs an STA thread, is only
 * touched on that dispatcher's thread. Both Try methods catch any exception, log it and report
 * failure by returning false instead of throwing.
 */
namespace Google.Hpe.Service.Util
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    using Google.Hpe.Utils;

    using Google.Play.Games.Logging;

    public class ClipboardOperations : IClipboardOperations
    {
        private readonly Dispatcher _mainThreadDispatcher;
        private static readonly Logger _log = Logger.ForEnclosingType();
        
        public ClipboardOperations(Dispatcher mainThreadDispatcher)
        {
            _mainThreadDispatcher = Require.NotNull(mainThreadDispatcher);
        }

        /// <summary>
        /// Invoke blocks the caller until the dispatcher thread has set the text.
        /// </summary>
        public bool TrySetText(string text)
        {
            try
            {
                _mainThreadDispatcher.Invoke(() => Clipboard.SetText(text));
                return true;
            }
            catch (Exception exception)
            {
                _log.Error($"Error while setting clipboard text: {exception}");
            }

            return false;
        }

        /// <summary>
        /// text is cleared first, so it is null on every false return; non-text content is logged
        /// at Info level rather than treated as an error.
        /// </summary>
        public bool TryGetText(out string text)
        {
            text = null;
            try
            {
                if (!ContainsText())
                {
                    _log.Info("Received non-text clipboard data. Currently not supported.");
                    return false;
                }

                text = _mainThreadDispatcher.Invoke(Clipboard.GetText);
                return true;
            }
            catch (Exception exception)
            {
                _log.Error($"Error while getting clipboard text: {exception}");
            }

            return false;
        }

        private bool ContainsText()
        {
            return _mainThreadDispatcher.Invoke(Clipboard.ContainsText);
        }
    }
}
