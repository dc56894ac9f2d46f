using System;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Raising events so that a failing subscriber can't break the raiser or the subscribers
    /// after it: each handler is called on its own, and an exception it throws goes to the
    /// optional error callback instead of propagating.
    /// </summary>
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Calls every handler of <paramref name="handler"/> (if any) with
        /// <see cref="EventArgs.Empty"/>.
        /// </summary>
        public static void TryInvoke(this EventHandler? handler, object sender, Action<Exception>? onError = null)
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler target in handler.GetInvocationList())
            {
                try
                {
                    target(sender, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                }
            }
        }

        /// <summary>
        /// Calls every handler of <paramref name="handler"/> (if any) with <paramref name="args"/>.
        /// </summary>
        public static void TryInvoke<T>(
            this EventHandler<T>? handler,
            object sender,
            T args,
            Action<Exception>? onError = null)
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler<T> target in handler.GetInvocationList())
            {
                try
                {
                    target(sender, args);
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                }
            }
        }
    }
}
