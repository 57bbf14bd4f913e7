// Stand-in for the Essentials implementations Android would provide: network connectivity from
// this machine's interfaces, a display of density 1, the device (an Android phone), and a
// launcher that prints what it opens, standing in for the browser.
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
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
            Set(typeof(DeviceInfo), new DeviceInfoImplementation());
            Set(typeof(Launcher), new LauncherImplementation(), "SetDefault");
        }

        static void Set(Type api, object implementation, string setter = "SetCurrent")
        {
            api.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { implementation });
        }

        class ConnectivityImplementation : IConnectivity
        {
            public IEnumerable<ConnectionProfile> ConnectionProfiles =>
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionProfile.WiFi : ConnectionProfile.Ethernet)
                    .Distinct().ToList();

            public NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;

            /// <summary>
            /// This event is never raised in this stub, while Android's implementation raises it
            /// when the network comes or goes.
            /// </summary>
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        }

        class DisplayImplementation : IDeviceDisplay
        {
            public bool KeepScreenOn { get; set; }

            public DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 1920, 1, DisplayOrientation.Portrait, DisplayRotation.Rotation0);

            public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
        }

        class DeviceInfoImplementation : IDeviceInfo
        {
            public string Model => "Stand-in";
            public string Manufacturer => "Stand-in";
            public string Name => Environment.MachineName;
            public string VersionString => "16";
            public Version Version => new Version(16, 0);
            public DevicePlatform Platform => DevicePlatform.Android;
            public DeviceIdiom Idiom => DeviceIdiom.Phone;
            public DeviceType DeviceType => DeviceType.Virtual;
        }

        class LauncherImplementation : ILauncher
        {
            /// <summary>
            /// Every address counts as openable here, while Android's launcher answers false when
            /// no installed app can handle the address.
            /// </summary>
            public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

            public Task<bool> OpenAsync(Uri uri)
            {
                Console.WriteLine("open " + uri);
                return Task.FromResult(true);
            }

            public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File.FullPath));

            public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
        }
    }
}
