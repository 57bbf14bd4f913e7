/*
 * Drives the main page through the shared TestApp helpers as a user would. It presses buttons,
 * taps images and map spots, touches the canvas and feeds GPS fixes. It then reads the results
 * from the page's fields, the painted pixels, the saved device settings and the layer journals.
 * Each test starts the app signed in over a new data folder, so one test's edits never reach
 * another. Two private helpers capture console output or error written while an action runs and
 * the UI thread settles.
 */
using Microsoft.Maui.Controls;
using NorvoRo;
using PlatformStandIn;
using ServerStandIn;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Xunit;
using static JalleBex.Tests.TestApp;

namespace JalleBex.Tests
{
    /// <summary>
    /// The jobs the main page starts and joins: start, open and draw a map, pan and zoom, tap a
    /// feature, edit, add points, trace, attach, notes, GPS setup, settings.
    /// </summary>
    public class MainPageTests
    {
        [Fact]
        public void Start_OpensLastMapAndDrawsIt()
        {
            // The sample map id as the last map makes start open it at once.
            MainPage page = StartSignedIn(SampleData.MapId);

            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
            // NoServer is a closed local port, so no request from this test reaches a real server.
            Assert.Equal(NoServer, page.m_deviceSettings.domain);
            SKBitmap bmp = PaintMap(page);
            // The green is how the sample map draws valve V-1; the empty spot has nothing on it
            // and stays white.
            Assert.Equal(new SKColor(0x00, 0xa0, 0x00), PixelAt(bmp, page.m_view, V1Lat, V1Lon));
            Assert.Equal(SKColors.White, PixelAt(bmp, page.m_view, EmptyLat, EmptyLon));
        }

        [Fact]
        public void OpenMap_FromMenuOpensDrawsAndRemembersIt()
        {
            // Last map 0 means none, so no map is open until the menu opens one.
            MainPage page = StartSignedIn(0);
            Assert.Null(page.m_map);

            Press(page, "Menu");
            Press(page, "Open Map");
            Press(page, "Sample Town");

            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
            Assert.False(page.m_menuFormIsVisible);
            // The id is written to the device settings file, so the next start reopens this map.
            Assert.Equal(SampleData.MapId, DeviceSettings.LoadFromFile().mid);
            // Opening the map stamps lastUsed in its saved config; being within the last minute
            // shows this open wrote it.
            Assert.True(NorvoRo.Map.loadFromFile(SampleData.MapId, true, null).mapConfig.lastUsed > DateTime.Now.AddMinutes(-1));
            // the Main St line (blue)
            Assert.Equal(new SKColor(0, 0, 0xff), PixelAt(PaintMap(page), page.m_view, 40.0120, -105.2720));
        }

        [Fact]
        public void DragPansAndButtonsZoom()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);
            double lon0, lat0, lon1, lat1;
            // Record the place under the press point before dragging.
            page.m_view.getLatLonAtPixel(400, 600, out lon0, out lat0);

            // Press at (400,600) and release at (500,680): the finger moves 100 px right and 80 px
            // down.
            Touch(page, SKTouchAction.Pressed, 400, 600);
            Touch(page, SKTouchAction.Moved, 450, 640);
            Touch(page, SKTouchAction.Released, 500, 680);

            // the point under the finger moved with it
            page.m_view.getLatLonAtPixel(500, 680, out lon1, out lat1);
            // The tolerance is 1.5 pixels, converted to degrees by dividing by the view's scale on
            // that axis.
            Assert.InRange(lon1 - lon0, -1.5 / page.m_view.xscale, 1.5 / page.m_view.xscale);
            Assert.InRange(lat1 - lat0, -1.5 / page.m_view.yscale, 1.5 / page.m_view.yscale);
            // A drag must not count as a tap, so no feature form opens.
            Assert.Null(page.m_ftrForm);

