/*
 * Builds a snapshot of the service's runtime environment at construction. Its inputs are a
 * BattlestarStartupEnvironment, the 64-bit HKLM registry, the process's current directory, service
 * settings, and string and icon resources. The constructor fills most properties in a fixed order
 * because later values read earlier ones: the Omaha app id feeds the ap cohort read, both feed the
 * Omaha channel, and that feeds the release channel. The variant, staged-version and target-pv
 * getters instead read the registry on each call. Protected virtual Get...Value methods and
 * GetRegistryValue let a subclass replace individual inputs.
 */
using System;
using System.Drawing;
using System.IO;
using Google.Hpe.Service.Properties;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Resources;
using Microsoft.Win32;
using Logging = Google.Play.Games.Logging;
using Metrics = Google.Play.Games.Metrics;

namespace Google.Hpe.Service
{
  public class DefaultBattlestarEnvironmentImpl : IBattlestarEnvironment
  {
    private const string ContentFolderName = "content";
    private const string InternalSettingsModeFileName = "GPGInternalSettingsMode.txt";
    private const string VersionTypeLocal = "Local";
    /// <summary>
    /// Registry key, read in the 64-bit HKLM view, whose "pv" value and whose "cohort" subkey's
    /// default value fill the updater details in side-by-side installs.
    /// </summary>
    private const string GUpdaterClientStateKey =
        "SOFTWARE\\WOW6432Node\\Google\\Update\\ClientState\\{44FC7FE2-65CE-487C-93F4-EDEE46EEAAAB}";
    private const string VersionTypeUnknown = "Unknown";

    private static readonly Logging.Logger _log = Logging.Logger.ForTag("Environment");

    private readonly BattlestarStartupEnvironment _battlestarStartupEnvironment;
    private readonly string _flatHomeDir;

    public DefaultBattlestarEnvironmentImpl(
        BattlestarStartupEnvironment battlestarStartupEnvironment)
    {
      // Assigned first because the getters used by the following Get...Value calls read from it.
      _battlestarStartupEnvironment = battlestarStartupEnvironment;
      _flatHomeDir = GetFlatHomeDirValue();
      // The relative-path values below resolve against the process's current directory at the
      // moment of construction, so a later change of current directory does not move them.
      ImagesRootDir = GetImagesRootDirValue();
      VendorRootDir = GetVendorRootDirValue();
      EmulatorRootFileSystem = GetEmulatorRootFileSystemValue();
      EmulatorBios = GetEmulatorBiosValue();
      DriverDir = GetDriverDirValue();
      // A drive letter that cannot be determined falls back to "C"; e.g. a ServiceExeDir of
      // "D:\Games\Svc" gives "D".
      InstallFolderDriveLetter = GetDriveLetter(ServiceExeDir) ?? "C";
      UserAppDataFolderDriveLetter = GetDriveLetter(LocalAppDataDir) ?? "C";

      InstallerRelation installerRelation = _battlestarStartupEnvironment.InstallerRelation;
      GetVersionValues(installerRelation, out string versionCode, out string versionType,
          out string version);
      VersionCode = versionCode;
      VersionType = versionType;
      Version = version;

      WindowsVersion = RegistryUtils.WindowsOsVersion;

      // OmahaAppId must be set before GetCurrentApValue, which returns null while it is empty; in
      // that case OmahaChannelVersion becomes "" and both channels are computed from the empty
      // values.
      OmahaAppId = GetOmahaAppIdValue(installerRelation);
      OmahaChannelVersion = GetCurrentApValue()?.Cohort ?? "";
      OmahaChannel = OmahaChannelConverter.ComputeOmahaChannel(OmahaAppId, OmahaChannelVersion,
          IsDev);
      ReleaseChannel = ReleaseChannelConverter.GetReleaseChannel(OmahaChannel,
          isPublicBuild: false, isDev: IsDev);

      OmahaDetails = CreateGoogleUpdaterDetails(IsInstalledInSxsuMode);

      BattlestarInstallerParams = GetBattlestarInstallerParams();

      // In dev runs the settings file is not consulted and IsInternalSettingsOn stays false.
      if (!IsDev)
      {
        IsInternalSettingsOn = GetIsInternalSettingsOn(LocalAppDataDir);
      }

      // We delay compatibility check in release build. Otherwise a popup will
      // be shown to user which will have interruptive user experience.
      EnableDelayedCompatibilityCheck = !IsDev;
      ContentDir = GetContentDirValue();
      RecorderLogSource = GetRecorderLogSourceValue();
      RecorderBattlestarWindowsId = GetRecorderBattlestarWindowsId();

      // These three are copied straight from the startup environment and each is logged as name =
      // value.
      RecorderDelegateLibDllDir = battlestarStartupEnvironment.RecorderDelegateLibDllDir;
      _log.Info($"{nameof(RecorderDelegateLibDllDir)} = {RecorderDelegateLibDllDir}");
      CrashpadHandlerExePath = battlestarStartupEnvironment.CrashpadHandlerExePath;
      _log.Info($"{nameof(CrashpadHandlerExePath)} = {CrashpadHandlerExePath}");
      CPerfettoDllPath = battlestarStartupEnvironment.CPerfettoDllPath;
      _log.Info($"{nameof(CPerfettoDllPath)} = {CPerfettoDllPath}");
    }

