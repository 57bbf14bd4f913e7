/*
 * Implements the Android side of the app. The launcher activity reports storage space and the
 * app's version and build, and opens local files in other apps. A location listener turns fixes
 * from the platform location service into updates on a GpsController. A Bluetooth serial reader
 * cuts NMEA sentences out of the incoming byte stream and hands them to that same controller. Both
 * position sources write into the GpsController passed to their Start method, so Start must run
 * before any data arrives. The Bluetooth reader also ticks an NtripClient inside its read loop and
 * offers SendCorrectionData, which writes raw bytes back out over the same socket.
 */
using System;
using System.Runtime;
using System.Collections;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Locations;
using Javax.Security.Auth;
using System.IO;
using Android.Content.Res;
using System.Threading.Tasks;
using Android.Graphics;
using AndroidX.Core.Content;
using static Android.Content.ClipData;
using System.Net.Sockets;

using Java.IO;
using Android.Bluetooth;

using JalleBex.Droid;
using NorvoRo;

namespace JalleBex.Droid
{
    /// <summary>
    /// Listing orientation and screen-size changes in ConfigurationChanges means Android passes
    /// rotation to the running activity instead of destroying and recreating it.
    /// </summary>
    [Activity(Label = "Subsurface Maps Offline", Icon = "@drawable/ssAppIcon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]

    public class MainActivity : Microsoft.Maui.MauiAppCompatActivity, iMiscInfo
    {

        private PackageInfo _appInfo;
        const int RequestLocationId = 0;
        /// <summary>
        /// Set in OnCreate, so it always refers to the most recently created activity, and it stays
        /// null until the first OnCreate has run.
        /// </summary>
        public static MainActivity ThisInstance;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StrictMode.SetVmPolicy(new StrictMode.VmPolicy.Builder().Build());
            ThisInstance = this;
        }

        public async Task<DriveSpace> GetExternalSpace()
        {
            DriveSpace s = new DriveSpace();
            // From API 33 the storage permission checked is ReadMediaImages; older versions use
            // ReadExternalStorage. The same choice is repeated in the request below.
            string permission = (int)Build.VERSION.SdkInt >= 33 ? Android.Manifest.Permission.ReadMediaImages : Android.Manifest.Permission.ReadExternalStorage;
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, permission) != Android.Content.PM.Permission.Granted)
            {
                if ((int)Build.VERSION.SdkInt >= 33)
                {
                    // RequestPermissions returns without waiting for the user's answer. The user's
                    // choice only reaches OnRequestPermissionsResult later.
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, new string[] { Android.Manifest.Permission.ReadMediaImages }, 101);
                }
                else
                {
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, new string[] { Android.Manifest.Permission.ReadExternalStorage }, 101);
                }
            }

            // Because the request above does not wait, this second check sees the state from
            // before the dialog. On a first call it usually returns an empty DriveSpace with valid
            // unset, and a later call sees the granted permission.
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, permission) != Android.Content.PM.Permission.Granted)
            {
                return s;
            }

            s.total = Android.OS.Environment.ExternalStorageDirectory.TotalSpace;
            s.available = Android.OS.Environment.ExternalStorageDirectory.UsableSpace;
            // Used space is derived rather than read, for example 64000 total and 20000 usable
            // gives 44000 used.
            s.used = s.total - s.available;


            s.valid = true;
            return s;
        }

        public DriveSpace GetInternalSpace()
        {
            DriveSpace s = new DriveSpace(); 

            // Reads the same external storage directory as GetExternalSpace but skips the
            // permission check and leaves valid as the DriveSpace default.
            s.total = Android.OS.Environment.ExternalStorageDirectory.TotalSpace;
            s.available = Android.OS.Environment.ExternalStorageDirectory.UsableSpace;
            s.used = s.total - s.available;

            return s;
        }

        public void OpenLocalDoc(string fileName)
        {
            if (fileName.StartsWith("/")) {
                fileName = fileName.Substring(1);
            }
            
            Android.Net.Uri uri = Android.Net.Uri.Parse("file:///" + fileName);
            
            Intent intent = new Intent(Intent.ActionView);
            // The extension is lowercased and its dot removed, so "Plan.PDF" yields "pdf" for the
            // switch below.
            string ext = System.IO.Path.GetExtension(fileName).ToLower();
            if (ext.StartsWith(".")) {
                ext = ext.Substring(1);
            }

            string mime = null;
            switch (ext) {
                case "jpg":
                case "jpeg":
                    mime = "image/jpeg";
                    break;
                case "tif":
                case "tiff":
                    mime = "image/tiff";
                    break;
                case "pdf":
                    mime = "application/pdf";
                    break;
                case "png":
                    mime = "image/png";
                    break;
                case "csv":
                    mime = "text/csv";
                    break;
                case "doc":
                    mime = "application/msword";
                    break;
                case "docx":
                    mime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    break;
                case "htm":
                case "html":
                    mime = "text/html";
                    break;
                case "mp3":
                    mime = "audio/mpeg";
                    break;
                case "ppt":
                    mime = "application/vnd.ms-powerpoint";
                    break;
                case "pptx":
                    mime = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                    break;
                case "txt":
                    mime = "text/plain";
                    break;
                case "wav":
                    mime = "audio/wav";
                    break;
                case "xls":
                    mime = "application/vnd.ms-excel";
                    break;
                case "xlsx":
                    mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;
                case "xml":
                    mime = "text/xml";
                    break;
                case "zip":
                    mime = "application/zip";
                    break;
            }
            // Files whose extension is not in the table, including files with no extension, are
            // ignored without any message.
            if (mime == null) {
                return;
            }
            intent.SetDataAndType(uri, mime);
            // NewTask is required because the intent is started from the application context
            // rather than from an activity. GrantReadUriPermission lets the receiving app read the
            // URI.
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.NewDocument | ActivityFlags.GrantReadUriPermission);

            try
            {
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.ApplicationContext.StartActivity(intent);
            } catch (Exception ex) {
                // Any failure, such as no app handling the MIME type, is caught here and the
                // method returns normally. The message is only kept in a local variable.
                String msg = ex.Message;
            }
        }
        /// <summary>
        /// Each guard returns a different count of question marks, one to four, so the returned
        /// string shows which lookup step came back null.
        /// </summary>
        public string GetVersionNumber() {
            Activity a = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if(a == null) { return "?"; }
            Context context = a.ApplicationContext;
            if(context == null) { return "??"; }
            PackageManager pm = context.PackageManager;
            if(pm == null) { return "???"; }
            PackageInfo info = pm.GetPackageInfo(context.PackageName, 0);
            if (info == null) { return "????";  }
            return info.VersionName;
        }

        /// <summary>
        /// Follows the same four null checks as GetVersionNumber but returns the numeric
        /// VersionCode as text.
        /// </summary>
        public string GetBuildNumber() {
            Activity a = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (a == null) { return "?"; }
            Context context = a.ApplicationContext;
            if (context == null) { return "??"; }
            PackageManager pm = context.PackageManager;
            if (pm == null) { return "???"; }
            PackageInfo info = pm.GetPackageInfo(context.PackageName, 0);
            if (info == null) { return "????"; }
            return info.VersionCode.ToString();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwarding to the MAUI platform is what lets awaiting Permissions.RequestAsync
            // calls, such as the Bluetooth ones below, complete with the user's answer.
            Microsoft.Maui.ApplicationModel.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }

