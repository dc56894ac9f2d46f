using System.Diagnostics;
using System.Reflection;
using Google.Hpe.Service.AndroidUsers;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// Stand-ins for the host-facing services (Win32, WMI, the machine's install and disks) that can't be had on Linux: a call on one
/// throws, except that the environment's app data and log folders are one fresh temporary folder, its vendor folder
/// another, the CPU is unknown and the program is not installed.
/// </summary>
public class HostStandIn : DispatchProxy
{
    private static readonly Type[] _hostServices =
        { typeof(IJobObject), typeof(ISystemEventsListener), typeof(IBattlestarEnvironment),
            typeof(ICrashReportConfigProvider), typeof(IAvailableDiskSpaceMonitor), typeof(Google.Hpe.Service.AppShortcuts.IAppShortcutsStateStore),
            typeof(Google.Play.Games.Service.HardwareInfo.API.IHardwareInfoModule) };

    private string? _localAppDataDir;
    private string? _vendorRootDir;

    public static T Of<T>() where T : class => (T)Of(typeof(T));

    public static object Of(Type interfaceType) =>
        typeof(DispatchProxy).GetMethod(nameof(Create), Type.EmptyTypes)!
            .MakeGenericMethod(interfaceType, typeof(HostStandIn)).Invoke(null, null)!;

    /// <summary>
    /// Registers a stand-in in place of each host-facing service, and an encryption under a key held in memory for
    /// the storages that would protect their key file through Windows.
    /// </summary>
    public static void Replace(IServiceCollection services)
    {
        foreach (var type in _hostServices)
        {
            services.RemoveAll(type);
            services.AddSingleton(type, Of(type));
        }
        var encryption = new KeyedEncryption(EncryptionManager.GenerateKey());
        services.AddSingleton<IByteEncryptionManager>(encryption);
        // The Windows display language; the test machine's may be the invariant culture, which has no region.
        services.RemoveAll<ICultureProvider>();
        services.AddSingleton<ICultureProvider>(new EnglishUsCulture());
        services.RemoveAll<Google.Hpe.Service.Accounts.Storage.AuthStorage.Factory>();
        services.AddSingleton(provider => new Google.Hpe.Service.Accounts.Storage.AuthStorage.Factory(
            provider.GetRequiredService<IDataStore>(), provider.GetRequiredService<IByteEncryptionManager>()));
        services.RemoveAll<Google.Play.Games.Service.Encryption.IEncryptionKeyManager>();
        services.AddSingleton<Google.Play.Games.Service.Encryption.IEncryptionKeyManager>(provider =>
            new KeyedEncryptionKeyManager(provider.GetRequiredService<IByteEncryptionManager>()));
        services.RemoveAll<IAndroidUsersStorageFactory>();
        services.AddSingleton<IAndroidUsersStorageFactory>(provider =>
            new KeyedAndroidUsersStorageFactory(new AndroidUsersStorage.Factory(provider.GetRequiredService<IDataStore>()),
                provider.GetRequiredService<IByteEncryptionManager>()));
    }

    private sealed class EnglishUsCulture : ICultureProvider
    {
        public string GetLanguage() => "en";

        public string GetRegion() => "US";
    }

    /// <summary>The Android users' storage under the in-memory key (the program's key file is protected by Windows).</summary>
    private sealed class KeyedAndroidUsersStorageFactory : IAndroidUsersStorageFactory
    {
        private readonly AndroidUsersStorage.Factory _factory;
        private readonly IByteEncryptionManager _encryption;

        public KeyedAndroidUsersStorageFactory(AndroidUsersStorage.Factory factory, IByteEncryptionManager encryption)
        {
            _factory = factory;
            _encryption = encryption;
        }

