using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Android.Runtime;
using JalleBex.Droid;
using Microsoft.Maui.Controls;
using NorvoRo;
using PlatformStandIn;
using JalleBex;
using ServerStandIn;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Xunit;

namespace JalleBex.Tests
{
    /// <summary>
    /// Starts the app for a test as the program starts it, over a fresh app data folder, on the
    /// UI thread of the platform stand-in; dialogs are answered by the test (Dialogs.Answer). The
    /// helpers the tests share (taken in with `using static JalleBex.Tests.TestApp`) drive the page
    /// as a user does and read what it shows.
    /// </summary>
    public static class TestApp
    {
        public static UiDispatcher Ui => UiDispatcher.Start();

        public static string DataDir { get; private set; }

        /// <summary>
        /// Points the app data folder (LocalApplicationData) at a new empty folder.
        /// </summary>
        public static string NewDataDir()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "jbtest_" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
            return DataDir;
        }

        /// <summary>
        /// Starts the app (a new data folder with no servers unless keepData) and returns its main page, laid out
        /// on a screen of the given size.
        /// </summary>
        public static MainPage Start(bool keepData = false, double width = 800, double height = 1200)
        {
            Dialogs.HostAnswers = true;
            if (!keepData || DataDir == null)
            {
                // no outside servers: the map and tile servers are a closed local port
                NewDataDir();
                new DeviceSettings { domain = NoServer, tileServer = NoServer }.SaveToFile();
            }
            Ui.Run(() =>
            {
                // as Android launches the app: the application, then the launcher activity
                var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                application.OnCreate();
                var activity = new MainActivity();
                activity.PerformCreate(null);
                Handlers.SetScreenSize(width, height);
            });
            Idle();
            return MainPage.Current;
        }

        public static void Run(Action action) => Ui.Run(action);

        public static T Run<T>(Func<T> func) => Ui.Run(func);

        /// <summary>
        /// Waits until the UI thread has finished what it was given.
        /// </summary>
        public static void Idle() => Ui.WaitIdle();

        /// <summary>
        /// The map and tile server of tests without a server: a closed local port.
        /// </summary>
        public const string NoServer = "http://127.0.0.1:9";

        public const char US = (char)0x1f;

        // spots of the sample map: valve V-1 (Open: green), and one with no feature or road near
        public const double V1Lat = 40.0120, V1Lon = -105.2740;
        public const double EmptyLat = 40.0165, EmptyLon = -105.2760;

