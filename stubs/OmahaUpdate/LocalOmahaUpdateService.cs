// Stand-in for the Omaha updater, the separate host program (with its update server) that checks for,
// downloads and installs new versions of this program and of its emulator variant; it can't be had
// here. It answers from a local folder named by Settings.LocalUpdateFolder (environment variable
// HPE_LOCAL_UPDATE_FOLDER), which holds a folder per package: {variant}\{version}\ with the package's files.
// A check reports the newest version there for the variant asked (no update when there is none, or when that
// version was already installed through it); an update of a version found there reports its download (the
// package's size) and install, then records the variant as staged where the program reads it (the StagedVariant
// value of the program's key under HKEY_LOCAL_MACHINE, which takes the rights the updater, a system service, has)
// and completes. With no folder, or no package of the version asked, a
// command ends as with an unreachable updater: one Error frame with exit code NetworkError. Turning automatic
// updates on or off succeeds. No update is ever under way outside a call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service;
using Google.Hpe.Service.Properties;
using Google.Play.Games.OmahaInteg;
using Microsoft.Win32;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// An <see cref="IOmahaUpdateService"/> whose packages are the folders of a local update folder.
/// </summary>
public sealed class LocalOmahaUpdateService : IOmahaUpdateService
{
    private const string UnavailableMessage = "The updater is not available.";

    private readonly string _registryKeyPath;
    private readonly ConcurrentDictionary<InstallVariant, string> _installedVersions = new();

    public LocalOmahaUpdateService(BattlestarStartupEnvironment startupEnvironment)
    {
        _registryKeyPath = startupEnvironment.RegistryKeyPath;
    }

    public async IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(InstallVariant variant,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.CompletedTask;
        if (!Directory.Exists(Settings.Default.LocalUpdateFolder))
        {
            yield return Unavailable();
            yield break;
        }

        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.CheckingForUpdate, CommandStatus = OmahaAppCommandStatus.Running,
        };
        var newest = FindVersions(variant).OrderByDescending(version => version.Version).FirstOrDefault();
        if (newest == null || _installedVersions.TryGetValue(variant, out var installed) && installed == newest.Name)
        {
            yield return new OmahaUpdateState
            {
                UpdateStatus = OmahaUpdateStatus.StatusNoUpdate, CommandStatus = OmahaAppCommandStatus.Completed,
                RelevantExitCode = OmahaExitCodes.Success,
            };
            yield break;
        }

        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.UpdateAvailable, CommandStatus = OmahaAppCommandStatus.Completed,
            AvailableVersion = newest.Name, RelevantExitCode = OmahaExitCodes.Success,
        };
    }

    public async IAsyncEnumerable<OmahaUpdateState> UpdateAsync(string version, InstallVariant variant,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.CompletedTask;
        var package = FindVersions(variant).FirstOrDefault(found => found.Name == version);
        if (package == null)
        {
            yield return Unavailable();
            yield break;
        }

        var size = package.Folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.Downloading, CommandStatus = OmahaAppCommandStatus.Running,
            AvailableVersion = version, TotalBytesToDownload = size,
        };
        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.Downloading, CommandStatus = OmahaAppCommandStatus.Running,
            AvailableVersion = version, BytesDownloaded = size, TotalBytesToDownload = size,
        };
        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.Installing, CommandStatus = OmahaAppCommandStatus.Running,
            AvailableVersion = version, BytesDownloaded = size, TotalBytesToDownload = size,
        };

        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                   .CreateSubKey(_registryKeyPath))
        {
            key.SetValue("StagedVariant", (int)variant, RegistryValueKind.DWord);
        }
        _installedVersions[variant] = version;

        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.InstallComplete, CommandStatus = OmahaAppCommandStatus.Completed,
            AvailableVersion = version, BytesDownloaded = size, TotalBytesToDownload = size, InstallProgress = 100,
            RelevantExitCode = OmahaExitCodes.Success,
        };
    }

    public async IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(InstallVariant variant,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.CompletedTask;
        yield break;
    }

    public Task<int> EnableAutoUpdateAsync(bool enabled, CancellationToken cancellationToken) =>
        Task.FromResult(OmahaExitCodes.Success);

    /// <summary>The packages of <paramref name="variant"/> in the update folder whose names are versions.</summary>
    private static IEnumerable<Package> FindVersions(InstallVariant variant)
    {
        var variantFolder = new DirectoryInfo(Path.Combine(Settings.Default.LocalUpdateFolder, variant.ToString()));
        if (string.IsNullOrEmpty(Settings.Default.LocalUpdateFolder) || !variantFolder.Exists)
        {
            return Enumerable.Empty<Package>();
        }

        return variantFolder.EnumerateDirectories()
            .Select(folder => Version.TryParse(folder.Name, out var version) ? new Package(folder, version) : null)
            .OfType<Package>();
    }

    private static OmahaUpdateState Unavailable() => new()
    {
        UpdateStatus = OmahaUpdateStatus.Error,
        CommandStatus = OmahaAppCommandStatus.Completed,
        CompletionMessage = UnavailableMessage,
        RelevantExitCode = OmahaExitCodes.NetworkError,
    };

    /// <summary>A package folder and the version it is named by.</summary>
    private sealed record Package(DirectoryInfo Folder, Version Version)
    {
        public string Name => Folder.Name;
    }
}
