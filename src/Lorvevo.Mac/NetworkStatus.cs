/*
 * Reachability states with fixed values: no connection, carrier data, or Wi-Fi.
 */
namespace Lorvevo.Mac
{
	internal enum NetworkStatus
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaWiFiNetwork = 2,
	}
}
