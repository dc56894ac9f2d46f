/*
 * Finds a PC game's registry values, registry keys and executable on disk by probing registry
 * locations in a fixed order. FindRegValue and FindRegKey each try LocalMachine before CurrentUser
 * and, within each hive, the 64-bit view before the 32-bit view, stopping at the first hit.
 * LocateGameExeFullPath reads the install location through FindRegValue, then tries several ways
 * of turning it into an existing executable path, checking existence through the injected file
 * operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Microsoft.Win32;
using LogPrivacy = Google.Hpe.Utils.Logging.PrivacyLevel;
using Strings = System.Runtime.CompilerServices.FormattableStringFactory;

namespace Google.Hpe.Service.AppLibrary
{
  public class PcGameLibraryUtil : IPcGameLibraryUtil
  {
    public PcGameLibraryUtil(IRegistryUtils registryUtils, IIoOperations ioOperations)
    {
      _registryUtils = Require.NotNull(registryUtils);
      _ioOperations = Require.NotNull(ioOperations);
    }

    /// <summary>
    /// Joins the base directory and the executable name, then reports whether that file exists. If
    /// Path.Combine throws, the error is logged and the result is false with a null path. A
    /// successful join of a missing file also returns false, but the combined path stays set.
    /// </summary>
    private bool TryGetGameExePath(string basePath, string exeFilename, out string gamePathExe)
    {
      try
      {
        gamePathExe = Path.Combine(basePath, exeFilename);
      }
      catch (Exception e)
      {
        _log.Warn(Strings.Create(
          "Failed to combine paths '{0}' and '{1}': {2:full}",
          new object[] { basePath, exeFilename, e }));
        gamePathExe = null;
        return false;
      }

      return _ioOperations.FileExists(gamePathExe);
    }

    /// <summary>
    /// Tries three candidates in order and returns the first that exists: the raw registry value
    /// joined with the executable name, the same value with surrounding double quotes trimmed, and
    /// finally the trimmed value itself taken as a full path.
    /// </summary>
    public string LocateGameExeFullPath(LaunchingDetails launchingDetails)
    {
      var path = FindRegValue(launchingDetails.LaunchRegistryLocation);
      if (path is null)
      {
        _log.Warn(
          Strings.Create("launchRegistryLocation could not be found for"),
          Strings.Create("{0}", launchingDetails.LaunchRegistryLocation));
        return null;
      }
      if (TryGetGameExePath(path, launchingDetails.ExecutableFilename, out var gamePathExe))
      {
        return gamePathExe;
      }

      // Trim strips quote characters only at either end. For example, a value stored as
      // "C:\Games\X" including the quotes is retried as C:\Games\X.
      path = path.Trim('"');
      if (TryGetGameExePath(path, launchingDetails.ExecutableFilename, out gamePathExe))
      {
        return gamePathExe;
      }

      // This third attempt treats the registry value as the executable itself rather than its
      // folder. GetFullPath exceptions are swallowed, so every miss ends in the same warning and a
      // null result.
      try
      {
        gamePathExe = Path.GetFullPath(path);
        if (_ioOperations.FileExists(gamePathExe))
        {
          return gamePathExe;
        }
      }
      catch (Exception)
      {
        // Ignore Exception and log a warning below.
      }

      _log.Warn(
          Strings.Create("Couldn't find exe file for registry location '{0}' and", path),
          Strings.Create("filename '{0}'", launchingDetails.ExecutableFilename));
      return null;
    }

    /// <summary>
    /// Returns defaultValue only when none of the four hive and view combinations yields a string.
    /// A value of a non-string registry type becomes null through the as-string cast, so it counts
    /// as absent.
    /// </summary>
    public string FindRegValue(
        RegistryLocation registryLocation,
        string defaultValue = null)
    {
      var keyPath = registryLocation.Path;
      var valueName = registryLocation.ValueName;
      var registryHives = new List<RegistryHive>();
      registryHives.Add(RegistryHive.LocalMachine);
      registryHives.Add(RegistryHive.CurrentUser);

      var registryViews = new List<RegistryView>();
      registryViews.Add(RegistryView.Registry64);
      registryViews.Add(RegistryView.Registry32);

      foreach (var registryHive in registryHives)
      {
        foreach (var registryView in registryViews)
        {
          var value = _registryUtils.GetRegistryValue(
              keyPath: keyPath,
              name: valueName,
              defaultValue: null,
              hive: registryHive,
              view: registryView) as string;
          if (value is not null)
          {
            return value;
          }
        }
      }
      return defaultValue;
    }

    /// <summary>
    /// Probes in the same order as FindRegValue and opens the key read-only. Unlike FindRegValue, a
    /// miss in all four combinations throws ArgumentException instead of returning a default.
    /// </summary>
    public RegistryKey FindRegKey(RegistryLocation registryLocation)
    {
      var keyPath = registryLocation.Path;
      var registryHives = new List<RegistryHive>();
      registryHives.Add(RegistryHive.LocalMachine);
      registryHives.Add(RegistryHive.CurrentUser);

      var registryViews = new List<RegistryView>();
      registryViews.Add(RegistryView.Registry64);
      registryViews.Add(RegistryView.Registry32);

      foreach (var registryHive in registryHives)
      {
        foreach (var registryView in registryViews)
        {
          var registryKey = _registryUtils.GetRegistryKey(
              keyPath: keyPath,
              hive: registryHive,
              view: registryView,
              writable: false);
          if (registryKey is not null)
          {
            return registryKey;
          }
        }
      }
      throw new ArgumentException("Could not find registry key: " + keyPath + ".");
    }

    private readonly IRegistryUtils _registryUtils;
    private readonly IIoOperations _ioOperations;

    #region Logger members

    private static readonly Logger _log = Logger.ForEnclosingType();

    #endregion
  }
}
