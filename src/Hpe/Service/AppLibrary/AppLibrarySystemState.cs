/*
 * Reduces the host's condition to a single state for the app library. Connectivity comes from the
 * network healthcheck module's cached internet report, not from a fresh probe. Disk pressure comes
 * from the available disk space monitor. GetNetworkInterfaceCheckConnectivity works separately: it
 * looks at the address families in the local host's DNS entry, and each family check does its own
 * lookup.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Google.Hpe.Service.NetworkHealthcheck;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.AppLibrary
{
    public class AppLibrarySystemState : IAppLibrarySystemState
    {
        private readonly IDnsWrapper _dnsWrapper;
        private readonly INetworkHealthcheckModule _networkHealthcheckModule;
        private readonly IAvailableDiskSpaceMonitor _availableDiskSpaceMonitor;

        private static readonly Logger _log = Logger.ForEnclosingType();

        public AppLibrarySystemState(IDnsWrapper dnsWrapper, INetworkHealthcheckModule networkHealthcheckModule,
            IAvailableDiskSpaceMonitor availableDiskSpaceMonitor)
        {
            _dnsWrapper = Require.NotNull(dnsWrapper);
            _networkHealthcheckModule = Require.NotNull(networkHealthcheckModule);
            _availableDiskSpaceMonitor = Require.NotNull(availableDiskSpaceMonitor);
        }

        public HostSystemStateWrapper.Types.HostSystemState GetHostSystemState()
        {
            bool isOffline = IsOffline();
            bool isLowDisk = IsLowDiskForInstall();
            // Both flags are already computed, so the combined case is tested first and the single
            // cases below only see one flag set; for example offline true and low disk false
            // yields Offline.
            if (isOffline & isLowDisk)
            {
                return HostSystemStateWrapper.Types.HostSystemState.OfflineAndLowDisk;
            }

            if (isOffline)
            {
                return HostSystemStateWrapper.Types.HostSystemState.Offline;
            }

            if (isLowDisk)
            {
                return HostSystemStateWrapper.Types.HostSystemState.LowDisk;
            }

            return HostSystemStateWrapper.Types.HostSystemState.Normal;
        }

        public bool IsOffline()
        {
            return !HasNetworkAvailable();
        }

        public PcsSystemHealthReport.Types.Connectivity GetNetworkInterfaceCheckConnectivity()
        {
            bool hasIpv4 = HasIpv4NetworkInterfaceAvailable();
            bool hasIpv6 = HasIpv6NetworkInterfaceAvailable();
            // When both families are present, Ipv4AndIpv6 is returned; otherwise IPv6 is checked
            // before IPv4, and NoConnectivity covers an empty or failed lookup.
            if (hasIpv4 & hasIpv6)
            {
                return PcsSystemHealthReport.Types.Connectivity.Ipv4AndIpv6;
            }

            if (hasIpv6)
            {
                return PcsSystemHealthReport.Types.Connectivity.Ipv6;
            }

            if (hasIpv4)
            {
                return PcsSystemHealthReport.Types.Connectivity.Ipv4;
            }

            return PcsSystemHealthReport.Types.Connectivity.NoConnectivity;
        }

        public PcsSystemHealthReport.Types.Connectivity GetInternetHealthCheckConnectivity()
        {
            // This reads the cached report as it stands, so it can lag behind the real network
            // state.
            return _networkHealthcheckModule.GetCachedInternetConnectivityReport().Connectivity;
        }

        private bool IsLowDiskForInstall()
        {
            // Any level ordered at or above Low in the enum counts as low disk, not just Low
            // itself.
            return _availableDiskSpaceMonitor.CurrentAvailableDiskSpaceLevel >= AvailableDiskSpaceLevel.Low;
        }

        private bool HasNetworkAvailable()
        {
            // Only NoConnectivity counts as offline; an Ipv4-only or Ipv6-only report still counts
            // as network available.
            return _networkHealthcheckModule.GetCachedInternetConnectivityReport().Connectivity
                   != PcsSystemHealthReport.Types.Connectivity.NoConnectivity;
        }

        private bool HasIpv4NetworkInterfaceAvailable()
        {
            try
            {
                // Any exception from the host name or host entry lookup is logged and reported as
                // no IPv4, so the connectivity check degrades instead of throwing.
                return GetIpAddresses().Any(address => address.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception exception)
            {
                _log.Warn(FormattableStringFactory.Create("Interface IPV4 network check throws exception: {0}", exception));
                return false;
            }
        }

        private bool HasIpv6NetworkInterfaceAvailable()
        {
            try
            {
                return GetIpAddresses().Any(address => address.AddressFamily == AddressFamily.InterNetworkV6);
            }
            catch (Exception exception)
            {
                _log.Warn(FormattableStringFactory.Create("Interface IPV6 network check throws exception: {0}", exception));
                return false;
            }
        }

        private IPAddress[] GetIpAddresses()
        {
            // The addresses come from resolving the machine's own host name through the wrapper,
            // not from enumerating adapters directly.
            string hostName = _dnsWrapper.GetHostName();
            return _dnsWrapper.GetHostEntry(hostName).AddressList;
        }
    }
}
