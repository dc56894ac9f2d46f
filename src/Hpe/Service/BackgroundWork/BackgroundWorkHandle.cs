/*
 * Ties a numeric work id to a completion callback: disposing the handle passes the handle itself
 * to that callback, so its owner can end that work.
 */
using System;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.BackgroundWork
{
    public class BackgroundWorkHandle : IDisposable
    {
        private readonly Action<BackgroundWorkHandle> _onFinished;

        public BackgroundWorkHandle(Action<BackgroundWorkHandle> onFinished, int workId)
        {
            _onFinished = Require.NotNull(onFinished);
            WorkId = workId;
        }

        public int WorkId { get; }

        public void Dispose()
        {
            _onFinished(this);
        }
    }
}
