/*
 * Hands messages from producers to an asynchronous reader in order, buffering them when nobody is
 * waiting. Add either completes the task a reader is already awaiting or enqueues an
 * already-completed one. MoveNextAsync takes the next task from GetNextMessageAsync and stores its
 * result in Current. Close appends a null end marker and TryCloseWithError faults the pending
 * task, and afterwards the final task is kept so later reads see the same end. Shared state is
 * guarded by _mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;

namespace Google.Hpe.Service.Ipc
{
    public class MutableAsyncMessageStream<T> : IAsyncMessageStream<T> where T : class
    {
        /// <summary>
        /// Completed tasks for messages added while no reader was waiting, oldest first.
        /// </summary>
        private readonly Queue<TaskCompletionSource<T>> _messageSources;
        /// <summary>
        /// Task a reader is awaiting while no message has arrived, or, once the stream ends, the
        /// terminal task handed to every later read.
        /// </summary>
        private TaskCompletionSource<T> _ongoingMessageSource;
        private T _current;
        private readonly object _mutex;

        public MutableAsyncMessageStream()
        {
            _messageSources = new Queue<TaskCompletionSource<T>>();
            _mutex = new object();
        }

        public T Current
        {
            get
            {
                using (Lock.On(_mutex))
                {
                    // A null value before the first successful move on an open stream throws, but
                    // after the end marker null is returned as is.
                    if (EqualityComparer<T>.Default.Equals(_current, default(T)) && !IsClosed)
                    {
                        throw new InvalidOperationException("No current element is available.");
                    }

                    return _current;
                }
            }
        }

        public bool IsClosed { get; private set; }

        public async Task<bool> MoveNextAsync()
        {
            _current = await GetNextMessageAsync().ConfigureAwait(continueOnCapturedContext: false);
            // Only the end marker completes with null, since Add rejects null messages.
            return _current != null;
        }

        private Task<T> GetNextMessageAsync()
        {
            using (Lock.On(_mutex))
            {
                if (_ongoingMessageSource != null)
                {
                    // Repeated or concurrent reads share this one task, so a single Add satisfies
                    // all of them.
                    return _ongoingMessageSource.Task;
                }

                if (_messageSources.Count > 0)
                {
                    // We have a message, or a null message which indicates the end of the stream
                    var nextMessageSource = _messageSources.Dequeue();
                    if (IsClosed && _messageSources.Count == 0)
                    {
                        // Since we are closed there will never be another message, support the scenario where
                        // this enumerable is enumerated more than once
                        _ongoingMessageSource = nextMessageSource;
                    }

                    return nextMessageSource.Task;
                }

                // Nothing is buffered, so a pending task is created for the next Add or Close to
                // complete.
                _ongoingMessageSource = new TaskCompletionSource<T>();
                return _ongoingMessageSource.Task;
            }
        }

        public void Add(T message)
        {
            // Null is reserved as the end-of-stream marker.
            Require.NotNull(message);

            using (Lock.On(_mutex))
            {
                if (IsClosed)
                {
                    throw new InvalidOperationException("Stream is already finished.");
                }

                TaskCompletionSource<T> messageSource;
                // A waiting reader's task is completed directly and released, so the next read
                // starts fresh.
                if (_ongoingMessageSource != null)
                {
                    messageSource = _ongoingMessageSource;
                    _ongoingMessageSource = null;
                }
                else
                {
                    // Example: Add(a) and Add(b) with no reader queue two completed tasks, and the
                    // next two reads return a and then b.
                    messageSource = new TaskCompletionSource<T>();
                    _messageSources.Enqueue(messageSource);
                }

                messageSource.SetResult(message);
            }
        }

        public void Close()
        {
            using (Lock.On(_mutex))
            {
                if (IsClosed)
                {
                    return;
                }

                IsClosed = true;
                if (_ongoingMessageSource != null)
                {
                    // Readers already waiting wake with null, which MoveNextAsync turns into
                    // false.
                    _ongoingMessageSource.SetResult(default(T));
                }
                else
                {
                    // Queued after any unread messages, so those are still delivered before the
                    // end.
                    var messageSource = new TaskCompletionSource<T>();
                    messageSource.SetResult(default(T));
                    _messageSources.Enqueue(messageSource);
                }
            }
        }

        public void TryCloseWithError(IpcException e)
        {
            Require.NotNull(e);

            using (Lock.On(_mutex))
            {
                if (IsClosed)
                {
                    return;
                }

                IsClosed = true;

                if (_ongoingMessageSource == null)
                {
                    _ongoingMessageSource = new TaskCompletionSource<T>();
                }
                // The faulted task stays as the ongoing one, so every later read rethrows e.
                _ongoingMessageSource.SetException(e);

                // Messages added but not yet read are dropped.
                _messageSources.Clear();
            }
        }
    }
}
