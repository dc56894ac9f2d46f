/*
 * Multicast event whose Raise runs the handlers on the thread pool rather than on the caller's
 * thread. Add, Remove and Raise all hold _mutex, so each raise sees a consistent handler list. In
 * sequential mode each raise is chained after the previous one so handlers run in raise order;
 * otherwise raises may overlap. Each scheduled task, or its fault continuation, is registered with
 * BackgroundOperations.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Util
{
    public class EventHandlerCollection<T>
    {
        public EventHandlerCollection(bool sequential,
                                      object sender,
                                      Action<Exception> errorCallback = null)
        {
            _sequential = sequential;
            _sender = sender;
            if (errorCallback != null)
            {
                // The callback receives task.Exception, which is the AggregateException of the
                // faulted handler task.
                _errorContinuation = task => errorCallback(task.Exception);
            }
        }

        public void Add(EventHandler<T> handler)
        {
            using (Lock.On(_mutex))
            {
                _targets += handler;
            }
        }

        public void Remove(EventHandler<T> handler)
        {
            using (Lock.On(_mutex))
            {
                _targets -= handler;
            }
        }

        /// <summary>
        /// Handlers are snapshotted under the lock, so an Add or Remove after this point does not
        /// affect this raise. With no handlers nothing is scheduled and the chain is left as it
        /// was. A faulted earlier raise does not stop the next one, because ContinueWith without
        /// OnlyOn options runs regardless of outcome.
        /// </summary>
        public void Raise(T args)
        {
            using (Lock.On(_mutex))
            {
                var targets = _targets;

                if (targets != null)
                {
                    var task = !_sequential || _pastInvocationsTask.IsCompleted
                        ? Task.Run(() => targets(_sender, args))
                        : _pastInvocationsTask.ContinueWith(_ => targets(_sender, args),
                            TaskContinuationOptions.RunContinuationsAsynchronously);

                    _pastInvocationsTask = task;

                    BackgroundOperations.Add(_errorContinuation != null
                        ? task.ContinueWith(_errorContinuation, TaskContinuationOptions.OnlyOnFaulted)
                        : task);
                }
            }
        }

        private readonly object _mutex = new object();
        private readonly object _sender;
        private readonly bool _sequential;
        private readonly Action<Task> _errorContinuation;

        private EventHandler<T> _targets;
        /// <summary>
        /// Starts completed so the first sequential raise goes straight to Task.Run.
        /// </summary>
        private Task _pastInvocationsTask = Task.CompletedTask;
    }
}
