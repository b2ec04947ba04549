/*
 * Reports whether the Mac has internet access and which kinds of connection are active, by asking
 * Reachability. Neither public property caches anything: every read of NetworkAccess and every
 * enumeration of ConnectionProfiles queries Reachability again.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Networking;
using SystemConfiguration;
using Foundation;
using System.Net;
using System.Net.NetworkInformation;
using System.Timers;

namespace Lorvevo.Mac
{
    /// <summary>Implementation for Connectivity (native version of Connectivity.ios.cs).</summary>
    public static class ConnectivityMac
    {
        static NetworkAccess currentAccess;

        static List<ConnectionProfile> currentProfiles;

        public static NetworkAccess NetworkAccess => PlatformNetworkAccess;

        /// <summary>
        /// Duplicates are removed here, so two Wi-Fi statuses plus one other status give WiFi and
        /// then Unknown.
        /// </summary>
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => PlatformConnectionProfiles.Distinct();

        static NetworkAccess PlatformNetworkAccess
        {
            get
            {
                // This stays false, so `!isNetConnected` is always true and each test reduces to:
                // carrier data or Wi-Fi means Internet.
                var isNetConnected = false;

                // first test
                var status = Reachability.InternetConnectionStatus();
                if ((status == NetworkStatus.ReachableViaCarrierDataNetwork && 
                     !isNetConnected) ||
                    status == NetworkStatus.ReachableViaWiFiNetwork)
                {
                    return NetworkAccess.Internet;
                }

                // second test
                status = Reachability.RemoteHostStatus();
                if ((status == NetworkStatus.ReachableViaCarrierDataNetwork && 
                     !isNetConnected) ||
                    status == NetworkStatus.ReachableViaWiFiNetwork)
                {
                    return NetworkAccess.Internet;
                }

                return NetworkAccess.None;
            }
        }

        static IEnumerable<ConnectionProfile> PlatformConnectionProfiles
        {
            get
            {
                // The iterator is lazy, so Reachability is queried only when a caller enumerates.
                // Any status other than carrier data or Wi-Fi maps to Unknown.
                foreach (var status in Reachability.GetActiveConnectionType())
                {
                    switch (status)
                    {
                        case NetworkStatus.ReachableViaCarrierDataNetwork:
                            yield return ConnectionProfile.Cellular;
                            break;
                        case NetworkStatus.ReachableViaWiFiNetwork:
                            yield return ConnectionProfile.WiFi;
                            break;
                        default:
                            yield return ConnectionProfile.Unknown;
                            break;
                    }
                }
            }
        }
    }
}
