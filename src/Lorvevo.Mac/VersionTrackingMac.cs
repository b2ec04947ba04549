/*
 * Version of the running app as the bundle's Info.plist gives it (the app's own stand-in for MAUI
 * VersionTracking, which has no AppKit target): the short version string and the build number.
 */
using Foundation;

namespace Lorvevo.Mac
{
	public static class VersionTrackingMac
	{
		public static string CurrentVersion { get; private set; }

		public static string CurrentBuild { get; private set; }

		public static void Track()
		{
			CurrentVersion = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString")?.ToString();
			CurrentBuild = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion")?.ToString();
		}
	}
}
