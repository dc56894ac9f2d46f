/*
 * Holds the active app and the installed-app list. Clone copies the list with ToList, so adding to
 * or removing from a clone's list leaves the original unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;

namespace Google.Hpe.Service.AppSession
{
    public class ThirdPartyAppsState : IDeepCloneable<ThirdPartyAppsState>
    {
        public string ActiveApp;
        public List<string> InstalledApps;

        public ThirdPartyAppsState(string activeApp, List<string> installedApps)
        {
            ActiveApp = activeApp;
            InstalledApps = installedApps;
        }

        /// <summary>
        /// The default is an empty active app and an empty list.
        /// </summary>
        public ThirdPartyAppsState() : this("", new()) { }

        public ThirdPartyAppsState Clone()
        {
            return new ThirdPartyAppsState(ActiveApp, InstalledApps.ToList());
        }
    }
}
