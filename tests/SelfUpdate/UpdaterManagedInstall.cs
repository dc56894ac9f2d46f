using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace Google.Hpe.Service.Tests.SelfUpdate;

/// <summary>
/// Windows for an install the updater manages (it has an app id), not side by side, with the emulator variant
/// <see cref="CurrentVariant"/>: its 64-bit HKEY_LOCAL_MACHINE is <see cref="Registry"/>, which reg.exe imports (run
/// elevated, as the updater's stand-in runs them) write and the environment reads, the values where the program's
/// environment reads them; the rest of the environment as the host stand-in.
/// </summary>
public sealed class UpdaterManagedInstall : IProcessUtil
{
    private const string AppId = "{app}";

    /// <summary>The program's key, as the test container's startup environment names it.</summary>
    private static readonly string _programKey =
        ((BattlestarStartupEnvironment)RuntimeHelpers.GetUninitializedObject(typeof(BattlestarStartupEnvironment)))
        .RegistryKeyPath.TrimEnd('\\');

    public UpdaterManagedInstall(InstallVariant currentVariant) => CurrentVariant = currentVariant;

    public InstallVariant CurrentVariant { get; }

    /// <summary>Values by key path and name (<c>key\name</c>).</summary>
    public ConcurrentDictionary<string, object> Registry { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers this machine's environment and process launch in the container.</summary>
    public void Replace(IServiceCollection services)
    {
        var environment = DispatchProxy.Create<IBattlestarEnvironment, Environment>();
        ((Environment)(object)environment).Machine = this;
        services.RemoveAll<IBattlestarEnvironment>();
        services.AddSingleton(environment);
        services.RemoveAll<IProcessUtil>();
        services.AddSingleton<IProcessUtil>(this);
    }

    /// <summary>Runs <c>reg.exe import</c> of a registry file, elevated, into <see cref="Registry"/>.</summary>
    public Process? StartWithFocus(ProcessStartInfo startInfo, out bool tookForeground)
    {
        tookForeground = false;
        Assert.Equal(("reg.exe", "runas", true), (startInfo.FileName, startInfo.Verb, startInfo.UseShellExecute));
        var file = Regex.Match(startInfo.Arguments, "^import \"(.+)\" /reg:64$").Groups[1].Value;
        var key = "";
        foreach (var line in File.ReadAllLines(file, Encoding.Unicode))
        {
            if (Regex.Match(line, @"^\[HKEY_LOCAL_MACHINE\\(.*)\]$") is { Success: true } keyLine)
            {
                key = keyLine.Groups[1].Value.TrimEnd('\\');
            }
            else if (Regex.Match(line, "^\"(.+?)\"=(?:dword:([0-9a-f]{8})|\"(.*)\")$") is { Success: true } value)
            {
                Registry[key + "\\" + value.Groups[1].Value] = value.Groups[2].Success
                    ? Convert.ToInt32(value.Groups[2].Value, 16)
                    : Regex.Replace(value.Groups[3].Value, @"\\(.)", "$1");
            }
        }
        return Process.Start(OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", "/c exit 0")
            : new ProcessStartInfo("/bin/sh", "-c \"exit 0\""));
    }

    /// <summary>The environment, reading the updater's values as the program's own environment does.</summary>
    public class Environment : DispatchProxy
    {
        private readonly IBattlestarEnvironment _host = HostStandIn.Of<IBattlestarEnvironment>();

        internal UpdaterManagedInstall Machine { get; set; } = null!;

        private object? Value(string path) => Machine.Registry.GetValueOrDefault(path);

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            "get_" + nameof(IBattlestarEnvironment.OmahaAppId) => AppId,
            "get_" + nameof(IBattlestarEnvironment.IsInstalledInSxsuMode) => false,
            "get_" + nameof(IBattlestarEnvironment.BootstrapperExePath) => Path.Combine(AppContext.BaseDirectory, "bootstrapper.exe"),
            nameof(IBattlestarEnvironment.GetCurrentVariant) => Machine.CurrentVariant,
            nameof(IBattlestarEnvironment.GetStagedVariant) =>
                Value(_programKey + @"\StagedVariant") is int staged ? (InstallVariant)staged : InstallVariant.PublicGa,
            nameof(IBattlestarEnvironment.GetStagedVersion) =>
                Value($@"SOFTWARE\WOW6432Node\Google\Update\Clients\{AppId}\Commands\apply-new-version\CommandLine") is string
                    ? Value($@"SOFTWARE\WOW6432Node\Google\Update\Clients\{AppId}\pv") ?? ""
                    : "",
            nameof(IBattlestarEnvironment.GetCurrentApValue) =>
                Value($@"Software\WOW6432Node\Google\Update\ClientState\{AppId}\ap") is string ap ? ApValue.Parse(ap) : null,
            _ => targetMethod!.Invoke(_host, args),
        };
    }
}
