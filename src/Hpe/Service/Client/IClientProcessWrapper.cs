/*
 * Wraps a client process with an IPC dispatcher for Datagram messages and a start-or-resume call
 * that returns a bool. The factory builds a wrapper from a home URL and a system theme.
 */
using Google.Hpe.Utils;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Ipc;
using System;

namespace Google.Hpe.Service.Client
{
    public interface IClientProcessWrapper : IProcessWrapper, IDisposable
    {
        IIpcDispatcher<Datagram> IpcDispatcher { get; }

        bool StartOrResume();

        public interface IFactory
        {
            IClientProcessWrapper Create(string clientHomeUrl, SystemTheme systemTheme);
        }
    }
}
