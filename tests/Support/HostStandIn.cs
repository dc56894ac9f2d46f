using System.Reflection;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Microsoft.Extensions.DependencyInjection;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// Stand-ins for the host-facing services (Win32, WMI, the machine's install) that can't be had on Linux: a call on one
/// throws, except that the environment's app data and log folders are one fresh temporary folder.
/// </summary>
public class HostStandIn : DispatchProxy
{
    private static readonly Type[] _hostServices =
        { typeof(IJobObject), typeof(ISystemEventsListener), typeof(IBattlestarEnvironment),
            typeof(ICrashReportConfigProvider) };

    private string? _localAppDataDir;

    public static T Of<T>() where T : class => (T)Of(typeof(T));

    public static object Of(Type interfaceType) =>
        typeof(DispatchProxy).GetMethod(nameof(Create), Type.EmptyTypes)!
            .MakeGenericMethod(interfaceType, typeof(HostStandIn)).Invoke(null, null)!;

    /// <summary>Registers a stand-in in place of each host-facing service.</summary>
    public static void Replace(IServiceCollection services)
    {
        foreach (var type in _hostServices)
        {
            services.AddSingleton(type, Of(type));
        }
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod?.Name is "get_" + nameof(IBattlestarEnvironment.LocalAppDataDir)
            or "get_" + nameof(IBattlestarEnvironment.DefaultLogDir))
        {
            return _localAppDataDir ??= Directory.CreateTempSubdirectory().FullName;
        }
        throw new PlatformNotSupportedException($"{targetMethod?.DeclaringType}.{targetMethod?.Name} is host-facing");
    }
}