    /// <summary>
    /// Returns null outside side-by-side mode or when neither registry value is present; otherwise
    /// only non-empty values are set, e.g. pv "1.2.3" with no cohort yields details carrying only
    /// ClientVersion.
    /// </summary>
    private Metrics.GoogleUpdaterDetails? CreateGoogleUpdaterDetails(bool isInstalledInSxsuMode)
    {
      // if not sxsu, we don't care: this only matters during upgrade/downgrade of a running instance
      if (!isInstalledInSxsuMode)
        return null;

      string? updaterClientVersion =
          GetRegistryValue(GUpdaterClientStateKey, "pv", defaultValue: null,
                  RegistryHive.LocalMachine, RegistryView.Registry64)
              as string;
      // The empty name reads the default value of the cohort subkey.
      string? cohortTag =
          GetRegistryValue(GUpdaterClientStateKey + "\\cohort", name: "", defaultValue: null,
                  RegistryHive.LocalMachine, RegistryView.Registry64)
              as string;

      if (string.IsNullOrEmpty(updaterClientVersion) && string.IsNullOrEmpty(cohortTag))
        return null;

      Metrics.GoogleUpdaterDetails updaterDetails = new Metrics.GoogleUpdaterDetails();
      if (!string.IsNullOrEmpty(updaterClientVersion))
      {
        updaterDetails.ClientVersion = updaterClientVersion;
      }

      if (!string.IsNullOrEmpty(cohortTag))
      {
        updaterDetails.CohortTag = cohortTag;
      }
      return updaterDetails;
    }

    public string ImagesRootDir { get; }

    private string GetImagesRootDirValue()
    {
      // Resolved against the current directory, e.g. a current directory of C:\App\service gives
      // C:\App\emulator\avd.
      return Path.GetFullPath("../emulator/avd");
    }

    public string VendorRootDir { get; }

    private string GetVendorRootDirValue()
    {
      return Path.Combine(_battlestarStartupEnvironment.LocalAppDataDir, "vendor");
    }

    public string? EmulatorRootFileSystem { get; }

    private string? GetEmulatorRootFileSystemValue()
    {
      // Intentionally set to null. The emulator will use AVDs for RootFileSystem.
      return null;
    }

    public string EmulatorBios { get; }

    private string GetEmulatorBiosValue()
    {
      return Path.GetFullPath(@"..\emulator\avd\bios.rom");
    }

    private static string GetFlatHomeDirValue()
    {
      return null;
    }

    public string BootstrapperExePath
    {
      get { return _battlestarStartupEnvironment.BootstrapperExePath; }
    }

    public string ServiceExeDir
    {
      get { return _battlestarStartupEnvironment.ServiceExeDir; }
    }

    public string EmulatorRuntimeDir
    {
      // Unlike the stored paths, this is recomputed on each read from the startup environment's
      // current version directory.
      get { return Path.Combine(_battlestarStartupEnvironment.CurrentVersionDir, "emulator"); }
    }

