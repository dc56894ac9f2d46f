// Stand-in for the client UI program (Client\Client.exe), the desktop UI the service starts with two anonymous pipe
// handles and talks to over IPC; it can't be had here. A plain console program: it opens the pipes named by
// /s2c-handle= and /c2s-handle=, completes the handshake with the service's own IPC dispatcher, answers each request
// the service sends with its response message (an empty one) and logs the request, and sends the requests typed on
// its console, one a line (an IpcMethods name and the request as JSON, e.g.
// `ClientNavigate {"deepLink": {"url": "googleplaygames://deeplink/details?id=com.game"}}`), printing each answer.
// It logs to its console and to the file named by /log-file=, and exits when the service closes the pipes.
using System.IO.Pipes;
using System.Reflection;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;

namespace Google.Hpe.Client.StandIn;

public static class Program
{
    private static readonly object _logLock = new();
    private static string? _logFile;

    public static int Main(string[] args)
    {
        var options = args.Where(arg => arg.StartsWith('/') && arg.Contains('='))
            .Select(arg => arg[1..].Split('=', 2))
            .GroupBy(pair => pair[0]).ToDictionary(group => group.Key, group => group.Last()[1].Trim('"'));
        _logFile = options.GetValueOrDefault("log-file");
        if (!options.TryGetValue("s2c-handle", out var serverToClient) ||
            !options.TryGetValue("c2s-handle", out var clientToServer))
        {
            Log("Usage: Client /s2c-handle=HANDLE /c2s-handle=HANDLE [/log-file=FILE]");
            return 2;
        }

        Log($"Client started: {string.Join(" ", args)}");
        var fromService = new AnonymousPipeClientStream(PipeDirection.In, serverToClient);
        var toService = new AnonymousPipeClientStream(PipeDirection.Out, clientToServer);
        using var dispatcher = new IpcHandler<Datagram>(fromService, toService, Datagram.Parser, true);
        var closed = new TaskCompletionSource();
        dispatcher.Invalidated += (_, _) => closed.TrySetResult();

        var methods = typeof(IpcMethods).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType.IsGenericType &&
                            field.FieldType.GetGenericTypeDefinition() == typeof(IpcMethod<,>))
            .ToDictionary(field => field.Name, field => field.GetValue(null)!);
        foreach (var (name, method) in methods)
        {
            Call(nameof(Answer), method, dispatcher, name);
        }

        dispatcher.StartHandshake();
        Log("Connected to the service.");

        new Thread(() => ReadConsole(dispatcher, methods)) { IsBackground = true }.Start();
        closed.Task.Wait();
        Log("The service closed the connection.");
        return 0;
    }

    /// <summary>Sends each line typed on the console as a request: a method name, then the request as JSON.</summary>
    private static void ReadConsole(IIpcDispatcher<Datagram> dispatcher, IReadOnlyDictionary<string, object> methods)
    {
        while (Console.ReadLine() is { } line)
        {
            var parts = line.Trim().Split(' ', 2);
            if (parts[0].Length == 0)
            {
                continue;
            }

            if (!methods.TryGetValue(parts[0], out var method))
            {
                Log($"No method {parts[0]}.");
                continue;
            }

            try
            {
                Call(nameof(Send), method, dispatcher, parts[0], parts.Length > 1 ? parts[1] : "{}");
            }
            catch (Exception e) when (e.InnerException is InvalidProtocolBufferException or InvalidJsonException)
            {
                Log($"Not a request of {parts[0]}: {e.InnerException.Message}");
            }
        }
    }

    private static void Answer<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
        IIpcDispatcher<Datagram> dispatcher, string name)
        where TRequest : IMessage where TResponse : IMessage, new()
    {
        dispatcher.RegisterRequestHandler(method, (request, responder) =>
        {
            Log($"<- {name} {JsonFormatter.Default.Format(request)}");
            responder.Respond(new TResponse());
        });
    }

    private static void Send<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
        IIpcDispatcher<Datagram> dispatcher, string name, string json)
        where TRequest : IMessage, new() where TResponse : IMessage
    {
        var request = (TRequest)JsonParser.Default.Parse(json, new TRequest().Descriptor);
        Log($"-> {name} {JsonFormatter.Default.Format(request)}");
        _ = dispatcher.Request(method, request,
            response => Log($"<- {name} answered {JsonFormatter.Default.Format(response)}"));
    }

    /// <summary>Calls <paramref name="helper"/> with the request and response types of <paramref name="method"/>.</summary>
    private static void Call(string helper, object method, params object[] args) =>
        typeof(Program).GetMethod(helper, BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(method.GetType().GetGenericArguments())
            .Invoke(null, args.Prepend(method).ToArray());

    private static void Log(string line)
    {
        lock (_logLock)
        {
            Console.WriteLine(line);
            if (!string.IsNullOrEmpty(_logFile))
            {
                File.AppendAllText(_logFile, $"{DateTime.Now:O} {line}{Environment.NewLine}");
            }
        }
    }
}