        public IAndroidUsersStorage Create(IRecorderLogger recorderLogger) => _factory.Create(_encryption);
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod?.Name is "get_" + nameof(IBattlestarEnvironment.LocalAppDataDir)
            or "get_" + nameof(IBattlestarEnvironment.DefaultLogDir))
        {
            return _localAppDataDir ??= Directory.CreateTempSubdirectory().FullName;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.VendorRootDir))
        {
            // The install's vendor files: an empty folder of its own.
            return _vendorRootDir ??= Directory.CreateTempSubdirectory().FullName;
        }
        if (targetMethod?.Name == nameof(Google.Play.Games.Service.HardwareInfo.API.IHardwareInfoModule.GetCpuInfo))
        {
            // WMI can't be read here: the CPU is unknown, as when its query fails on Windows.
            return null;
        }
        if (targetMethod?.Name is "get_" + nameof(IBattlestarEnvironment.IsInstalled)
            or "get_" + nameof(IBattlestarEnvironment.IsInstalledInSxsuMode))
        {
            // The program is not installed on a test machine (nor side by side).
            return false;
        }
        if (targetMethod?.Name is nameof(IBattlestarEnvironment.GetCurrentVariant)
            or nameof(IBattlestarEnvironment.GetStagedVariant))
        {
            // No installer has registered a variant on a test machine.
            return Google.Play.Games.OmahaInteg.InstallVariant.Unknown;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.OmahaAppId))
        {
            // No updater registration on a test machine.
            return string.Empty;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.ReleaseChannel))
        {
            // No updater channel on a test machine, so no release channel either.
            return ReleaseChannel.Unknown;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.Version))
        {
            // As for a program that no installer put in place: the program's file version, of unknown type.
            return FileVersionInfo.GetVersionInfo(typeof(BssServiceProvider).Assembly.Location).FileVersion + " Unknown";
        }
        if (targetMethod?.Name == nameof(ISystemEventsListener.IsNetworkAvailable))
        {
            // The network the tests reach is this machine's, where the servers' stand-in runs.
            return true;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.OmahaChannel))
        {
            // As the environment derives it for a program with no updater registration.
            return Google.Play.Games.ReleaseInfo.OmahaChannelConverter.ComputeOmahaChannel(string.Empty, string.Empty, false);
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.IsDev))
        {
            // The edition's variant, whose stage the tests' program stages activate (ProgramStages).
            return BuildTimeConstants.IsDevEmulator;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.ApplicationNameWithSuffix))
        {
            // The edition's name, as the environment reads it from the string resources.
            return BuildTimeConstants.IsDevEmulator
                ? Google.Play.Games.Service.Resources.StringResources.DeveloperEditionName
                : Google.Play.Games.Service.Resources.StringResources.ApplicationName;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.ProductName))
        {
            // The production variant's name, as the start gives it.
            return "Play Games";
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.VersionCode))
        {
            // The version of a program that no installer put in place: the program's file version.
            return FileVersionInfo.GetVersionInfo(typeof(BssServiceProvider).Assembly.Location).FileVersion;
        }
        if (targetMethod?.Name == "get_" + nameof(IBattlestarEnvironment.CrashpadHandlerExePath))
        {
            // The crash handler of the install, which is not there.
            return Path.Combine((string)Invoke(typeof(IBattlestarEnvironment).GetProperty(nameof(IBattlestarEnvironment.VendorRootDir))!.GetMethod, null)!,
                "crashpad_handler.exe");
        }
        if (targetMethod?.Name == nameof(ICrashReportConfigProvider.GetGlobalAttachments))
        {
            // No log files to attach to crash reports.
            return new List<string>();
        }
        if (targetMethod?.Name == nameof(ICrashReportConfigProvider.GetGlobalAnnotations))
        {
            // WMI can't be read here: no annotations of the machine.
            return new Dictionary<string, string>();
        }
        if (targetMethod?.Name == "get_" + nameof(IAvailableDiskSpaceMonitor.CurrentAvailableDiskSpaceLevel))
        {
            // The test machine's disk is not measured: its level is unknown, as before the first reading.
            return AvailableDiskSpaceLevel.Unknown;
        }
        throw new PlatformNotSupportedException($"{targetMethod?.DeclaringType}.{targetMethod?.Name} is host-facing");
    }
}