    public bool IsDev
    {
      get { return _battlestarStartupEnvironment.IsDev; }
    }

    public string DriverDir { get; }

    protected virtual string GetDriverDirValue()
    {
      // An empty or missing setting logs a warning and yields an empty string instead of a path.
      var driverDir = Settings.Default.DriverDir;
      if (!string.IsNullOrEmpty(driverDir))
      {
        return Path.GetFullPath(driverDir);
      }

      _log.Warn("DriverDir value missing from Service settings");
      return "";
    }

    public string LocalAppDataDir
    {
      get { return _battlestarStartupEnvironment.LocalAppDataDir; }
    }

    public string InstallFolderDriveLetter { get; }

    public string UserAppDataFolderDriveLetter { get; }

    private static string? GetDriveLetter(string path)
    {
      try
      {
        // DriveInfo.Name is a root such as "D:\", so its first character is the letter; paths that
        // DriveInfo rejects, such as null, are logged and give null.
        return new DriveInfo(path).Name.Substring(0, 1);
      }
      catch (Exception e)
      {
        _log.Warn($"Could not get drive letter from path {path}: {e}");
      }
      return null;
    }

    public string DefaultLogDir
    {
      get { return _battlestarStartupEnvironment.DefaultLogDir; }
    }

    public bool IsInstalled
    {
      get { return _battlestarStartupEnvironment.IsInstalled; }
    }

    public bool IsInstalledInSxsuMode
    {
      get { return _battlestarStartupEnvironment.IsInstalledInSxsuMode; }
    }

    public string ProductName
    {
      get { return _battlestarStartupEnvironment.ProductName; }
    }

    public string? ApplicationName
    {
      get
      {
        // ResourceManager.GetString returns null when no resource has the given name, so
        // ApplicationName may be null.
        return StringResources.ResourceManager.GetString(
            _battlestarStartupEnvironment.ApplicationNameResourceName,
            culture: StringResources.Culture);
      }
    }

    /// <summary>
    /// Returns an empty string if <see cref="ApplicationName"/> is null.
    /// </summary>
    public string ApplicationNameWithSuffix => ApplicationName ?? "";

    public string? ExitingText
    {
      get
      {
        return StringResources.ResourceManager.GetString(
            _battlestarStartupEnvironment.ExitingTextResourceName,
            culture: StringResources.Culture);
      }
    }

    public Icon? AppIcon
    {
      get
      {
        try
        {
          // A lookup failure, or a resource that is not an Icon and fails the cast, is logged and
          // turned into null instead of propagating.
          return (Icon?)AppIconResources.ResourceManager.GetObject(
              _battlestarStartupEnvironment.AppIconResourceName);
        }
        catch (Exception ex)
        {
          _log.Error($"Error getting AppIcon; app may be crashy! {ex:full}");
          return null;
        }
      }
    }

    public string Version { get; }

    public string VersionCode { get; }

    public string VersionType { get; }

    protected virtual void GetVersionValues(InstallerRelation installerRelation,
        out string versionCode, out string versionType, out string version)
    {
      if (installerRelation == InstallerRelation.PortableInstaller)
      {
        versionCode = GetLocalVersionCode();
        versionType = VersionTypeLocal;
        version = versionCode + " " + versionType;
        return;
      }

      // In normal operation, the version key value will be provided by Omaha and will be of the
      // form "[major].[minor].[patch].[build_number] [build_type]". (We don't rely on this value
      // being perfectly well-formed.) If for some reason we can't read information from the
      // registry, we construct an "unknown" version value from the executable's version code.
      var versionString = (string?)GetRegistryValue(
          _battlestarStartupEnvironment.RegistryKeyPath + @"\version",
          "", "", RegistryHive.LocalMachine, RegistryView.Registry64);
      if (!string.IsNullOrEmpty(versionString))
      {
        var versionComponents = versionString.Split();
        versionCode = versionComponents[0];
        versionType = versionComponents.Length > 1 ? versionComponents[1] : "";
        version = versionString;
        return;
      }

      versionCode = GetLocalVersionCode();
      versionType = VersionTypeUnknown;
      version = versionCode + " " + versionType;
    }

