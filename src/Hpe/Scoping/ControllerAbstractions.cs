using System.Reflection;

namespace Google.Hpe.Scoping;

/// <summary>
/// Hands out a controller as one of its interfaces only: the returned object forwards every call of the
/// interface to the controller, and can't be cast back to the scope that implements it.
/// </summary>
public static class ControllerAbstractions
{
    /// <summary>A view of <paramref name="controller"/> that exposes <typeparamref name="T"/> and nothing else.</summary>
    /// <typeparam name="T">The interface to expose.</typeparam>
    public static T Of<T>(T controller)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(controller);
        var proxy = DispatchProxy.Create<T, ForwardingProxy>();
        ((ForwardingProxy)(object)proxy).Target = controller;
        return proxy;
    }

    /// <summary>Forwards each call to its target.</summary>
    public class ForwardingProxy : DispatchProxy
    {
        internal object Target { get; set; } = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            try
            {
                return targetMethod!.Invoke(Target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }
    }
}