            double scale = page.m_view.yscale;
            Press(page, "+");
            // "+" doubles yscale. The first "-" brings it back to the start, and the second halves
            // it, so the end is scale/2, compared to 6 digits.
            Assert.Equal(scale * 2, page.m_view.yscale, 6);
            Press(page, "-");
            Press(page, "-");
            Assert.Equal(scale / 2, page.m_view.yscale, 6);
        }

        [Fact]
        public void ZoomToBox_ShowsAGpsFixBoxWholeAtItsZoom()
        {
            // the box the GPS zooms to on a fix: zoom 18 around the fix
            LatLonBox box = new LatLonBox(40.015, -105.27, 18);
            MapView view = new MapView(75);
            view.SetDeviceSize(800, 900);
            // Without room for the form, the whole box is fitted. The zoom worked out from the
            // resulting scale falls between 17 and 18, since fitting the box can take a little
            // less than zoom 18.
            view.ZoomTo(box, false);
            Assert.InRange(MapView.CalculateZoomPerScale(view.yscale), 17, 18);
            Assert.True(view.GetExtents().Contains(box.min) && view.GetExtents().Contains(box.max));

            // in portrait with room for the feature form, the box lies in the top 40% left free
            view.SetDeviceSize(800, 1200);
            // With room for the form, the box must lie in the top 480 px, 40% of the 1200 px
            // height.
            view.ZoomTo(box, true);
            int x, top, bottom;
            // The box's max corner gives the top y and its min corner the bottom y.
            view.scale(box.max.lon, box.max.lat, out x, out top);
            view.scale(box.min.lon, box.min.lat, out x, out bottom);
            Assert.InRange(top, 0, 480);
            Assert.InRange(bottom, 0, 480);
        }

        [Fact]
        public void TapOnFeature_ShowsItsFormWithValues()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);

            // TapAt turns the position into a screen pixel with view.scale and sends a press and a
            // release there.
            TapAt(page, V1Lat, V1Lon);

            Assert.Equal("Valves", page.m_ftrForm.m_layer.name);
            Assert.Equal("V-1", EntryAfter(page, "Name").Text);
            Assert.Equal("2020-05-01", EntryAfter(page, "Installed").Text);

            // inside a parcel, away from its edges
            foreach ((double lat, double lon, string owner) in new[] { (40.0105, -105.2765, "Smith"), (40.0180, -105.2640, "Town of Sample") })
            {
                TapAt(page, lat, lon);
                Assert.Equal("Parcels", page.m_ftrForm.m_layer.name);
                Assert.Equal(owner, EntryAfter(page, "Owner").Text);
            }
        }

        [Fact]
        public void EditApply_JournalsFormChange_AndReEditShowsIt()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);
            TapAt(page, V1Lat, V1Lon);

            // Entry text is set through TestApp.Run so the change happens on the UI thread.
            TestApp.Run(() => EntryAfter(page, "Name").Text = "V-1 North");
            TapImage(page, "btnApply.png");

            // Apply writes a FORMCHG line for feature 1 that holds the changed field as Name:value
            // after a US separator.
            Assert.Contains(Journal(SampleData.PointLid), l => l.StartsWith("FORMCHG=1,") && l.Contains(US + "Name:V-1 North"));
            // The form opened again shows the journaled value, not the one from the layer files.
            TapAt(page, V1Lat, V1Lon);
            Assert.Equal("V-1 North", EntryAfter(page, "Name").Text);
        }

        [Fact]
        public void DrawBar_AddsPointByTapAndAtGpsFix()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);
            Press(page, "Menu");
            Press(page, "Draw");
            // Index 0 of the layer picker is Valves, the layer new points go into.
            TestApp.Run(() => Find<Picker>(page, p => p.Items.Contains("Valves")).SelectedIndex = 0);

            TapImage(page, "btnDrawPoint.png");
            // In point mode a tap on the map places the new point there.
            TapAt(page, EmptyLat, EmptyLon);
            TestApp.Run(() => EntryAfter(page, "Name").Text = "V-4");
            TapImage(page, "btnAdd.png");

            // Fix hands a GGA sentence for this position to the GPS code on the UI thread. The GPS
            // point button then places the point at that fix.
            Fix(page, 40.0170, -105.2750);
            TapImage(page, "btnDrawGpsPoint.png");
            TapImage(page, "btnAdd.png");

            // Journal order follows the adds: the tapped point first, the GPS point second.
            List<string> added = Journal(SampleData.PointLid).FindAll(l => l.StartsWith("NEW_FTR="));
            Assert.Equal(2, added.Count);
            Assert.Contains(US + "_geom_:S", added[0]);
            Assert.Contains(US + "Name:V-4", added[0]);
            // The GPS point records the fix, to seven decimals, in its GPS Latitude and GPS
            // Longitude fields.
            Assert.Contains(US + "GPS Latitude:40.0170000", added[1]);
            Assert.Contains(US + "GPS Longitude:-105.2750000", added[1]);
        }

        [Fact]
        public void TraceBar_JoinsMarkedGpsPointsIntoALine()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);
            OpenTraceTool(page);

            // Each mark at a fix opens a point form, and Add saves it as a new valve.
            foreach (double lat in new[] { 40.0100, 40.0110 })
            {
                Fix(page, lat, -105.2760);
                TapImage(page, "btnMarkPoint80.png");
                TapImage(page, "btnAdd.png");
            }
            // once marking began, Done and the change-layer button are both there to tap
            TestApp.Run(() => Assert.NotEqual(AbsoluteLayout.GetLayoutBounds(Find<MR.Gestures.Image>(page, i => (i.Source as FileImageSource)?.File == "btnDone.png")),
                AbsoluteLayout.GetLayoutBounds(Find<MR.Gestures.Image>(page, i => (i.Source as FileImageSource)?.File == "btnChgLayer.png"))));
            // Done joins the marked points into one new line in the Mains layer.
            TapImage(page, "btnDone.png");

            Assert.Equal(2, Journal(SampleData.PointLid).FindAll(l => l.StartsWith("NEW_FTR=")).Count);
            string line = Assert.Single(Journal(SampleData.LineLid));
            Assert.StartsWith("NEW_FTR=", line);
            Assert.Contains(US + "_geom_:P", line);

            // closing the tool while the last point's form is open saves that point in the line too
            foreach (double lat in new[] { 40.0120, 40.0130 })
            {
                Fix(page, lat, -105.2760);
                TapImage(page, "btnMarkPoint80.png");
            }
            // Closing with X still saves the open point. That makes 4 journaled points, and the
            // new line holds both of this round's fixes.
            Press(page, "X");
            Assert.Equal(4, Journal(SampleData.PointLid).FindAll(l => l.StartsWith("NEW_FTR=")).Count);
            // The line's geometry lists the fixes in marking order as "lat lon" pairs to seven
            // decimals, separated by commas.
            Assert.Contains(Journal(SampleData.LineLid), l => l.Contains(US + "_geom_:P-2:40.0120000 -105.2760000,40.0130000 -105.2760000"));
        }

        [Fact]
        public void AttachFileAndPhoto_QueuesPicsForUpload_AndAttachmentsOpen()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);
            string photo = Path.Combine(TestApp.DataDir, "valve.jpg");
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            TapAt(page, V1Lat, V1Lon);

            // a pick or a photo that fails attaches nothing and leaves the app running
            string missing = Path.Combine(TestApp.DataDir, "gone.jpg");
            // Failed captures Console.Error. An empty result means that picking or photographing a
            // missing file reported nothing as failed.
            Assert.Equal("", Failed(() =>
            {
                // Dialogs.Answer sets the path the next file pick or photo returns.
                Dialogs.Answer(missing);
                Press(page, "Add File");
                Dialogs.Answer(missing);
                Press(page, "Take Pic");
            }));
            Dialogs.Answer(photo);
            Press(page, "Add File");
            Dialogs.Answer(photo);
            Press(page, "Take Pic");
            TapImage(page, "btnApply.png");

            // Apply lists each attached picture in picQue.txt in the layer folder, one path per
            // line.
            string[] queued = File.ReadAllLines(Path.Combine(TestApp.DataDir, "L" + SampleData.PointLid, "picQue.txt"));
            Assert.Equal(2, queued.Length);
            Assert.All(queued, q => Assert.True(File.Exists(q)));
            string line = Journal(SampleData.PointLid).Find(l => l.StartsWith("FORMCHG=1,"));
            // The Photos field holds each queued path with the "{+}" prefix.
            Assert.Contains(US + "Photos:{+}" + queued[0], line);
            Assert.Contains(US + "Photos:{+}" + queued[1], line);

            // the attachment opens in the viewer app, and V-3's server attachment (its thumbnail
            // online, the generic icon offline) in the browser
            TapAt(page, V1Lat, V1Lon);
            Press(page, "2 Attachments");
            // Printed captures Console.Out. Opening the second attachment prints the viewer
            // request with its file URL and the image/jpeg type.
            Assert.Equal("open file://" + queued[1] + " as image/jpeg", Printed(() => TapImage(page, queued[1])));
            // Offline, V-3's attachment shows either its thumbnail or the document icon. Whichever
            // is shown, tapping it opens the server's doc.ashx URL.
            TapAt(page, 40.0180, -105.2700);
            Press(page, "1 Attachments");
            Assert.Equal("open " + NoServer + "/doc.ashx?id=1&n=site.jpg", Printed(() =>
                TestApp.Run(() => Find<MR.Gestures.Image>(page, i => i.Source is UriImageSource || (i.Source as FileImageSource)?.File == "document.png").RaiseTapped())));
        }

        /// <summary>
        /// What the UI thread reports as failed while the action runs.
        /// </summary>
        static string Failed(Action action) => Captured(action, Console.Error, Console.SetError);

        /// <summary>
        /// Like Failed, but captures what is written to standard output.
        /// </summary>
        static string Printed(Action action) => Captured(action, Console.Out, Console.SetOut);

        /// <summary>
        /// What is written to the console stream that redirect sets while the action runs.
        /// </summary>
        static string Captured(Action action, TextWriter original, Action<TextWriter> redirect)
        {
            // The writer must be swapped before the action runs, or output written at once would
            // be missed.
            StringWriter captured = new StringWriter();
            redirect(captured);
            try
            {
                action();
                // Waiting for the UI thread lets work queued by the action also write into the
                // capture before the stream is restored.
                Idle();
            }
            finally
            {
                // The stream is restored even when the action throws, so later output goes to the
                // real console.
                redirect(original);
            }
            // Trimming drops the trailing newline, so callers can compare with exact strings.
            return captured.ToString().Trim();
        }

        [Fact]
        public void LogNoteAndLogSheetEntry_AreJournaled()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            PaintMap(page);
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
            // The new note text follows a line break after the earlier note content.
            Assert.Contains(" demo\r\nCover replaced", line);
            // A log sheet entry is stored as a JSON array of rows, each row holding its column
            // values in order: Depth, then Note.
            Assert.Contains(US + "Crossings:{+}[[\"3ft\",\"under road\"]]", line);
        }

        [Fact]
        public void GpsSetup_SourcePickerSavesTheChoice()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            Press(page, "Menu");
            Press(page, "GPS Setup");
            Assert.True(page.m_menuFormIsVisible);

            // Select lists the GPS sources, and pressing TMM chooses it.
            Press(page, "Select");
            Press(page, GpsController.TMM);

            Assert.Equal(GpsController.TMM, DeviceSettings.LoadFromFile().gpsSource);
            // Choosing a source leaves the GPS setup menu open and shows the choice there.
            Assert.True(page.m_menuFormIsVisible);
            Assert.Equal(GpsController.TMM, EntryAfter(page, "Select a GPS Source").Text);
            // Disconnect stops the chosen source so it does not outlive the test.
            TestApp.Run(() => page.m_gps.Disconnect());
        }

        [Fact]
        public void SignInSettings_SurviveARestart()
        {
            MainPage page = StartSignedIn(SampleData.MapId);
            Press(page, "Menu");
            Press(page, "Sign In");
            TestApp.Run(() =>
            {
                EntryAfter(page, "User").Text = "tester";
                EntryAfter(page, "Password").Text = "secret";
                EntryAfter(page, "Server").Text = "http://127.0.0.1:8";
            });
            Press(page, "Sign In");

            // keepData reuses this data folder, so the new start reads the settings saved by Sign
            // In.
            page = TestApp.Start(keepData: true);

            Assert.Equal("tester", page.m_deviceSettings.user);
            Assert.Equal("secret", page.m_deviceSettings.pwd);
            Assert.Equal("http://127.0.0.1:8", page.m_deviceSettings.domain);
            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
        }

        [Fact]
        public void Start_WithLastMapGone_StartsWithoutMapAndIgnoresTouches()
        {
            // Map 999 has no file in the new data folder, so opening it fails.
            MainPage page = StartSignedIn(999);

            Assert.Null(page.m_map);
            // The failed open is logged to log.txt in the data folder.
            Assert.Contains("Map Failed to open", File.ReadAllText(Path.Combine(TestApp.DataDir, "log.txt")));
            // With no map open, touches must not open a feature form.
            Touch(page, SKTouchAction.Pressed, 200, 200);
            Touch(page, SKTouchAction.Released, 200, 200);
            Assert.Null(page.m_ftrForm);
        }
    }
}