#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Receives fixes from the Android LocationManager and writes position, elevation, accuracy,
    /// fix quality and a text metadata block into the GpsController given to Start.
    /// </summary>
    public class AndroidLocationService : Java.Lang.Object, iLocationService, ILocationListener
    {
        LocationManager locMan;
        string locationProvider;
        string m_lastError = "";
        string providerStatus = "";

        /// <summary>
        /// Starts true and is cleared only when Start succeeds. Fixes and status changes are
        /// dropped while it is set.
        /// </summary>
        bool m_stopped = true;
        GpsController m_state;
        public void Dispose()
        {
        }

        public string GetLastError()
        {
            return m_lastError;
        }

        public bool IsRunning()
        {
            return !m_stopped;
        }

        /// <summary>
        /// Reset to zero in Start and incremented for each accepted fix.
        /// </summary>
        int m_count = 0;
        public bool Start(GpsController state)
        {
            m_state = state;
            m_lastError = "starting...";
            providerStatus = "starting...";
            m_count = 0;
            locMan = (LocationManager)Microsoft.Maui.ApplicationModel.Platform.AppContext.GetSystemService(Context.LocationService);
            // Coarse accuracy is only the fallback criterion, used when no provider named "gps"
            // exists.
            Criteria criteriaForLocationService = new Criteria { Accuracy = Accuracy.Coarse };
            try
            {
                // check all providers for gps
                locationProvider = null;
                // Every provider is logged. Any name equal to "gps" in any letter case selects the
                // platform GPS provider.
                foreach(string prov in locMan.AllProviders) {
                    MainPage.log("GPS.Start.Provider=" + prov);
                    if (prov.ToLower() == "gps") {
                        locationProvider = LocationManager.GpsProvider;
                    }
                }
                if (locationProvider == null) {
                    // Passing true limits the fallback to providers that are currently enabled.
                    locationProvider = locMan.GetBestProvider(criteriaForLocationService, true);
                }
                
                MainPage.log("GPS Provider selected=" + locationProvider);

                if (locMan.IsProviderEnabled(locationProvider)) {
                    m_stopped = false;
                    // Updates are requested at most every 1000 ms with a minimum distance of 0, so
                    // the device may report a fix even when it has not moved.
                    locMan.RequestLocationUpdates(locationProvider, 1000, 0, this);
                    providerStatus = "started";
                    m_lastError = "Ready";
                    return true;
                } else {
                    m_stopped = true;
                    m_lastError = "'" + locationProvider + "' not enabled";
                    providerStatus = m_lastError;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // On an exception only m_lastError is set; providerStatus keeps its "starting..."
                // text.
                m_stopped = true;
                m_lastError = "Android Location start error:" + ex.Message;
                return false;
            }
        }

        public void Stop()
        {
            // A provider that was disabled is marked stopped, but its listener still goes.
            if (locMan == null)
            {
                return;
            }
            if (locMan != null)
            {
                locMan.RemoveUpdates(this);
            }
            m_stopped = true;
        }

        public void OnLocationChanged(Android.Locations.Location location)
        {
            if (m_stopped)
            {
                return;
            }
            m_count++;

            double elev = 0;
            double acc = 0;

            var extra = location.Extras;

            // Altitude is divided by Geom.metersPerFoot. When the fix has no altitude, elevation
            // falls back to 0, and an mslHeight extra below may still replace it.
            if (location.HasAltitude) {
                elev = location.Altitude / Geom.metersPerFoot;
            } else {
                elev = 0;
            }

            m_state.timeOfFix = System.DateTime.Now;
            if (location.HasAccuracy) {
                acc = location.Accuracy;
            } else {
                acc = 0;
            }
            // The provider name is the default fix quality, and a diffStatus extra replaces it.
            m_state.qualityOfFix = location.Provider;

            m_state.hdop = "";

            string metadata = "";
            if (!String.IsNullOrEmpty(location.Provider)) {
                metadata += "provider: " + location.Provider + "\r\n";
            }
            if (!String.IsNullOrEmpty(providerStatus)) {
                metadata += "connection: " + providerStatus + "\r\n";
            }
            if ((int)Android.OS.Build.VERSION.SdkInt >= 26) {
                if (location.HasVerticalAccuracy) {
                    metadata += "Vertical Accuracy:" + location.VerticalAccuracyMeters.ToString() + "m\r\n";
                }
            }
            if (extra != null) {
                string key;
                Object temp;
                string strValue;
                metadata += "Extras:\r\n";
                bool isEr90x = false;
                string prefix;

                // Extras are copied into the metadata one line each, prefixed with "+". Keys
                // beginning with "satellites" are skipped.
                foreach (string strKey in extra.KeySet()) {
                    key = strKey;
                    prefix = "";
                    if (key.IndexOf("satellites") == 0) {
                        continue;
                    }

                    temp = extra.Get(key);
                    if (temp != null) {
                        strValue = temp.ToString();
                        // isEr90x only affects keys read after receiverModel, so the mslHeight
                        // override below depends on the order the Bundle returns its keys in.
                        if (key == "receiverModel" && strValue == "GNSS Master") {
                            isEr90x = true;
                        }
                        if (key == "mslHeight" && !isEr90x) {
                            // The mslHeight value replaces the altitude-based elevation, scaled
                            // the same way, and its metadata key gets a "*" suffix to mark it.
                            elev = Tools.atof(strValue) / Geom.metersPerFoot;
                            prefix = "*";
                        }
                        // Codes 2, 4 and 5 become "DIF", "RTK" and "Float". Any other code is
                        // stored as its raw text, for example "1".
                        if (key == "diffStatus") {
                            if (strValue == "2") {
                                strValue = "DIF";
                            }
                            if (strValue == "4") {
                                strValue = "RTK";
                            }
                            if (strValue == "5") {
                                strValue = "Float";
                            }
                            m_state.qualityOfFix = strValue;
                        }
                        metadata += "+" + key + prefix + ": " + strValue + "\r\n";
                    }
                }
            }
            // The RTK flag passed to setPosition comes from the mapping above. When setPosition
            // returns true, the raw latitude and longitude it kept are appended to the metadata.
            if (m_state.setPosition(location.Latitude, location.Longitude, (m_state.qualityOfFix == "RTK"))) {
                metadata += "Datum shift applied\r\nRawNad83Lat:" + m_state.rawLat + "\r\nRawNad83Lon:" + m_state.rawLon + "\r\n";
            }
            // Uncertainty is the horizontal accuracy in the units Android reports, or 0 when the
            // fix has none.
            m_state.uncertainty = acc;
            m_state.setElevation(elev);
            m_state.metadata = metadata;
            m_state.UpdatePosition();
        }

        public void OnProviderDisabled(string provider)
        {
            // Only marks the service stopped; Stop must still be called to remove the listener.
            m_stopped = true;
            m_lastError = "Android Location Provider disabled";
        }
        public void OnProviderEnabled(string provider)
        {
            m_lastError = "provider enabled";
        }
        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
            // Status changes after a stop are ignored, so providerStatus keeps its last value.
            if (m_stopped)
            {
                return;
            }
            providerStatus = status.ToString();
        }
    }

    /// <summary>
    /// Connects to a bonded Bluetooth device by name, reads NMEA sentences on a background loop and
    /// shares that loop with an NtripClient.
    /// </summary>
    public class AndroidBtGps : BtGpsDevice
    {
        BluetoothDevice m_device = null;
        string m_deviceName = null;
        string m_lastError = "";
        GpsController m_state;
        /// <summary>
        /// These flags are volatile because the caller's thread and the background listener loop
        /// both read and write them.
        /// </summary>
        volatile bool m_stopping = false;
        volatile bool m_running = false;
        public string GetLastError()
        {
            return m_lastError;
        }
        nmeaState nmeaState;
        public string className {
            get { return "GpsDevice"; }
        }
        public NtripClient m_ntrip = null;

        /// <summary>
        /// Creates the NtripClient on first use. Bytes sent are shown in thousands with one
        /// decimal, for example 2500 bytes gives "(2.5kb)".
        /// </summary>
        public string GetNtripStatus(out bool ntripRunning) {
            if (m_ntrip == null) {
                m_ntrip = new NtripClient(this);
            }
            ntripRunning = m_ntrip.IsRunning();
            double kb = m_ntrip.m_bytesSent / 1000.0;
            return m_ntrip.Status + " (" + kb.ToString("0.0") + "kb)";
        }

        public void StartNtrip(string address, int port, string user, string pwd, string mountPoint, string description, int sendGgaInterval) {
            MainPage.Current.ShowNtripLabel(true);
            if (m_ntrip == null) {
                m_ntrip = new NtripClient(this);
            }
            m_ntrip.Start(address, port, user, pwd, mountPoint, description, sendGgaInterval);
        }
        public void StopNtrip() {
            if (m_ntrip == null) {
                m_ntrip = new NtripClient(this);
            }
            m_ntrip.Stop();
        }

        internal BluetoothSocket socket;
        /// <summary>
        /// Writes synchronously to the current socket and reports true even when no socket is open
        /// and nothing was sent.
        /// </summary>
        public async Task<bool> SendCorrectionData(byte[] data) {
            if (socket != null) {
                socket.OutputStream.Write(data, 0, data.Length);
            }
            return true;
        }

        public async Task<ArrayList> GetPairedDevices()
        {
            if ((int)Build.VERSION.SdkInt >= 31) {
                var p = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<BTScanPermission>();
                // The scan permission is requested here, but the outcome is not checked. A refusal
                // shows up later as a failing adapter or device query.
                if (p != PermissionStatus.Granted) {
                    p = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<BTScanPermission>();
                }
            }

            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter == null)
            {
                m_lastError = "No Bluetooth adapter found";
                // Returns null rather than an empty list when there is no adapter or it is
                // switched off. The reason is left in GetLastError.
                return null;
            }
            if (!adapter.IsEnabled)
            {
                m_lastError = "Bluetooth adapter not enabled";
                return null;
            }
            ArrayList a = new ArrayList();
            // Only device names are returned, and devices with a null name are left out. Start
            // later matches one of these names without regard to case.
            if (adapter.BondedDevices != null) {
                foreach (var device in adapter.BondedDevices) {
                    if (device.Name != null) {
                        a.Add(device.Name);
                    }
                }
            }
            return a;
        }

        public async Task<ArrayList> GetMFiPairedDevices()
        {
            // Always returns an empty list on Android.
            return new ArrayList();
        }
        public bool IsRunning()
        {
            return m_running;
        }
        public bool IsStopping()
        {
            return m_stopping;
        }

        public async Task<bool> Start(string deviceName, GpsController state)
        {
            if (m_ntrip == null) {
                m_ntrip = new NtripClient(this);
            }
            nmeaState = new nmeaState();
            if ((int)Build.VERSION.SdkInt >= 31) {
                var p = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<BTScanPermission>();
                if (p != PermissionStatus.Granted) {
                    p = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<BTScanPermission>();
                }
                if (p != PermissionStatus.Granted) {
                    m_lastError = "Permission to access Bluetooth was denied";
                    return false;
                }
            }
            
            m_state = state;
            // Stop(false) only raises the stop flag. If an earlier loop has not yet exited,
            // m_running is still true and Start reports that a device is already connected.
            Stop(false);
            if (m_running)
            {
                m_lastError = "Already connected to Bluetooth device";
                return false;
            }
            m_deviceName = deviceName;
            // m_state must be assigned before this call, because getDeviceByName writes its error
            // into the controller.
            m_device = getDeviceByName(m_deviceName);
            if (m_device == null)
            {
                return false;
            }

            // Start returns true as soon as the loop is queued. m_running only becomes true once
            // the loop itself begins, so IsRunning can still be false briefly after Start.
            Task.Run(() =>
            {
                listenerLoop();
            });
            return true;
        }


        /// <summary>
        /// Clears m_stopping on entry and runs until Stop sets it. It also stops early if the
        /// device can no longer be found or if any exception occurs, which clears the controller
        /// and records the error there.
        /// </summary>
        async void listenerLoop()
        {
            int bufSize = 4096;
            byte[] buf = new byte[bufSize];
            int offset = 0;
            m_running = true;
            m_stopping = false;
            // A buffered line is only parsed when it begins with this byte.
            byte startByte = (byte)'$';  // of next message
            var isQuiet = false;
            try
            {
                while (!m_stopping)
                {
                    // The one-millisecond sleep blocks this worker thread between polls. The
                    // longer 100 ms pause below only happens on iterations where nothing arrived.
                    System.Threading.Thread.Sleep(1);
                    isQuiet = true;
                    // A null device triggers a fresh lookup by name, and any old socket is closed
                    // so a new one is opened for that device.
                    if (m_device == null)
                    {
                        m_device = getDeviceByName(m_deviceName);
                        if (m_device == null)
                        {
                            break;
                        }
                        if (socket != null)
                        {
                            socket.Close();
                        }
                        socket = null;
                    }

                    if (socket == null)
                    {
                        // Opens an RFCOMM socket using a fixed service UUID and awaits the
                        // connection; a failure ends the loop through the catch below.
                        socket = m_device.CreateRfcommSocketToServiceRecord(Java.Util.UUID.FromString("00001101-0000-1000-8000-00805f9b34fb"));
                        await socket.ConnectAsync();
                    }

                    if (System.IO.AndroidExtensions.IsDataAvailable(socket.InputStream))
                    {
                        // New bytes are appended after any partial sentence left from the previous
                        // read, up to the 4096-byte buffer size.
                        int amtToRead = bufSize - offset;
                        int amtRead = socket.InputStream.Read(buf, offset, amtToRead);
                        int amtInBuf = offset + amtRead;

                        if (amtRead > 0)
                        {
                            isQuiet = false;
                        }

                        while (true)
                        {
                            // Any bytes before the first '$' are shifted out, so a sentence always
                            // begins at index 0. When no '$' is present, nothing is shifted.
                            int nextClr = scanFor(buf, '$', amtInBuf);

                            if (nextClr > 0)
                            {
                                for (int i = nextClr; i < amtInBuf; i++)
                                {
                                    buf[i - nextClr] = buf[i];
                                }
                                amtInBuf -= nextClr;
                            }

                            int nextCr = scanFor(buf, '\n', amtInBuf);
                            // Parsing stops when no complete line is buffered or when the buffer
                            // lacks a leading '$'. The remaining bytes are kept for the next read.
                            if (nextCr <= 0 || buf[0] != startByte)
                            {
                                break;
                            }

                            // The line excludes the '\n' but keeps any '\r' in front of it; for
                            // "$GPGGA,...*47\r\n" the controller receives "$GPGGA,...*47\r".
                            string line = byteArrayToString(buf, 0, nextCr);
                            m_state.processPacket(line, nmeaState);

                            // Stepping past the newline removes it too, so "$A\n$B" leaves "$B"
                            // (amtInBuf 2) waiting for its own newline.
                            nextCr++;
                            for (int i = nextCr; i < amtInBuf; i++)
                            {
                                buf[i - nextCr] = buf[i];
                            }
                            amtInBuf -= nextCr;
                        }
                        offset = amtInBuf;
                        // Leftover data beyond 1000 bytes, for example a long run without '$' or
                        // newline, is discarded so the buffer cannot fill up.
                        if (amtInBuf > 1000){
                            offset = 0;
                            amtInBuf = 0;
                        }

                    }
                    // The NTRIP client is ticked on every iteration. When Tick reports activity,
                    // the loop skips the quiet delay.
                    if (m_ntrip != null) {
                        if (await m_ntrip.Tick()) {
                            isQuiet = false;
                        }
                    }

                    if (isQuiet)
                    {
                        await Task.Delay(100);
                    }
                }
            }
            catch (Exception ex)
            {
                m_state.Clear();
                m_state.lastError = "BtError:" + ex.Message;
            }
            // This cleanup runs after both a normal stop and an exception: the socket is closed
            // and cleared, and the NTRIP client is stopped.
            m_running = false;
            if (socket != null) {
                socket.Close();
                socket = null;
            }
            if (m_ntrip != null) {
                m_ntrip.Stop();
            }
        }

        /// <summary>
        /// Returns the index of the first matching byte within the first len bytes, or -1 when
        /// there is none.
        /// </summary>
        int scanFor(byte[] buf, char c, int len)
        {
            byte bc = (byte)c;
            for (int i = 0; i < len; i++)
            {
                if (buf[i] == bc)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps each byte directly to the char with the same code, which fits ASCII NMEA text.
        /// Bytes past the end of the buffer are left as zero chars.
        /// </summary>
        string byteArrayToString(byte[] buf, int start, int len)
        {
            char[] c = new char[len];
            for (int i = 0; i < len && (start + i) < buf.Length; i++)
            {
                c[i] = (char)buf[start + i];
            }
            return new string(c);
        }

        BluetoothDevice getDeviceByName(string name)
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter == null)
            {
                m_lastError = "No Bluetooth adapter found";
                m_state.lastError = m_lastError;
                return null;
            }
            if (!adapter.IsEnabled) {
                m_lastError = "Bluetooth adapter not enabled";
                m_state.lastError = m_lastError;
                return null;
            }

            // Returns the first bonded device whose name matches without regard to case. Otherwise
            // it records "not found" in both this object and the controller.
            foreach (var device in adapter.BondedDevices)
            {
                if (String.Compare(device.Name, name, true) == 0)
                {
                    return device;
                }
            }
            m_lastError = "Device name '" + name + "' not found";
            m_state.lastError = m_lastError;
            return null;
        }

        public void Stop(bool wait)
        {
            m_stopping = true;
            if (wait)
            {
                // With wait set, polls every 100 ms for up to 50 rounds, about five seconds, and
                // returns early once the loop has cleared m_running.
                for(int i = 0; i < 50; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    if (!m_running)
                    {
                        return;
                    }
                }
            }
        }
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
