/*
 * Stands in for a client process wrapper without running any process. Every lifecycle call returns
 * at once, the exit code is fixed at 0, and waiting for exit completes immediately. The nested
 * factory builds a new instance for each request.
 */
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Utils.AutoFactory;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client
{
    public class Client2NoOpProcessWrapper : IClientProcessWrapper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Only stored; nothing in this class reads it.
        /// </summary>
        public IIpcDispatcher<Datagram> IpcDispatcher { get; internal set; }

        /// <summary>
        /// None of the three events is raised here, so subscribers never receive exit or output
        /// notifications.
        /// </summary>
        public event System.EventHandler<ProcessWrapper.ExitInfoArgs> Exited;
        public event IProcessWrapper.DataReceivedEventHandler ErrorDataReceived;
        public event IProcessWrapper.DataReceivedEventHandler OutputDataReceived;

        [AutoFactory(ReturnType = typeof(IClientProcessWrapper), FactoryBaseType = typeof(IClient2ProcessWrapperFactory))]
        public Client2NoOpProcessWrapper()
        {
            _log.Info($"Hello from the Client2NoOpProcessWrapper");
        }

       public class Factory : IClient2ProcessWrapperFactory
        {
            public IClientProcessWrapper Create() => new Client2NoOpProcessWrapper();
        }

        public void Dispose()
        {
            // no op
        }

        public void Exit()
        {
            // no op
        }

        public int ExitCode => 0;

        public void Start()
        {
            // no op
        }

        /// <summary>
        /// Reports success even though nothing was started or resumed.
        /// </summary>
        public bool StartOrResume()
        {
            // no op
            return true;
        }

        /// <summary>
        /// Returns an already completed task, so awaiting it never blocks and the cancellation
        /// token is ignored.
        /// </summary>
        public Task WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            // no op
            return Task.CompletedTask;
        }
    }
}
