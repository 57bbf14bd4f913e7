// Stand-in for the Essentials implementations Android would provide: network connectivity from
// this machine's interfaces, and a display of density 1.
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace PlatformStandIn
{
    public static class Essentials
    {
        internal static void Install()
        {
            Set(typeof(Connectivity), new ConnectivityImplementation());
            Set(typeof(DeviceDisplay), new DisplayImplementation());
        }

        static void Set(Type api, object implementation)
        {
            api.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { implementation });
        }

        class ConnectivityImplementation : IConnectivity
        {
            public IEnumerable<ConnectionProfile> ConnectionProfiles =>
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionProfile.WiFi : ConnectionProfile.Ethernet)
                    .Distinct().ToList();

            public NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;

            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        }

        class DisplayImplementation : IDeviceDisplay
        {
            public bool KeepScreenOn { get; set; }

            public DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 1920, 1, DisplayOrientation.Portrait, DisplayRotation.Rotation0);

            public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
        }
    }
}
