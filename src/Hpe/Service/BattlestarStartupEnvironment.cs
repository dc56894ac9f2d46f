/*
 * Works out, once and at construction, where the service's install, versioned files, logs and
 * per-user data live. It combines the running assembly's folder, a configured relative install
 * directory, well-known Windows folders, and values from the 64-bit HKLM registry view under a key
 * built from the product name. The two factories fix the dev or prod product name and resource
 * names. The private constructor then fills every property in a fixed order, because later lookups
 * take earlier results as inputs. All properties are read-only afterwards, so disk and registry
 * changes made later are not seen.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

using Google.Play.Games.Metrics;
using Google.Play.Games.ReleaseInfo;
using Google.Hpe.Utils;

using Microsoft.Win32;

namespace Google.Hpe.Service;

// This class encapsulates the startup environment of BattlestarService
public class BattlestarStartupEnvironment
{
  private const string LocalAppDataDirEngLocalSuffix = " Local";

  // Must be called in prod emulator process
  public static BattlestarStartupEnvironment CreateProd
  (string localAppDataDirSuffix = "", string localAppDataDir = null)
    => new BattlestarStartupEnvironment
    (false, "Play Games", "ApplicationName", "ExitingText_v2025", "AppIcon", localAppDataDirSuffix, localAppDataDir);


  // Must be called in dev emulator process
  public static BattlestarStartupEnvironment CreateDev
  (string localAppDataDirSuffix = "", string localAppDataDir = null)
    => new BattlestarStartupEnvironment
    (true, "Play Games Developer Emulator", "DeveloperEditionName", "ExitingEmulatorText",
      "AppIcon", localAppDataDirSuffix,
      localAppDataDir);

  private BattlestarStartupEnvironment(bool isDev, string productName, string applicationNameResourceName, string exitingTextResourceName, string appIconResourceName, string localAppDataDirSuffix, string localAppDataDir)
  {
    IsDev = isDev;
    ProductName = productName;
    ApplicationNameResourceName = applicationNameResourceName;
    ExitingTextResourceName = exitingTextResourceName;
    AppIconResourceName = appIconResourceName;

    // RegistryKeyPath is an expression over ProductName, so this read and the other registry reads
    // rely on ProductName having been assigned above.
    RegistryInstallFolderPath = GetRegistryInstallFolderPath(RegistryKeyPath);

    RegistryUserName = GetRegistryUserName(RegistryKeyPath);


    ServiceExeDir = GetServiceExeDir();
    // Kept local rather than stored: it is the Program Files location, and it only feeds the
    // bootstrapper path and the Default folder-type check.
    string defaultInstallDir = GetDefaultInstallDirValue(ProductName);

    BootstrapperExePath = GetBootstrapperExePath(defaultInstallDir);

    // Must be called before GetRecorderDelegateLibDllDir
    CurrentVersionDir = GetCurrentVersionDirValue(ServiceExeDir);

    // Must be called before GetInstallFolderType
    InstallerRelation = GetInstallerRelation(
      CurrentVersionDir, RegistryInstallFolderPath);
    // IsInstalledInSxsuMode is computed from InstallerRelation, so moving this above the
    // InstallerRelation assignment would always yield Unset.
    InstallFolderType = GetInstallFolderType(
      IsInstalledInSxsuMode, CurrentVersionDir, defaultInstallDir, RegistryKeyPath);

    RecorderDelegateLibDllDir = GetRecorderDelegateLibDllDir(
      ServiceExeDir, CurrentVersionDir);
    CrashpadHandlerExePath = GetCrashpadHandlerExePath(
      ServiceExeDir, CurrentVersionDir);
    CPerfettoDllPath = GetCPerfettoDllPath(
      ServiceExeDir, CurrentVersionDir);

    // An explicit directory replaces both the data and log locations, so neither the registry nor
    // the per-user SID is consulted.
    if (localAppDataDir != null)
    {
      LocalAppDataDir = localAppDataDir;
      DefaultLogDir = Path.Combine(localAppDataDir, "Logs");
    }
    else
    {
      string defaultLocalAppDataDir = GetDefaultLocalAppDataDir(ProductName, localAppDataDirSuffix);
      // Logs always stay under the default per-product folder, even when the data folder below is
      // redirected to a custom per-user location.
      DefaultLogDir = Path.Combine(defaultLocalAppDataDir, "Logs");
      string customInstallLocationUserAppDataFolder = GetCustomInstallLocationUserAppDataFolder(RegistryKeyPath, localAppDataDirSuffix);
      // The custom folder wins whenever the registry value exists and the user SID can be read;
      // otherwise the default folder is used.
      LocalAppDataDir = customInstallLocationUserAppDataFolder ?? defaultLocalAppDataDir;
    }
  }

  public bool IsDev { get;}

  // Local app data directory
  public string LocalAppDataDir { get; }

  // Log directory (within local app data directory)
  public string DefaultLogDir { get; }

  // Registry install folder path
  public string RegistryInstallFolderPath { get;}

  // Bootstrapper executable path
  public string BootstrapperExePath { get;}

  public string ServiceExeDir { get;}

  public string CurrentVersionDir { get;}

  // Registry user name
  public string RegistryUserName { get; }

  // Installer relation
  public InstallerRelation InstallerRelation { get; }

  // SxSU folder where :Service copies the emulator libs from
  public string RecorderDelegateLibDllDir { get; }

  public string CrashpadHandlerExePath { get; }

  public string CPerfettoDllPath { get; }

  // Is installed in SxSU mode
  public bool IsInstalledInSxsuMode => InstallerRelation == InstallerRelation.InSxsuMode;

  // Is installed
  public bool IsInstalled => InstallerRelation != InstallerRelation.NotInstalled;

  // Install folder type
  public BattlestarInstallerFolderType InstallFolderType { get;}
  public string ProductName { get;}
  /// <summary>
  /// This is a subkey path only; every reader here opens it under LocalMachine in the 64-bit
  /// registry view.
  /// </summary>
  public string RegistryKeyPath => $@"Software\Google\{ProductName}";
  public string ApplicationNameResourceName { get; }
  public string ExitingTextResourceName { get; }
  public string AppIconResourceName { get; }

  /// <summary>
  /// The suffix is appended to the product name in building the path.
  /// </summary>
  private static string GetDefaultLocalAppDataDir(
    string productName, string localAppDataDirSuffix)
  {
    // The suffix is joined with no separator, so product "P" and suffix " Local" give
    // <LocalAppData>\Google\P Local.
    string parent = Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData);
    return Path.Combine(parent, "Google", productName + localAppDataDirSuffix);

  }

  private static string GetCustomInstallLocationUserAppDataFolder(
    string registryKeyPath, string localAppDataDirSuffix)
  {
    // The null default and the "as string" cast both make an absent or non-string value end as
    // null, which disables the custom location.
    string installFolder = RegistryUtils.GetRegistryValue(
      registryKeyPath,
      "CustomInstallLocationUserAppDataFolder",
      null, Microsoft.Win32.RegistryHive.LocalMachine,
      Microsoft.Win32.RegistryView.Registry64) as string;
    if (installFolder == null)
    {
      return null;
    }

    string userSid;
    try
    {
      // The SID names the per-user subfolder; the identity is disposed as soon as the SID string
      // has been copied out.
      using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent())
      {
        userSid = windowsIdentity.User?.Value;
      }
    }
    catch (System.Security.SecurityException)
    {
      // Failing to read the identity quietly falls back to the default local app data folder
      // rather than aborting startup.
      return null;
    }

    if (userSid == null)
    {
      return null;
    }

    // With the registry folder D:\Data, SID <sid> and suffix " Local", the result is D:\Data\<sid>
    // Local.
    return Path.Combine(installFolder, userSid + localAppDataDirSuffix);
  }

  private static string GetCurrentVersionDirValue(string serviceExeDir)
  {
    // The setting is resolved against the service's folder and normalized, so the setting ".."
    // with C:\X\svc gives C:\X; a rooted setting replaces the base entirely.
    if (!string.IsNullOrEmpty(Properties.Settings.Default.InstallDir))
    {
      return Path.GetFullPath(Path.Combine(
        serviceExeDir, Properties.Settings.Default.InstallDir));
    }

    // Empty means unknown: GetInstallerRelation then reports NotInstalled, and the emulator
    // lookups combine a relative "emulator" path.
    return "";
  }

  private static string GetDefaultInstallDirValue(string productName)
    => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      "Google", productName);

  private static string GetServiceExeDir()
  {
    try
    {
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
    catch
    {
      // Any failure reading the assembly location falls back to the process's working directory.
      return Environment.CurrentDirectory;
    }
  }

  private static string GetRecorderDelegateLibDllDir(
    string serviceExeDir, string currentVersionDir)
  {
    // A copy beside the service executable takes priority over the versioned emulator folder.
    if (File.Exists(Path.Combine(serviceExeDir, "recorder_delegate_lib.dll")))
    {
      return serviceExeDir;
    }

    string emulatorDLLsDir = Path.Combine(currentVersionDir, "emulator");
    if (File.Exists(Path.Combine(emulatorDLLsDir, "recorder_delegate_lib.dll")))
    {
      return emulatorDLLsDir;
    }

    // Empty, not null, signals that neither location holds the library.
    return "";
  }

  /// <summary>
  /// Uses the same search order as the recorder lookup, but returns the full file path instead of
  /// its directory, or empty when neither exists.
  /// </summary>
  private static string GetFilePathInServiceOrEmulatorDir(string fileName, string serviceExeDir, string currentVersionDir)
  {
    var filePathInServiceExeDir = Path.Combine(serviceExeDir, fileName);
    if (File.Exists(filePathInServiceExeDir))
    {
      return filePathInServiceExeDir;
    }

    var filePathInEmulatorDir = Path.Combine(Path.Combine(currentVersionDir, "emulator"), fileName);
    if (File.Exists(filePathInEmulatorDir))
    {
      return filePathInEmulatorDir;
    }

    return "";
  }

  private static string GetCrashpadHandlerExePath(string serviceExeDir, string currentVersionDir)
  {
    return GetFilePathInServiceOrEmulatorDir("crashpad_handler.exe", serviceExeDir, currentVersionDir);
  }

  private static string GetCPerfettoDllPath(string serviceExeDir, string currentVersionDir)
  {
    return GetFilePathInServiceOrEmulatorDir("cperfetto.dll", serviceExeDir, currentVersionDir);
  }

  /// <summary>
  /// Only builds the path under Program Files; whether the file exists is not checked.
  /// </summary>
  private static string GetBootstrapperExePath(string defaultInstallDir)
    => Path.Combine(defaultInstallDir, "Bootstrapper.exe");

  /// <summary>
  /// A missing value gives the "" default and a non-string value gives null; GetInstallerRelation
  /// treats both as not installed.
  /// </summary>
  private static string GetRegistryInstallFolderPath(string registryKeyPath)
    => RegistryUtils.GetRegistryValue(
         registryKeyPath, "InstallFolder",
         "", Microsoft.Win32.RegistryHive.LocalMachine,
         Microsoft.Win32.RegistryView.Registry64) as string;

  private static string GetRegistryUserName(string registryKeyPath)
    => RegistryUtils.GetRegistryValue(
         registryKeyPath, "UserName",
         null, Microsoft.Win32.RegistryHive.LocalMachine,
         Microsoft.Win32.RegistryView.Registry64) as string;

  /// <summary>
  /// Only a current version folder equal to &lt;InstallFolder&gt;\current counts as an SxSU
  /// install. For example, InstallFolder C:\P with current version dir C:\P\current\ matches after
  /// normalization.
  /// </summary>
  private static InstallerRelation GetInstallerRelation(
    string currentVersionDir, string registryInstallFolderPath)
  {
    if (string.IsNullOrEmpty(currentVersionDir) ||
        string.IsNullOrEmpty(registryInstallFolderPath))
    {
      return InstallerRelation.NotInstalled;
    }

    var currentDir = Path.Combine(registryInstallFolderPath, "current");
    if (!PathEqual(currentDir, currentVersionDir))
    {
      return InstallerRelation.NotInstalled;
    }

    return InstallerRelation.InSxsuMode;
  }

  /// <summary>
  /// Both paths are made absolute, stripped of trailing separators and compared case-insensitively.
  /// A path that GetFullPath rejects makes the result false rather than throwing.
  /// </summary>
  private static bool PathEqual(string path1, string path2)
  {
    try
    {
      return Path.GetFullPath(path1)
        .TrimEnd(Path.DirectorySeparatorChar).Equals(
          Path.GetFullPath(path2)
            .TrimEnd(Path.DirectorySeparatorChar),
          StringComparison.InvariantCultureIgnoreCase);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Checks run in order: not SxSU gives Unset, then the default Program Files location gives
  /// Default. Otherwise the presence of any string under CustomInstallLocationProgramFilesFolder,
  /// even an empty one, picks ProgramFilesDir over UserAppDataDir.
  /// </summary>
  private static BattlestarInstallerFolderType GetInstallFolderType(
    bool isInstalledInSxsuMode, string currentVersionDir,
    string defaultInstallDir, string registryKeyPath)
  {
    if (!isInstalledInSxsuMode)
    {
      return BattlestarInstallerFolderType.Unset;
    }

    string installFolderPath = Path.Combine(defaultInstallDir, "current");
    if (PathEqual(currentVersionDir, installFolderPath))
    {
      return BattlestarInstallerFolderType.Default;
    }

    string programFilesInstallLocation = RegistryUtils.GetRegistryValue(
      registryKeyPath,
      "CustomInstallLocationProgramFilesFolder",
      null, Microsoft.Win32.RegistryHive.LocalMachine,
      Microsoft.Win32.RegistryView.Registry64) as string;
    if (programFilesInstallLocation == null)
    {
      return BattlestarInstallerFolderType.UserAppDataDir;
    }

    return BattlestarInstallerFolderType.ProgramFilesDir;
  }
}
