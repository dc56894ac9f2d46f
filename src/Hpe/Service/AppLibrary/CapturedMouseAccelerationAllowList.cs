/*
 * Decides whether captured mouse acceleration is forced on for a package, using a fixed table
 * keyed by package name with an optional version cap.
 */
using System.Collections.Generic;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.AppLibrary
{
    public class CapturedMouseAccelerationAllowList : ICapturedMouseAccelerationAllowList
    {
        private readonly Dictionary<string, long?> _forceCapturedMouseAccelerationEnabledAllowList =
            new Dictionary<string, long?>
            {
                { "com.com2us.chronicles.android.google.kr.normal", null },
                { "com.dogbytegames.offtheroad", null },
                { "com.farmadventure.global", null },
                { "com.glu.zbs", null },
                { "com.kakaogames.gdtskr", null },
                { "com.netease.ko", null },
                { "com.square_enix.android_googleplay.RSRS", null },
                { "com.tiramisu.driftmax2", null }
            };

        public bool IsCapturedMouseAccelerationOn(string packageName, long packageVersion)
        {
            // Package names not in the table get false; matching uses the dictionary's default
            // ordinal, case-sensitive comparer.
            if (!_forceCapturedMouseAccelerationEnabledAllowList.ContainsKey(packageName))
            {
                return false;
            }

            // A null cap enables every version, while a cap v disables versions at or above it;
            // with v = 100, version 99 returns true and version 100 returns false.
            long? versionFromAllowList = _forceCapturedMouseAccelerationEnabledAllowList[packageName];
            if (versionFromAllowList != null && packageVersion >= versionFromAllowList.Value)
            {
                return false;
            }

            return true;
        }
    }
}
