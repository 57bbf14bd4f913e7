using System.Globalization;
using System.Text;
using Microsoft.Maui.Controls;
using NorvoRo;
using PlatformStandIn;
using ServerStandIn;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Xunit;

namespace JalleBex.Tests
{
    /// <summary>
    /// The jobs the main page starts and joins: start, open and draw a map, pan and zoom, tap a
    /// feature, edit, add points, trace, attach, notes, GPS setup, settings.
    /// </summary>
    public class MainPageTests
    {
        const char US = (char)0x1f;
        static readonly Lazy<string> s_sample = new Lazy<string>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "jbsample_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            SampleData.Write(dir);
            return dir;
        });

        // sample features
        const double V1Lat = 40.0120, V1Lon = -105.2740;      // valve V-1 (Open: green)
        const double EmptyLat = 40.0165, EmptyLon = -105.2760; // no feature near

        [Fact]
        public void Start_OpensLastMapAndDrawsIt()
        {
            MainPage page = StartWithMap(SampleData.MapId);

            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
            Assert.Equal("http://127.0.0.1:9", page.m_deviceSettings.domain);
            SKBitmap bmp = PaintMap(page);
            Assert.Equal(new SKColor(0x00, 0xa0, 0x00), PixelAt(bmp, page, V1Lat, V1Lon));
            Assert.Equal(SKColors.White, PixelAt(bmp, page, EmptyLat, EmptyLon));
        }

        [Fact]
        public void OpenMap_FromMenuOpensDrawsAndRemembersIt()
        {
            MainPage page = StartWithMap(0);
            Assert.Null(page.m_map);

            Press(page, "Menu");
            Press(page, "Open Map");
            Press(page, "Sample Town");

            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
            Assert.False(page.m_menuFormIsVisible);
            Assert.Equal(SampleData.MapId, DeviceSettings.LoadFromFile().mid);
            Assert.True(NorvoRo.Map.loadFromFile(SampleData.MapId, true, null).mapConfig.lastUsed > DateTime.Now.AddMinutes(-1));
            // the Main St line (blue)
            Assert.Equal(new SKColor(0, 0, 0xff), PixelAt(PaintMap(page), page, 40.0120, -105.2720));
        }

        [Fact]
        public void DragPansAndButtonsZoom()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);
            double lon0, lat0, lon1, lat1;
            page.m_view.getLatLonAtPixel(400, 600, out lon0, out lat0);

            Touch(page, SKTouchAction.Pressed, 400, 600);
            Touch(page, SKTouchAction.Moved, 450, 640);
            Touch(page, SKTouchAction.Released, 500, 680);

            // the point under the finger moved with it
            page.m_view.getLatLonAtPixel(500, 680, out lon1, out lat1);
            Assert.InRange(lon1 - lon0, -1.5 / page.m_view.xscale, 1.5 / page.m_view.xscale);
            Assert.InRange(lat1 - lat0, -1.5 / page.m_view.yscale, 1.5 / page.m_view.yscale);
            Assert.Null(page.m_ftrForm);

            double scale = page.m_view.yscale;
            Press(page, "+");
            Assert.Equal(scale * 2, page.m_view.yscale, 6);
            Press(page, "-");
            Press(page, "-");
            Assert.Equal(scale / 2, page.m_view.yscale, 6);
        }

        [Fact]
        public void TapOnFeature_ShowsItsFormWithValues()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);

            TapAt(page, V1Lat, V1Lon);

            Assert.Equal("Valves", page.m_ftrForm.m_layer.name);
            Assert.Equal("V-1", EntryAfter(page, "Name").Text);
            Assert.Equal("2020-05-01", EntryAfter(page, "Installed").Text);
        }

        [Fact]
        public void EditApply_JournalsFormChange_AndReEditShowsIt()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);
            TapAt(page, V1Lat, V1Lon);

            TestApp.Run(() => EntryAfter(page, "Name").Text = "V-1 North");
            TapImage(page, "btnApply.png");

            Assert.Contains(Journal(SampleData.PointLid), l => l.StartsWith("FORMCHG=1,") && l.Contains(US + "Name:V-1 North"));
            TapAt(page, V1Lat, V1Lon);
            Assert.Equal("V-1 North", EntryAfter(page, "Name").Text);
        }

        [Fact]
        public void DrawBar_AddsPointByTapAndAtGpsFix()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);
            Press(page, "Menu");
            Press(page, "Draw");
            TestApp.Run(() => Find<Picker>(page, p => p.Items.Contains("Valves")).SelectedIndex = 0);

            TapImage(page, "btnDrawPoint.png");
            TapAt(page, EmptyLat, EmptyLon);
            TestApp.Run(() => EntryAfter(page, "Name").Text = "V-4");
            TapImage(page, "btnAdd.png");

            Fix(page, 40.0170, -105.2750);
            TapImage(page, "btnDrawGpsPoint.png");
            TapImage(page, "btnAdd.png");

            List<string> added = Journal(SampleData.PointLid).FindAll(l => l.StartsWith("NEW_FTR="));
            Assert.Equal(2, added.Count);
            Assert.Contains(US + "_geom_:S", added[0]);
            Assert.Contains(US + "Name:V-4", added[0]);
            Assert.Contains(US + "GPS Latitude:40.0170000", added[1]);
            Assert.Contains(US + "GPS Longitude:-105.2750000", added[1]);
        }

        [Fact]
        public void TraceBar_JoinsMarkedGpsPointsIntoALine()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);
            Press(page, "Menu");
            Press(page, "Draw");
            TapImage(page, "btnDrawGpsTrace.png");
            TestApp.Run(() =>
            {
                Find<Picker>(page, p => p.Items.Contains("Valves")).SelectedIndex = 0;
                Find<Picker>(page, p => p.Items.Contains("Mains")).SelectedIndex = 0;
            });

            foreach (double lat in new[] { 40.0100, 40.0110 })
            {
                Fix(page, lat, -105.2760);
                TapImage(page, "btnMarkPoint80.png");
                TapImage(page, "btnAdd.png");
            }
            TapImage(page, "btnDone.png");

            Assert.Equal(2, Journal(SampleData.PointLid).FindAll(l => l.StartsWith("NEW_FTR=")).Count);
            string line = Assert.Single(Journal(SampleData.LineLid));
            Assert.StartsWith("NEW_FTR=", line);
            Assert.Contains(US + "_geom_:P", line);
        }

        [Fact]
        public void AttachFile_QueuesPicForUpload()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);
            string photo = Path.Combine(TestApp.DataDir, "valve.jpg");
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            TapAt(page, V1Lat, V1Lon);

            Dialogs.Answer(photo);
            Press(page, "Add File");
            TapImage(page, "btnApply.png");

            string queued = File.ReadAllText(Path.Combine(TestApp.DataDir, "L" + SampleData.PointLid, "picQue.txt")).Trim();
            Assert.True(File.Exists(queued));
            Assert.Contains(Journal(SampleData.PointLid), l => l.StartsWith("FORMCHG=1,") && l.Contains(US + "Photos:{+}" + queued));
        }

        [Fact]
        public void LogNoteAndLogSheetEntry_AreJournaled()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            PaintMap(page);
            // the sample layer has no log sheet; give it one
            TestApp.Run(() =>
            {
                FieldDef sheet = new FieldDef("Crossings", "LOGSHEET", 200, 0);
                sheet.tableFields = new[] { "Depth", "Note" };
                page.m_map.GetLayerById(SampleData.PointLid).addNewField(sheet, true);
            });
            TapAt(page, V1Lat, V1Lon);

            TestApp.Run(() => Find<Editor>(page, e => e.Placeholder == "Add new note").Text = "Cover replaced");
            Press(page, "View Log Sheet");
            Press(page, "Add New Entry");
            TestApp.Run(() =>
            {
                EntryAfter(page, "Depth").Text = "3ft";
                EntryAfter(page, "Note").Text = "under road";
            });
            Press(page, "Add Entry");
            TapImage(page, "btnApply.png");

            string line = Journal(SampleData.PointLid).Find(l => l.StartsWith("FORMCHG=1,"));
            Assert.Contains(US + "Notes:{+}", line);
            Assert.Contains(" demo\r\nCover replaced", line);
            Assert.Contains(US + "Crossings:{+}[[\"3ft\",\"under road\"]]", line);
        }

        [Fact]
        public void GpsSetup_SourcePickerSavesTheChoice()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            Press(page, "Menu");
            Press(page, "GPS Setup");
            Assert.True(page.m_menuFormIsVisible);

            Press(page, "Select");
            Press(page, GpsController.TMM);

            Assert.Equal(GpsController.TMM, DeviceSettings.LoadFromFile().gpsSource);
            Assert.True(page.m_menuFormIsVisible);
            Assert.Equal(GpsController.TMM, EntryAfter(page, "Select a GPS Source").Text);
            TestApp.Run(() => page.m_gps.Disconnect());
        }

        [Fact]
        public void SignInSettings_SurviveARestart()
        {
            MainPage page = StartWithMap(SampleData.MapId);
            Press(page, "Menu");
            Press(page, "Sign In");
            TestApp.Run(() =>
            {
                EntryAfter(page, "User").Text = "tester";
                EntryAfter(page, "Password").Text = "secret";
                EntryAfter(page, "Server").Text = "http://127.0.0.1:8";
            });
            Press(page, "Sign In");

            page = TestApp.Start(keepData: true);

            Assert.Equal("tester", page.m_deviceSettings.user);
            Assert.Equal("secret", page.m_deviceSettings.pwd);
            Assert.Equal("http://127.0.0.1:8", page.m_deviceSettings.domain);
            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
        }

        [Fact]
        public void Start_WithLastMapGone_StartsWithoutMapAndIgnoresTouches()
        {
            MainPage page = StartWithMap(999);

            Assert.Null(page.m_map);
            Assert.Contains("Map Failed to open", File.ReadAllText(Path.Combine(TestApp.DataDir, "log.txt")));
            Touch(page, SKTouchAction.Pressed, 200, 200);
            Touch(page, SKTouchAction.Released, 200, 200);
            Assert.Null(page.m_ftrForm);
        }

        //
        // helpers
        //

        /// <summary>
        /// Starts the app over a data folder holding the sample map as a download leaves it
        /// (<mid>.map and L<lid>/), signed in as the sample user, with this last map (0: none); the
        /// servers are a closed local port.
        /// </summary>
        static MainPage StartWithMap(int lastMap)
        {
            string dir = TestApp.NewDataDir();
            File.Copy(Path.Combine(s_sample.Value, "maps", SampleData.MapId + ".map"), Path.Combine(dir, SampleData.MapId + ".map"));
            foreach (int lid in new[] { SampleData.AreaLid, SampleData.LineLid, SampleData.PointLid })
            {
                Directory.CreateDirectory(Path.Combine(dir, "L" + lid));
                foreach (string f in Directory.GetFiles(Path.Combine(s_sample.Value, "L" + lid)))
                    File.Copy(f, Path.Combine(dir, "L" + lid, Path.GetFileName(f)));
            }
            DeviceSettings ds = new DeviceSettings();
            ds.mid = lastMap;
            ds.user = SampleData.User;
            ds.domain = "http://127.0.0.1:9";
            ds.tileServer = "http://127.0.0.1:9";
            ds.SaveToFile();
            return TestApp.Start(keepData: true);
        }

        static IEnumerable<Element> Visible(Element e)
        {
            if (e is VisualElement v && !v.IsVisible)
                yield break;
            yield return e;
            foreach (var child in ((IVisualTreeElement)e).GetVisualChildren())
                if (child is Element ce)
                    foreach (Element d in Visible(ce))
                        yield return d;
        }

        static T Find<T>(MainPage page, Func<T, bool> match) where T : Element
        {
            return Visible(page).OfType<T>().Last(match);
        }

        /// <summary>
        /// The entry next to (or below) the label with this text.
        /// </summary>
        static Entry EntryAfter(MainPage page, string label)
        {
            return TestApp.Run(() =>
            {
                List<Element> all = Visible(page).ToList();
                int i = all.FindLastIndex(e => e is Label l && l.Text == label);
                return all.Skip(i).OfType<Entry>().First();
            });
        }

        static void Press(MainPage page, string text)
        {
            TestApp.Run(() => Find<Button>(page, b => b.Text == text).SendClicked());
            TestApp.Idle();
        }

        static void TapImage(MainPage page, string file)
        {
            TestApp.Run(() => Find<MR.Gestures.Image>(page, i => (i.Source as FileImageSource)?.File == file).RaiseTapped());
            TestApp.Idle();
        }

        static void Touch(MainPage page, SKTouchAction action, float x, float y)
        {
            TestApp.Run(() =>
            {
                SKCanvasView overlay = Find<SKCanvasView>(page, c => c.EnableTouchEvents);
                ((ISKCanvasViewController)overlay).OnTouch(new SKTouchEventArgs(1, action, new SKPoint(x, y), action != SKTouchAction.Released));
            });
            TestApp.Idle();
        }

        static void TapAt(MainPage page, double lat, double lon)
        {
            int x, y;
            page.m_view.scale(lon, lat, out x, out y);
            Touch(page, SKTouchAction.Pressed, x, y);
            Touch(page, SKTouchAction.Released, x, y);
        }

        /// <summary>
        /// Paints the map canvas as the platform does, on a surface of its size.
        /// </summary>
        static SKBitmap PaintMap(MainPage page)
        {
            return TestApp.Run(() =>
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

        static SKColor PixelAt(SKBitmap bmp, MainPage page, double lat, double lon)
        {
            int x, y;
            page.m_view.scale(lon, lat, out x, out y);
            return bmp.GetPixel(x, y);
        }

        /// <summary>
        /// A GPS fix as a receiver hands it in: an RTK GGA sentence, hdop 0.8.
        /// </summary>
        static void Fix(MainPage page, double lat, double lon)
        {
            string gga = "$GPGGA,120000.00," + Nmea(lat, "00") + ",N," + Nmea(-lon, "000") + ",W,4,12,0.8,1600.0,M,-20.0,M,1.0,0000*00";
            TestApp.Run(() => page.m_gps.processPacket(gga, new nmeaState()));
        }

        static string Nmea(double deg, string degFormat)
        {
            int d = (int)deg;
            return d.ToString(degFormat) + ((deg - d) * 60).ToString("00.0000000", CultureInfo.InvariantCulture);
        }

        static List<string> Journal(int lid)
        {
            List<string> lines = new List<string>();
            string path = Path.Combine(TestApp.DataDir, "L" + lid, "edits.txt");
            if (!File.Exists(path))
                return lines;
            using (BinaryReader r = new BinaryReader(File.OpenRead(path), Encoding.ASCII))
                while (r.BaseStream.Position < r.BaseStream.Length)
                    lines.Add(r.ReadString());
            return lines;
        }
    }
}