        static readonly Lazy<string> s_sample = new Lazy<string>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "jbsample_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            SampleData.Write(dir);
            return dir;
        });

        /// <summary>
        /// Starts the app signed in as the sample user to this map and tile server, with this last
        /// map (0: none), over a new data folder that holds the server's sample map as a download
        /// leaves it (<mid>.map and L<lid>/), unless withMap is false.
        /// </summary>
        public static MainPage StartSignedIn(int lastMap, string server = NoServer, bool withMap = true)
        {
            string dir = NewDataDir();
            if (withMap)
            {
                File.Copy(Path.Combine(s_sample.Value, "maps", SampleData.MapId + ".map"), Path.Combine(dir, SampleData.MapId + ".map"));
                foreach (int lid in new[] { SampleData.AreaLid, SampleData.LineLid, SampleData.PointLid })
                {
                    Directory.CreateDirectory(Path.Combine(dir, "L" + lid));
                    foreach (string f in Directory.GetFiles(Path.Combine(s_sample.Value, "L" + lid)))
                        File.Copy(f, Path.Combine(dir, "L" + lid, Path.GetFileName(f)));
                }
            }
            new DeviceSettings { mid = lastMap, user = SampleData.User, pwd = SampleData.Password, domain = server, tileServer = server }.SaveToFile();
            return Start(keepData: true);
        }

        /// <summary>
        /// Waits (30 s at most) until done, asked on the UI thread, is true.
        /// </summary>
        public static void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!Run(done) && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(Run(done), "timed out");
        }

        /// <summary>
        /// Answers the dialog once it is shown.
        /// </summary>
        public static void Answer(string text)
        {
            Until(() => Dialogs.IsWaiting);
            Dialogs.Answer(text);
            Idle();
        }

        public static IEnumerable<Element> Visible(Element e)
        {
            if (e is VisualElement v && !v.IsVisible)
                yield break;
            yield return e;
            foreach (var child in ((IVisualTreeElement)e).GetVisualChildren())
                if (child is Element ce)
                    foreach (Element d in Visible(ce))
                        yield return d;
        }

        public static T Find<T>(MainPage page, Func<T, bool> match) where T : Element
        {
            return Visible(page).OfType<T>().Last(match);
        }

        public static bool HasLabel(MainPage page, string text)
        {
            return Visible(page).OfType<Label>().Any(l => l.Text != null && l.Text.StartsWith(text));
        }

        /// <summary>
        /// The entry next to (or below) the label with this text.
        /// </summary>
        public static Entry EntryAfter(MainPage page, string label)
        {
            return Run(() =>
            {
                List<Element> all = Visible(page).ToList();
                int i = all.FindLastIndex(e => e is Label l && l.Text == label);
                return all.Skip(i).OfType<Entry>().First();
            });
        }

        /// <summary>
        /// Clicks the button with this text once it is shown.
        /// </summary>
        public static void Press(MainPage page, string text)
        {
            Until(() => Visible(page).OfType<Button>().Any(b => b.Text == text));
            Run(() => Find<Button>(page, b => b.Text == text).SendClicked());
            Idle();
        }

        /// <summary>
        /// Opens the trace tool from the Draw bar, with Valves for its points and Mains for its
        /// line.
        /// </summary>
        public static void OpenTraceTool(MainPage page)
        {
            Press(page, "Menu");
            Press(page, "Draw");
            TapImage(page, "btnDrawGpsTrace.png");
            Run(() =>
            {
                Find<Picker>(page, p => p.Items.Contains("Valves")).SelectedIndex = 0;
                Find<Picker>(page, p => p.Items.Contains("Mains")).SelectedIndex = 0;
            });
        }

        /// <summary>
        /// Chooses the GPS source in GPS setup as the user does: Select, then each choice in turn.
        /// </summary>
        public static void ChooseGpsSource(MainPage page, params string[] choices)
        {
            Press(page, "Menu");
            Press(page, "GPS Setup");
            Press(page, "Select");
            foreach (string choice in choices)
                Press(page, choice);
        }

        public static void TapImage(MainPage page, string file)
        {
            Run(() => Find<MR.Gestures.Image>(page, i => (i.Source as FileImageSource)?.File == file).RaiseTapped());
            Idle();
        }

        public static void Touch(MainPage page, SKTouchAction action, float x, float y)
        {
            Run(() =>
            {
                SKCanvasView overlay = Find<SKCanvasView>(page, c => c.EnableTouchEvents);
                ((ISKCanvasViewController)overlay).OnTouch(new SKTouchEventArgs(1, action, new SKPoint(x, y), action != SKTouchAction.Released));
            });
            Idle();
        }

        public static void TapAt(MainPage page, double lat, double lon)
        {
            int x, y;
            page.m_view.scale(lon, lat, out x, out y);
            Touch(page, SKTouchAction.Pressed, x, y);
            Touch(page, SKTouchAction.Released, x, y);
        }

        /// <summary>
        /// Paints the map canvas as the platform does, on a surface of its size.
        /// </summary>
        public static SKBitmap PaintMap(MainPage page)
        {
            return Run(() =>
            {
                SKCanvasView map = Find<SKCanvasView>(page, c => !c.EnableTouchEvents);
                SKImageInfo info = new SKImageInfo((int)map.Width, (int)map.Height);
                using (SKSurface surface = SKSurface.Create(info))
                {
                    ((ISKCanvasViewController)map).OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                    return SKBitmap.FromImage(surface.Snapshot());
                }
            });
        }

        public static SKColor PixelAt(SKBitmap bmp, MapView view, double lat, double lon)
        {
            int x, y;
            view.scale(lon, lat, out x, out y);
            return bmp.GetPixel(x, y);
        }

        /// <summary>
        /// A GGA sentence as a receiver sends it (north, west; 45.5, -122.75 = 4530.0000000 N,
        /// 12245.0000000 W), RTK, hdop 0.8, 100 m up, unless given.
        /// </summary>
        public static string Gga(double lat = 45.5, double lon = -122.75, int quality = 4, string talker = "GN", string hdop = "0.8")
        {
            return "$" + talker + "GGA,123519.00," + Nmea(lat, "00") + ",N," + Nmea(-lon, "000") + ",W," + quality + ",12," + hdop + ",100.0,M,-20.0,M,1.0,0001*47";
        }

        static string Nmea(double deg, string degFormat)
        {
            int d = (int)deg;
            return d.ToString(degFormat) + ((deg - d) * 60).ToString("00.0000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A GPS fix as a receiver hands it in.
        /// </summary>
        public static void Fix(MainPage page, double lat, double lon)
        {
            Run(() => page.m_gps.processPacket(Gga(lat, lon), new nmeaState()));
        }

        /// <summary>
        /// The lines of the layer's edit journal (none when it has no journal).
        /// </summary>
        public static List<string> Journal(int lid)
        {
            List<string> lines = new List<string>();
            string path = Path.Combine(DataDir, "L" + lid, "edits.txt");
            if (!File.Exists(path))
                return lines;
            using (BinaryReader r = new BinaryReader(File.OpenRead(path), Encoding.ASCII))
                while (r.BaseStream.Position < r.BaseStream.Length)
                    lines.Add(r.ReadString());
            return lines;
        }
    }

    /// <summary>
    /// A Bluetooth device played by the test, paired as "name=port" in bluetooth.txt: the app
    /// connects to it (Accept), or it connects to the app's listener on that port (Connect).
    /// </summary>
    public sealed class BtDevice : IDisposable
    {
        TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int m_port;
        TcpClient m_client;
        StreamReader m_reader;

        public BtDevice(string name, bool appListens = false)
        {
            m_listener.Start();
            m_port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            File.AppendAllText(Path.Combine(TestApp.DataDir, "bluetooth.txt"), name + "=" + m_port + "\n");
            if (appListens)
                m_listener.Stop();
        }

        public void Accept()
        {
            Use(m_listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result);
        }

        public void Connect()
        {
            for (int i = 0; m_client == null; i++)
            {
                try
                {
                    Use(new TcpClient("127.0.0.1", m_port));
                }
                catch (SocketException) when (i < 200)
                {
                    Thread.Sleep(50);
                }
            }
        }

        void Use(TcpClient client)
        {
            m_client = client;
            m_client.ReceiveTimeout = 10000;
            m_reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        }

        /// <summary>
        /// Switches on a device the app connects to that was paired switched off (appListens).
        /// </summary>
        public void SwitchOn()
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
        }

        /// <summary>
        /// The link breaks at once, as when the device goes out of range.
        /// </summary>
        public void Drop()
        {
            m_client.LingerState = new LingerOption(true, 0);
            m_client.Close();
        }

        public void Send(string text) => m_client.GetStream().Write(Encoding.ASCII.GetBytes(text));

        public string ReadLine() => m_reader.ReadLine();

        public byte[] Read(int count)
        {
            byte[] buf = new byte[count];
            m_client.GetStream().ReadExactly(buf);
            return buf;
        }

        public void Dispose()
        {
            m_client?.Close();
            m_listener.Stop();
        }
    }
}