    protected virtual string GetLocalVersionCode()
    {
      // GetType() returns the runtime type, so a subclass defined in another assembly reports that
      // assembly's file version.
      return System.Diagnostics.FileVersionInfo.GetVersionInfo(GetType().Assembly.Location)
          .FileVersion;
    }

    public virtual OmahaChannel OmahaChannel { get; }

    public virtual Metrics.ReleaseChannel ReleaseChannel { get; }

    public virtual Metrics.BattlestarInstallerFolderType InstallFolderType
    {
      get { return _battlestarStartupEnvironment.InstallFolderType; }
    }

    public virtual Metrics.GoogleUpdaterDetails? OmahaDetails { get; }

    public virtual BattlestarInstallerParams BattlestarInstallerParams { get; }

    private BattlestarInstallerParams? GetBattlestarInstallerParams()
    {
      // The value is read as raw bytes; a missing value or one of any other type gives null.
      byte[] installerParamsBytes = GetRegistryValue(_battlestarStartupEnvironment.RegistryKeyPath,
          "InstallerParams", defaultValue: null, RegistryHive.LocalMachine,
          RegistryView.Registry64) as byte[];
      if (installerParamsBytes == null)
      {
        _log.Info("Installer params not present in registry");
        return null;
      }

      try
      {
        // Parsed as a protobuf message; a failed parse is logged and gives null rather than
        // throwing.
        return BattlestarInstallerParams.Parser.ParseFrom(installerParamsBytes);
      }
      catch
      {
        _log.Warn("Cannot parse installer params from registry");
        return null;
      }
    }

    public InstallVariant GetCurrentVariant()
    {
      return GetVariantValue("CurrentVariant");
    }

    public InstallVariant GetStagedVariant()
    {
      return GetVariantValue("StagedVariant");
    }

    public InstallVariant GetTargetVariant()
    {
      // Read from the registry, provided by Omaha via the installer, and subsequently written out
      // by the staging/resetting task, to track which "pv" component (may differ from apply
      // component) matches the version code of the next variant to be installed (whether staged
      // or applied via reset).
      return GetVariantValue("TargetVariant");
    }

    public string? GetTargetPv()
    {
      return GetRegistryValue(_battlestarStartupEnvironment.RegistryKeyPath, "TargetPv", defaultValue: null,
              RegistryHive.LocalMachine, RegistryView.Registry64)
          as string;
    }

    public string GetStagedVersion()
    {
      // Built from the OmahaAppId read at construction.
      var appKeyPath = $"{@"SOFTWARE\WOW6432Node\Google\Update\Clients\"}{OmahaAppId}";
      var commandLine = GetRegistryValue($"{appKeyPath}\\Commands\\apply-new-version", "CommandLine",
              defaultValue: null, RegistryHive.LocalMachine, RegistryView.Registry64)
          as string;
      // A non-empty apply-new-version command line marks a pending update; without it the method
      // returns an empty string instead of the pv.
      var imminent = !string.IsNullOrEmpty(commandLine);
      if (!imminent) return string.Empty;

      return GetRegistryValue(appKeyPath, "pv", string.Empty, RegistryHive.LocalMachine,
          RegistryView.Registry64) as string;
    }

    private InstallVariant GetVariantValue(string keyName)
    {
      // A missing value comes back as the default 0 and is kept only if 0 is a defined enum
      // member; non-int values and undefined numbers fall back to PublicGa.
      if (GetRegistryValue(_battlestarStartupEnvironment.RegistryKeyPath, keyName,
              0, RegistryHive.LocalMachine, RegistryView.Registry64) is int
          registeredValueInt && Enum.IsDefined(typeof(InstallVariant), registeredValueInt))
      {
        return (InstallVariant)registeredValueInt;
      }

      return InstallVariant.PublicGa;
    }

    public Version WindowsVersion { get; }

    public string OmahaAppId { get; }

    protected virtual string GetOmahaAppIdValue(InstallerRelation installerRelation)
    {
      // Portable installs have no app id, which also makes GetCurrentApValue return null and
      // leaves OmahaChannelVersion empty.
      if (installerRelation == InstallerRelation.PortableInstaller)
      {
        return "";
      }

      return (string?)GetRegistryValue(_battlestarStartupEnvironment.RegistryKeyPath, "OmahaAppId",
              "", RegistryHive.LocalMachine, RegistryView.Registry64);
    }

