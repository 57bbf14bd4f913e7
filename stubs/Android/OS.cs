// Stand-in for Android.OS, Android.Locations and Android.Media as the head calls them: bundles,
// the SDK level, StrictMode, the storage sizes (those of the drive that holds the app data
// folder), a location manager with one "gps" provider whose fixes are set from outside (the
// host's geo command, as the emulator's console sets them), and a media player that plays nothing.
namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, Java.Lang.Object> m_values = new Dictionary<string, Java.Lang.Object>();

        public ICollection<string> KeySet() => m_values.Keys;

        public Java.Lang.Object Get(string key) => m_values.GetValueOrDefault(key);
    }

    public enum BuildVersionCodes
    {
        Baklava = 36,
    }

    public class Build : Java.Lang.Object
    {
        public class VERSION : Java.Lang.Object
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Baklava;
        }
    }

    public sealed class StrictMode : Java.Lang.Object
    {
        public static void SetVmPolicy(VmPolicy policy)
        {
        }

        public sealed class VmPolicy : Java.Lang.Object
        {
            public sealed class Builder : Java.Lang.Object
            {
                public VmPolicy Build() => new VmPolicy();
            }
        }
    }

    public class Environment : Java.Lang.Object
    {
        static Java.IO.File AppDataDrive => new Java.IO.File(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));

        public static Java.IO.File RootDirectory => AppDataDrive;

        public static Java.IO.File ExternalStorageDirectory => AppDataDrive;
    }
}

namespace Android.Locations
{
    public enum Accuracy
    {
        NoRequirement = 0,
        Fine = 1,
        Coarse = 2,
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }
    }

    public class Location : Java.Lang.Object
    {
        public float Accuracy { get; set; }
        public double Altitude { get; set; }
        public Android.OS.Bundle Extras { get; set; }
        public bool HasAccuracy { get; set; }
        public bool HasAltitude { get; set; }
        public bool HasVerticalAccuracy { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Provider { get; set; }
        public float VerticalAccuracyMeters { get; set; }
    }

    public interface ILocationListener : IDisposable
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras);
    }

    /// <summary>
    /// The device's location service: one enabled "gps" provider; its listeners get the
    /// locations set through SetTestProviderLocation.
    /// </summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        static readonly List<ILocationListener> s_listeners = new List<ILocationListener>();

        public IList<string> AllProviders => new List<string> { GpsProvider };

        public string GetBestProvider(Criteria criteria, bool enabledOnly) => GpsProvider;

        public bool IsProviderEnabled(string provider)
        {
            if (provider == null)
                throw new ArgumentException("invalid provider: null");
            return provider == GpsProvider;
        }

        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            lock (s_listeners)
                if (!s_listeners.Contains(listener))
                    s_listeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (s_listeners)
                s_listeners.Remove(listener);
        }

        /// <summary>
        /// Hands the location to the provider's listeners, on the caller's thread.
        /// </summary>
        public void SetTestProviderLocation(string provider, Location location)
        {
            List<ILocationListener> listeners;
            lock (s_listeners)
                listeners = new List<ILocationListener>(s_listeners);
            foreach (ILocationListener listener in listeners)
                listener.OnLocationChanged(location);
        }
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        public event EventHandler Prepared;

        public event EventHandler Completion;

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
        }

        public void Prepare()
        {
            Prepared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Plays nothing, so playback completes at once.
        /// </summary>
        public void Start()
        {
            Completion?.Invoke(this, EventArgs.Empty);
        }

        public void Release()
        {
        }
    }
}
