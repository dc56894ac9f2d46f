using System.Reflection;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// A stand-in for a service of the WPF module that records the calls made on it; a dispatch
/// (<c>Dispatch(action, args)</c>) runs its action at once; a task's result is the default one.
/// </summary>
public class CallRecorder : DispatchProxy
{
    public List<(string Method, object?[] Args)> Calls { get; } = new();

    public static T Of<T>() where T : class => DispatchProxy.Create<T, CallRecorder>();

    public static CallRecorder Of(object proxy) => (CallRecorder)proxy;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        args ??= Array.Empty<object?>();
        // Calls may come from several threads: readers that race them lock the list too.
        lock (Calls)
        {
            Calls.Add((targetMethod!.Name, args));
        }
        if (targetMethod.Name == "Dispatch")
        {
            ((Delegate)args[0]!).DynamicInvoke(args[1]);
        }
        var returnType = targetMethod.ReturnType;
        return returnType == typeof(void) ? null
            : returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(returnType.GenericTypeArguments)
                    .Invoke(null, new[] { Default(returnType.GenericTypeArguments[0]) })
            : typeof(Task).IsAssignableFrom(returnType) ? Task.CompletedTask
            : Default(returnType);
    }

    private static object? Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
}
