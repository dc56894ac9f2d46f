using Google.Hpe.Utils;
using Google.Play.Games.Ipc;

namespace Google.Play.Games.Service.Ipc;

/// <summary>
/// Keeps the registrations made through it on one dispatcher, so that their owner removes them
/// together when it goes away.
/// </summary>
public sealed class IpcRequestHandlerManager<TMessage> : IIpcRequestHandlerManager<TMessage>
{
    private readonly IIpcDispatcher<TMessage> _ipcDispatcher;
    private readonly List<IDisposable> _registrations = new();
    private readonly object _mutex = new();

    public IpcRequestHandlerManager(IIpcDispatcher<TMessage> ipcDispatcher)
    {
        _ipcDispatcher = Require.NotNull(ipcDispatcher);
    }

    public IIpcRequestHandlerManager<TMessage> RegisterRequestHandler<TRequest, TResponse>(
        IIpcMethod<TRequest, TResponse, TMessage> method,
        Action<TRequest, Responder<TResponse, TMessage>> handler)
    {
        var registration = _ipcDispatcher.RegisterRequestHandler(method, handler);
        using (Lock.On(_mutex))
        {
            _registrations.Add(registration);
        }

        return this;
    }

    public void Dispose()
    {
        IDisposable[] registrations;
        using (Lock.On(_mutex))
        {
            registrations = _registrations.ToArray();
            _registrations.Clear();
        }

        foreach (var registration in registrations)
        {
            registration.Dispose();
        }
    }
}
