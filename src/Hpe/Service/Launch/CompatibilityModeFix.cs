/*
 * Strips compatibility-layer flags in two separate attempts: first from the environment variable,
 * then from the registry entry for the entry assembly's location. Each attempt catches and logs
 * its own exception, so a failure in the first still lets the second run and nothing reaches the
 * caller.
 */
using System;
using System.Reflection;
using Google.Play.Games.Logging;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Launch
{
  internal static class CompatibilityModeFix
  {
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Removes compatibility flags from client binary and shared service environment.
    /// </summary>
    internal static void FixCompatibilityIssues()
    {
      try
      {
        if (CompatibilityFixer.FixCompatLayerEnvironmentVariable())
        {
          _log.Warn($"Stripped bad service environment compatibility flags.");
        }
      }
      catch (Exception ex)
      {
        _log.Error($"Error while stripping service environment compatibility flags: {ex:full}");
      }

      try
      {
        var serviceLocation = Assembly.GetEntryAssembly().Location;
        // The registry fix is told that the service binary is not an x86 app.
        var isX86App = false;
        if (CompatibilityFixer.FixCompatLayerRegistry(serviceLocation, isX86App))
        {
          _log.Warn($"Stripped bad service registry compatibility flags.");
        }
      }
      catch (Exception ex)
      {
        _log.Error($"Error while stripping service registry compatibility flags: {ex:full}");
      }
    }
  }
}
