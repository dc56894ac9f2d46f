using System;
using System.Collections.Generic;
using Google.Play.Games.Logging;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Utils;

namespace Google.Hpe.Service.Util
{
    public static class FpsCapsPolicy
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private const int SilverTierAndBelowFpsDefault = 30;
        private const int GoldTierPlusFpsDefault = 60;
        private const int MaxFpsOptions = 5;

        private static Dictionary<int, List<int>> FpsCapOptions { get; } = new()
        {
            { 240, new List<int> { 30, 60, 90, 120, 240 } },
            { 300, new List<int> { 30, 60, 100, 150, 300 } },
            { 360, new List<int> { 30, 60, 90, 120, 360 } },
            { 480, new List<int> { 30, 60, 120, 240, 480 } },
        };
        /// <summary>
        /// Fills in the cap options, the chosen cap and the vsync period for one refresh rate. A
        /// refresh rate of 0 yields no options and a cap of 0.
        /// </summary>
        public static void SetFpsCapOptionsOnDisplaySettings(
            int refreshRate,
            Tier machineTier,
            GameSetting gameSetting,
            AndroidDisplaySettings displaySettings)
        {

            List<int> availableFpsCaps = GetAvailableFpsCapOptions(refreshRate);
            displaySettings.AvailableFpsCaps.Add(availableFpsCaps);
            displaySettings.FpsCap = GetFpsCap(machineTier, availableFpsCaps, gameSetting);
            displaySettings.VsyncPeriodNs = MonitorUtils.ConvertHertzToPeriodNs((uint)refreshRate);
        }

        public static List<int> GetAvailableFpsCapOptions(int refreshRate)
        {
            // A refresh rate of 0 is invalid, however this case is sometimes reachable. When this
            // occurs log it and return an empty set.
            if (refreshRate == 0)
            {
                _log.Warn($"Refresh rate set to 0. Returning empty option set.");
                return new List<int>();
            }

            // Return a pre-calculated fps cap list if the refresh rate matches one of ours.
            if (FpsCapOptions.TryGetValue(refreshRate, out var availableFpsCaps))
            {
                // This returns the shared list stored in the table, so callers must not modify it.
                return availableFpsCaps;
            }

            // Build a custom fps cap list if the refresh rate doesn't match one of our pre-defined
            // lists. Initialize the list of available fps cap options with the two base fps defaults
            // we want to be available in all cases.
            availableFpsCaps = new List<int>(MaxFpsOptions)
                { SilverTierAndBelowFpsDefault };
            // 60 is offered only when the display can reach it. For 50 Hz the result is just 30,
            // 50.
            if (refreshRate >= GoldTierPlusFpsDefault)
            {
                availableFpsCaps.Add(GoldTierPlusFpsDefault);
            }

            // From the silver tier default up to half the refresh rate, see if we can discover more
            // fps cap options that are evenly divisible into the refresh rate of this monitor.
            for (int fpsCapTarget = SilverTierAndBelowFpsDefault; fpsCapTarget <= refreshRate >> 1; fpsCapTarget++)
            {
                if (refreshRate % fpsCapTarget == 0 && !availableFpsCaps.Contains(fpsCapTarget))
                {
                    availableFpsCaps.Add(fpsCapTarget);
                }

                // Stop at four entries so the refresh rate itself still fits within MaxFpsOptions.
                if (availableFpsCaps.Count == MaxFpsOptions - 1)
                {
                    break;
                }
            }

            // The native refresh rate is always an option, and it is added only once.
            if (!availableFpsCaps.Contains(refreshRate))
            {
                availableFpsCaps.Add(refreshRate);
            }

            availableFpsCaps.Sort();
            return availableFpsCaps;
        }


        public static int GetFpsCap(Tier machineTier, List<int> availableCaps, GameSetting gameSetting)
        {
            if (availableCaps.Count == 0)
            {
                _log.Warn($"List of Fps Cap options is empty.");
                return 0;
            }

            // Check to see if the user pref for the fps cap is valid. If so return that value
            var fpsCapSetting = gameSetting?.FpsCapSetting;
            // A saved cap is honoured only if it appears in the current list. For example, a cap
            // saved on another display may not be offered here.
            if (fpsCapSetting != null)
            {
                if (availableCaps.Contains(fpsCapSetting.FpsCap))
                {
                    return fpsCapSetting.FpsCap;
                }
            }

            _log.Info($"User setting for fps cap is not valid. Falling back to tier based default.");

            // Fallback to the defaults
            var sixtyFpsIsOption = availableCaps.Contains(GoldTierPlusFpsDefault);
            // Gold and Platinum machines get 60 only when 60 is offered; every other case falls
            // back to 30.
            var fpsCap = machineTier is Tier.Gold or Tier.Platinum && sixtyFpsIsOption
                ? GoldTierPlusFpsDefault
                : SilverTierAndBelowFpsDefault;

            return fpsCap;
        }
    }
}
