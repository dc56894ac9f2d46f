/*
 * Decides whether the Internet is reachable over IPv4, IPv6 or both. It resolves a fixed domain
 * and sends a plain HTTP GET to each resolved address in turn. InternetReachableAsync drives the
 * loop and folds each per-address result into one connectivity state. RunHealthcheckByIp makes a
 * single request and turns any error into false. The only state is the injected clock, which
 * stamps reports made after resolution succeeds.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.NetworkHealthcheck
{
    /// <summary>
    /// Implements connectivity check to the internet.
    /// </summary>
    public class InternetHealthcheck
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// The domain name that used to test connectivity to the Internet.
        /// </summary>
        private const string HealthcheckDomain = "gstatic.com";

        /// <summary>
        /// Applied to each request in RunHealthcheckByIp, so a run can take up to 3 s for every
        /// address tried.
        /// </summary>
        private static readonly TimeSpan _healthcheckTimeout = TimeSpan.FromSeconds(3);

        private readonly IClock _clock;

        public InternetHealthcheck(IClock clock)
        {
            _clock = clock;
        }

        /// <summary>
        /// Checks whether the Internet on IPv4 and/or IPv6 is reachable by
        /// doing connection for each resolved IP address of the healthcheck domain.
        /// </summary>
        public async Task<InternetConnectivityReport> InternetReachableAsync()
        {
            IPAddress[] addresses;
            try
            {
                addresses =
                    await Dns.GetHostAddressesAsync(HealthcheckDomain);
            }
            catch (Exception e)
            {
                _log.Error($"DNS query for {HealthcheckDomain} failed: {e}");
                // DNS query error indicates temporary problem of DNS server, so
                // return UNKNOWN.
                return new InternetConnectivityReport(DateTime.Now,
                    PcsSystemHealthReport.Types.Connectivity.UnknownConnectivity);
            }

            // Stays UnknownConnectivity when no address answers, including when DNS returns an
            // empty list. Example: a working v6 address gives InternetV6Connected, and a later
            // working v4 address then turns it into InternetFullyConnected.
            var connectivity = PcsSystemHealthReport.Types.Connectivity.UnknownConnectivity;
            foreach (var address in addresses)
            {
                // Once a family has passed, its remaining addresses are skipped. A failed address
                // leaves the state unchanged, so addresses of a family keep being tried until one
                // passes.
                if (connectivity != PcsSystemHealthReport.Types.Connectivity.InternetV6Connected &&
                    address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    _log.Info("IPv6 Internet healthcheck: resolved v6 address.");
                    if (RunHealthcheckByIp(address))
                    {
                        connectivity =
                            connectivity == PcsSystemHealthReport.Types.Connectivity.UnknownConnectivity
                                ? PcsSystemHealthReport.Types.Connectivity.InternetV6Connected
                                : PcsSystemHealthReport.Types.Connectivity.InternetFullyConnected;
                    }
                }
                else if (connectivity != PcsSystemHealthReport.Types.Connectivity.InternetV4Connected &&
                         address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    _log.Info("IPv4 Internet healthcheck: resolved v4 address.");
                    if (RunHealthcheckByIp(address))
                    {
                        connectivity =
                            connectivity == PcsSystemHealthReport.Types.Connectivity.UnknownConnectivity
                                ? PcsSystemHealthReport.Types.Connectivity.InternetV4Connected
                                : PcsSystemHealthReport.Types.Connectivity.InternetFullyConnected;
                    }
                }

                // Both families are proven, so the remaining addresses cannot change the result.
                if (connectivity == PcsSystemHealthReport.Types.Connectivity.InternetFullyConnected)
                {
                    break;
                }
            }

            return new InternetConnectivityReport(_clock.UtcNow, connectivity);
        }

        private bool RunHealthcheckByIp(IPAddress address)
        {
            try
            {
                // The URL uses the literal IP so the request goes to exactly this address, with
                // IPv6 in brackets as URL syntax requires. The Host header below still names the
                // domain so the server answers for it.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        ? $"http://{address}"
                        : $"http://[{address}]");
                request.Host = HealthcheckDomain;
                // Redirects are not followed, so a 301 or 307 from the server counts as success on
                // its own. Other statuses, such as 302, give false.
                request.AllowAutoRedirect = false;
                request.Method = WebRequestMethods.Http.Get;
                request.Timeout = (int)_healthcheckTimeout.TotalMilliseconds;

                // GetResponse is synchronous and throws WebException for error statuses and
                // timeouts, which the handlers below turn into false.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK
                           || response.StatusCode == HttpStatusCode.MovedPermanently
                           || response.StatusCode == HttpStatusCode.TemporaryRedirect;
                }
            }
            catch (WebException we)
            {
                _log.Error($"Healthcheck for address {address} failed (code: {(int)we.Status}): {we}.");
                return false;
            }
            catch (Exception e)
            {
                _log.Error($"Healthcheck for address {address} failed: {e}.");
                return false;
            }
        }
    }
}