    public string OmahaChannelVersion { get; }

    public string RegistryUserName
    {
      get { return _battlestarStartupEnvironment.RegistryUserName; }
    }

    public ApValue? GetCurrentApValue()
    {
      if (string.IsNullOrEmpty(OmahaAppId))
      {
        return null;
      }

      using RegistryKey? appReg = RegistryUtils.GetRegistryKey(
          "Software\\WOW6432Node\\Google\\Update\\ClientState\\" + OmahaAppId,
          RegistryHive.LocalMachine,
          RegistryView.Registry64);
      if (appReg == null)
      {
        return null;
      }

      // Only a Successful read yields the ap value, any other result gives null, and the using
      // declaration disposes the key when the method returns.
      return ApValueUtils.ReadAp(appReg, out ApValue? ap) == ApValueUtils.ApResult.Successful ? ap :
          null;
    }

    public bool IsInternalSettingsOn { get; }

    protected virtual bool GetIsInternalSettingsOn(string localAppDataDir)
    {
      // The file is looked up in a Google subfolder of the current user's LocalApplicationData
      // folder.
      var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "Google", InternalSettingsModeFileName);

      if (!File.Exists(path)) return false;

      // The trimmed contents must parse as an integer and any non-zero value enables the mode,
      // e.g. "1" or "2" enable, "0" disables, and "yes" logs a warning and disables.
      if (!int.TryParse(File.ReadAllText(path).Trim(), out var isEnabledInt))
      {
        _log.Warn($"internal settings disabled; invalid file format.");
        return false;
      }

      var isEnabled = Convert.ToBoolean(isEnabledInt);
      _log.Info($"internal settings {isEnabled:enabled|disabled}");
      return isEnabled;
    }

    public bool EnableDelayedCompatibilityCheck { get; }

    public string ContentDir { get; }

    protected virtual string GetContentDirValue()
    {
      // Resolved against the current directory at construction time.
      return Path.GetFullPath(ContentFolderName);
    }

    /// <summary>
    /// See BattlestarProductDefaults LogSource registry key.
    /// </summary>
    public int? RecorderLogSource { get; }

    /// <summary>
    /// Returns the LogSource registry key value in BattlestarProductDefaults.
    /// </summary>
    protected virtual int? GetRecorderLogSourceValue()
    {
      // Only a value that boxes as an int survives the as int? cast; a missing or differently
      // typed value gives null.
      return GetRegistryValue(_battlestarStartupEnvironment.RegistryKeyPath, "LogSource",
          defaultValue: null, RegistryHive.LocalMachine, RegistryView.Registry64) as int?;
    }

    public string RecorderBattlestarWindowsId { get; }

    public string RecorderDelegateLibDllDir { get; }

    public string CrashpadHandlerExePath { get; }

    public string CPerfettoDllPath { get; }

    protected virtual string? GetRecorderBattlestarWindowsId()
    {
      // A missing or non-string value gives null.
      return GetRegistryValue(_battlestarStartupEnvironment.RegistryKeyPath,
              "WindowsGuid", defaultValue: null, RegistryHive.LocalMachine,
              RegistryView.Registry64) as
          string;
    }

    public bool IsAtLeastWindows11
    {
      // Compares full versions, so 10.0.22000 and later count while 10.0.19045 does not.
      get { return WindowsVersion >= new Version(10, 0, 22000); }
    }

    /// <summary>
    /// Most registry value reads in this class go through this method, so a subclass can override
    /// it to supply values without the registry; the ap key and Windows version lookups call
    /// RegistryUtils directly instead.
    /// </summary>
    protected virtual object? GetRegistryValue(string keyPath, string name, object? defaultValue,
        RegistryHive registryHive = RegistryHive.LocalMachine,
        RegistryView registryView = RegistryView.Registry64)
    {
      return RegistryUtils.GetRegistryValue(keyPath, name, defaultValue, registryHive, registryView);
    }
  }
}
