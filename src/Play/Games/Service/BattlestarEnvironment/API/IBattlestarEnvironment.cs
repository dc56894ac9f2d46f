using System;
using System.Drawing;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.ReleaseInfo;

namespace Google.Play.Games.Service.BattlestarEnvironment.API;

/// <summary>
/// The environment the service runs in: its product, version and update channel, its
/// installation, and the folders and files it uses.
/// </summary>
public interface IBattlestarEnvironment
{
    /// <summary>Whether this is the developer emulator rather than the consumer product.</summary>
    bool IsDev { get; }

    /// <summary>The product's name, for example "Play Games".</summary>
    string ProductName { get; }

    /// <summary>The localized application name, or null when the resource is missing.</summary>
    string? ApplicationName { get; }

    /// <summary>The localized application name; empty when it is missing.</summary>
    string ApplicationNameWithSuffix { get; }

    /// <summary>The localized text shown while the service exits, or null.</summary>
    string? ExitingText { get; }

    /// <summary>The application icon, or null when it cannot be loaded.</summary>
    Icon? AppIcon { get; }

    /// <summary>The full version string, for example "1.2.3.4 Release".</summary>
    string Version { get; }

    /// <summary>The version number part of <see cref="Version"/>.</summary>
    string VersionCode { get; }

    /// <summary>The build type part of <see cref="Version"/>.</summary>
    string VersionType { get; }

    /// <summary>The update channel of the installation.</summary>
    OmahaChannel OmahaChannel { get; }

    /// <summary>The cohort of the update channel; empty when unknown.</summary>
    string OmahaChannelVersion { get; }

    /// <summary>The release channel the build reports under, derived from <see cref="OmahaChannel"/>.</summary>
    ReleaseChannel ReleaseChannel { get; }

    /// <summary>The updater's application id; empty when not installed through the updater.</summary>
    string OmahaAppId { get; }

    /// <summary>The Windows version.</summary>
    Version WindowsVersion { get; }

    /// <summary>Whether Windows is Windows 11 or later.</summary>
    bool IsAtLeastWindows11 { get; }

    /// <summary>Where the installer put the program.</summary>
    BattlestarInstallerFolderType InstallFolderType { get; }

    /// <summary>The updater's version and cohort, for side-by-side installations; otherwise null.</summary>
    GoogleUpdaterDetails? OmahaDetails { get; }

    /// <summary>The parameters the installer was run with, or null when none are stored.</summary>
    BattlestarInstallerParams BattlestarInstallerParams { get; }

    /// <summary>Whether the program runs from an installation.</summary>
    bool IsInstalled { get; }

    /// <summary>Whether the program runs from a side-by-side (SxSU) installation.</summary>
    bool IsInstalledInSxsuMode { get; }

    /// <summary>The user the program was first launched by, as stored at install; may be null.</summary>
    string RegistryUserName { get; }

    /// <summary>The path of the bootstrapper, which starts (and updates) the service.</summary>
    string BootstrapperExePath { get; }

    /// <summary>The folder of the service's executable.</summary>
    string ServiceExeDir { get; }

    /// <summary>The folder of the emulator's runtime files.</summary>
    string EmulatorRuntimeDir { get; }

    /// <summary>The folder of the emulator's images.</summary>
    string ImagesRootDir { get; }

    /// <summary>The folder of the vendor images.</summary>
    string VendorRootDir { get; }

    /// <summary>The emulator's root file system; null when the images provide it.</summary>
    string? EmulatorRootFileSystem { get; }

    /// <summary>The emulator's BIOS file.</summary>
    string EmulatorBios { get; }

    /// <summary>The folder of the drivers.</summary>
    string DriverDir { get; }

    /// <summary>The folder of content files.</summary>
    string ContentDir { get; }

    /// <summary>The user's local app data folder for this product.</summary>
    string LocalAppDataDir { get; }

    /// <summary>The folder of the log files.</summary>
    string DefaultLogDir { get; }

    /// <summary>The drive letter of the installation folder.</summary>
    string InstallFolderDriveLetter { get; }

    /// <summary>The drive letter of the user's app data folder.</summary>
    string UserAppDataFolderDriveLetter { get; }

    /// <summary>Whether internal settings are turned on for this user.</summary>
    bool IsInternalSettingsOn { get; }

    /// <summary>Whether the system compatibility check is delayed until the UI is visible.</summary>
    bool EnableDelayedCompatibilityCheck { get; }

    /// <summary>The recorder's log source, or null for the default.</summary>
    int? RecorderLogSource { get; }

    /// <summary>The id of this Windows installation for the recorder.</summary>
    string RecorderBattlestarWindowsId { get; }

    /// <summary>The folder of the recorder's delegate library; empty when not found.</summary>
    string RecorderDelegateLibDllDir { get; }

    /// <summary>The path of the crash handler's executable; empty when not found.</summary>
    string CrashpadHandlerExePath { get; }

    /// <summary>The path of the tracing library; empty when not found.</summary>
    string CPerfettoDllPath { get; }

    /// <summary>The variant installed now.</summary>
    InstallVariant GetCurrentVariant();

    /// <summary>The variant staged for the next start.</summary>
    InstallVariant GetStagedVariant();

    /// <summary>The variant the installation is moving to.</summary>
    InstallVariant GetTargetVariant();

    /// <summary>The version the installation is moving to, or null.</summary>
    string? GetTargetPv();

    /// <summary>The version staged to be applied next; empty when none.</summary>
    string GetStagedVersion();

    /// <summary>The updater's current "ap" value, or null when it can't be read.</summary>
    ApValue? GetCurrentApValue();
}
