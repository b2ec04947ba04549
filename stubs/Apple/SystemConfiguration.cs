// Stand-in for SystemConfiguration of .NET for macOS, which cannot be had here. Empty: the only file
// naming it (ConnectivityMac.cs) is left out of the build, as nothing calls it.
using ObjCRuntime;

namespace SystemConfiguration
{
    public class NetworkReachability : NativeObject
    {
    }
}
