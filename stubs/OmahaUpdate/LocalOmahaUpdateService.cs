// Stand-in for the Omaha updater, the separate host program (with its update server) that checks for,
// downloads and installs new versions of this program and of its emulator variant; it can't be had
// here. It answers from a local folder named by Settings.LocalUpdateFolder (environment variable
// HPE_LOCAL_UPDATE_FOLDER), which holds a folder per package: {variant}\{version}\ with the package's files.
// A check reports the newest version there for the variant asked (no update when there is none, or when that
// version was already installed through it); an update of a version found there reports its download (the
// package's size) and install, then records what the updater records where the program reads it: the variant as
// staged (StagedVariant of the program's key) and, for an install the updater manages (an app id), the version as
// staged (pv of its Clients key, with the apply-new-version command that applies it: the bootstrapper), and completes.
// Turning automatic updates on or off records it in the install's ap value (ClientState key), where the program reads
// it. Those values stand under HKEY_LOCAL_MACHINE, which takes the rights the updater, a system service, has: the
// stand-in, run inside the standard-user service, imports them with reg.exe elevated (Windows asks the user), as the
// program turns on Windows features; a refused or failed import fails the command with the import's exit code. With
// no folder, or no package of the version asked, a command ends as with an unreachable updater: one Error frame with
// exit code NetworkError. No update is ever under way outside a call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Util;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// An <see cref="IOmahaUpdateService"/> whose packages are the folders of a local update folder.
/// </summary>
public sealed class LocalOmahaUpdateService : IOmahaUpdateService
{
    private const string UnavailableMessage = "The updater is not available.";
    private const string UpdaterKeyPath = @"SOFTWARE\WOW6432Node\Google\Update";

    // ERROR_CANCELLED: the user declined the elevation prompt.
    private const int ErrorCancelled = 1223;

    private readonly string _registryKeyPath;
    private readonly IBattlestarEnvironment _environment;
    private readonly IProcessUtil _processUtil;
    private readonly ConcurrentDictionary<InstallVariant, string> _installedVersions = new();

    public LocalOmahaUpdateService(BattlestarStartupEnvironment startupEnvironment, IBattlestarEnvironment environment,
        IProcessUtil processUtil)
    {
        _registryKeyPath = startupEnvironment.RegistryKeyPath;
        _environment = environment;
        _processUtil = processUtil;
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

        var values = $"[HKEY_LOCAL_MACHINE\\{_registryKeyPath}]\r\n\"StagedVariant\"=dword:{(int)variant:x8}\r\n";
        var appId = _environment.OmahaAppId;
        if (!string.IsNullOrEmpty(appId))
        {
            values += $"[HKEY_LOCAL_MACHINE\\{UpdaterKeyPath}\\Clients\\{appId}]\r\n\"pv\"={RegString(version)}\r\n"
                + $"[HKEY_LOCAL_MACHINE\\{UpdaterKeyPath}\\Clients\\{appId}\\Commands\\apply-new-version]\r\n"
                + $"\"CommandLine\"={RegString($"\"{_environment.BootstrapperExePath}\"")}\r\n";
        }
        var recorded = await ImportElevatedAsync(values, cancellationToken);
        if (recorded != 0)
        {
            yield return Unavailable() with { CompletionMessage = "The update could not be recorded.", RelevantExitCode = recorded };
            yield break;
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

    public Task<int> EnableAutoUpdateAsync(bool enabled, CancellationToken cancellationToken)
    {
        // The cohort is kept; turning auto-update off adds the updater's tag for it.
        var cohort = _environment.GetCurrentApValue()?.Cohort ?? "";
        var ap = enabled ? cohort : string.Join("-", new[] { cohort, ApValue.AutoUpdateDisabledTag }.Where(p => p != ""));
        return ImportElevatedAsync(
            $"[HKEY_LOCAL_MACHINE\\{UpdaterKeyPath}\\ClientState\\{_environment.OmahaAppId}]\r\n"
            + $"\"{ApValueUtils.ApValueName}\"={RegString(ap)}\r\n", cancellationToken);
    }

    /// <summary>
    /// Imports <paramref name="values"/> (the body of a registry file) into the 64-bit registry with reg.exe, elevated;
    /// its exit code, <see cref="ErrorCancelled"/> when the user declined.
    /// </summary>
    private async Task<int> ImportElevatedAsync(string values, CancellationToken cancellationToken)
    {
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.reg");
        File.WriteAllText(file, "Windows Registry Editor Version 5.00\r\n\r\n" + values, System.Text.Encoding.Unicode);
        try
        {
            using var process = _processUtil.StartWithFocus(new ProcessStartInfo("reg.exe", $"import \"{file}\" /reg:64")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            }, out _);
            if (process == null)
            {
                return OmahaExitCodes.ServerResponseError;
            }
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return ErrorCancelled;
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>A registry file's string value: quoted, its backslashes and quotes escaped.</summary>
    private static string RegString(string value) => $"\"{value.Replace(@"\", @"\\").Replace("\"", "\\\"")}\"";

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
