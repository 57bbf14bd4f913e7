using System.Collections;
using System.IO.Compression;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using NorvoRo;
using Map = NorvoRo.Map;
using PlatformStandIn;
using ServerStandIn;
using SkiaSharp;
using Xunit;
using static JalleBex.Tests.TestApp;

namespace JalleBex.Tests
{
    /// <summary>
    /// The jobs that go through the map server, the tile server and the NTRIP caster (the server
    /// stand-in, run here on a free local port): sign in, download, upload, caching, OSM tiles,
    /// the datum file, NTRIP, ping.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void SignIn_WrongPasswordRefused_ThenListsServerMaps()
        {
            using ServerHost server = StartServer();
            // withMap false leaves the data folder without any map, as before a first download.
            MainPage page = StartSignedIn(0, server.Url, false);
            Press(page, "Menu");
            Press(page, "Sign In");
            TestApp.Run(() =>
            {
                EntryAfter(page, "User").Text = SampleData.User;
                EntryAfter(page, "Password").Text = "wrong";
                EntryAfter(page, "Server").Text = server.Url;
            });

            Press(page, "Sign In");
            // Sign-in runs in the background, so Until polls for the label on the UI thread for up
            // to 30 s.
            Until(() => HasLabel(page, "Invalid user name or password"));
            TestApp.Run(() => EntryAfter(page, "Password").Text = SampleData.Password);
            Press(page, "Sign In");
            Until(() => HasLabel(page, "Logged in"));
            // The user name is saved only after the right password is accepted.
            Assert.Equal(SampleData.User, DeviceSettings.LoadFromFile().user);

            Press(page, "Close");
            Press(page, "Menu");
            Press(page, "Download Map");
            // Once signed in, Download Map lists the server's maps as buttons.
            Until(() => Visible(page).OfType<Button>().Any(b => b.Text == "Sample Town"));
        }

        [Fact]
        public void DownloadMap_OpensItsLayers_AndDrawsTheMissingOsmTiles()
        {
            using ServerHost server = StartServer();
            MainPage page = StartSignedIn(0, server.Url, false);

            Press(page, "Menu");
            Press(page, "Download Map");
            Press(page, "Sample Town");
            // The download finishes in the background; wait until the page has a map.
            Until(() => page.m_map != null);

            Assert.Equal(SampleData.MapId, page.m_map.map.mid);
            // Feature counts are checked per layer, in the map's layer order.
            Assert.Equal(new[] { 2, 2, 3 }, page.m_map.layers.Select(l => l.m_ftrIndex.Count));
            Assert.True(page.m_map.layers.All(l => l.m_ready && !l.m_readOnly));
            // Each tile the server holds must arrive in the OSM cache folder under the same name,
            // byte for byte.
            foreach (string tile in Directory.GetFiles(Path.Combine(server.DataDir, "osm")))
                Assert.Equal(File.ReadAllBytes(tile), File.ReadAllBytes(Path.Combine(TestApp.DataDir, "OSM", Path.GetFileName(tile))));
            SKBitmap bmp = PaintMap(page);
            Assert.Equal(new SKColor(0x00, 0xa0, 0x00), PixelAt(bmp, page.m_view, V1Lat, V1Lon));           // valve V-1 (Open)
            Assert.Equal(SKColor.Parse("b0a090"), PixelAt(bmp, page.m_view, EmptyLat, EmptyLon));           // street tile ground
            Assert.Equal(SKColor.Parse("f0f0f0"), PixelAt(bmp, page.m_view, 40.0140, -105.2760));           // 1st St

            // a street tile with a few stray bytes at its end, as a download cut short leaves it
            string street = Path.Combine(TestApp.DataDir, "OSM", SampleData.OsmTileName(0.3, 39.9, -105.3));
            // Stray bytes after the end of the image must not stop the tile from drawing.
            File.AppendAllText(street, "P\u0007");
            bmp = PaintMap(page);
            Assert.Equal(SKColor.Parse("f0f0f0"), PixelAt(bmp, page.m_view, 40.0140, -105.2760));
            Assert.Equal(new SKColor(0x00, 0xa0, 0x00), PixelAt(bmp, page.m_view, V1Lat, V1Lon));

            // every street tile of a wide view is listed, the last column too
            LatLonBox wide = new LatLonBox(10.0, -179.95, 10.1, -179.35);
            ArrayList missing = new OSM().getMissingTilesNear(wide, MapView.CalculateScalePerZoom(16));
            // Rounding to one decimal absorbs floating error in the multiples of 0.3.
            Assert.Equal(new[] { -180.0, -179.7, -179.4 }, missing.Cast<MissingTile>().Where(t => t.size < 1).Select(t => Math.Round(t.lon, 1)));
        }

        [Fact]
        public void Unzip_CreatesTheFoldersOfTheArchive()
        {
            string dir = TestApp.NewDataDir();
            string zip = Path.Combine(dir, "layer.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Only "imagery/" has its own entry. Unzip must create "imagery/17" from the
                // file's path.
                z.CreateEntry("imagery/");
                using (StreamWriter w = new StreamWriter(z.CreateEntry("imagery/17/tile.txt").Open()))
                    w.Write("tile");
            }

            // Unzip returns true when the whole archive was extracted.
            Assert.True(Tools.Unzip(zip, Path.Combine(dir, "L5")));
            Assert.True(Directory.Exists(Path.Combine(dir, "L5", "imagery")));
            Assert.Equal("tile", File.ReadAllText(Path.Combine(dir, "L5", "imagery", "17", "tile.txt")));
        }

        [Fact]
        public void DownloadMap_WithEditsPending_AsksFirst_AndKeepsTheEdits()
        {
            using ServerHost server = StartServer();
            MainPage page = StartSignedIn(SampleData.MapId, server.Url);
            Map before = page.m_map;
            Layer layer = before.GetLayerById(SampleData.PointLid);
            // A form edit makes the journal non-empty, so downloading over the map asks first.
            TestApp.Run(() => layer.ApplyFormEdit(1, new List<FormEdit> { new FormEdit("Name", "V-1 North") }));
            // The path where the download is saved in the layer folder.
            string zip = Path.Combine(TestApp.DataDir, "L" + SampleData.PointLid, "download.zip");

            // Cancel must close the menu without downloading. The second round answers Download
            // and goes ahead.
            foreach (string answer in new[] { "Cancel", "Download" })
            {
                Press(page, "Menu");
                Press(page, "Download Map");
                Press(page, "Sample Town");
                // Answer waits for the dialog about pending edits and then replies.
                Answer(answer);
                if (answer == "Cancel")
                {
                    Until(() => !page.m_menuFormIsVisible);
                    Assert.False(File.Exists(zip));
                }
            }
            // A finished download replaces the page's Map object.
            Until(() => page.m_map != before);

            Assert.True(File.Exists(zip));
            // The journal stays in place, so the new map still reports the pending edits.
            Assert.True(File.Exists(layer.EditFilePath));
            Assert.True(page.m_map.areMapEditsPending());
        }

        [Fact]
        public void UploadEdits_ServerKeepsJournalAndAttachment_LocalQueueCleared()
        {
            using ServerHost server = StartServer();
            MainPage page = StartSignedIn(SampleData.MapId, server.Url);
            Layer layer = page.m_map.GetLayerById(SampleData.PointLid);
            string photo = Path.Combine(TestApp.DataDir, "valve.jpg");
            // 40000 bytes from a seeded Random make a large payload the server copy can be checked
            // against.
            byte[] bytes = new byte[40000];
            new Random(5).NextBytes(bytes);
            File.WriteAllBytes(photo, bytes);
            TestApp.Run(() =>
            {
                layer.ApplyFormEdit(1, new List<FormEdit> { new FormEdit("Name", "V-1 North"), new FormEdit("Photos", "{+}" + photo) });
                layer.queNewPic(photo);
                // A queued picture that is no longer on the device must not stop the upload.
                layer.queNewPic(Path.Combine(TestApp.DataDir, "gone.jpg"));   // no longer on the device
            });
            // The journal is read before uploading, so the server copy can be compared byte for
            // byte.
            byte[] journal = File.ReadAllBytes(layer.EditFilePath);
            ConnectionProfile[] wired = { ConnectionProfile.WiFi, ConnectionProfile.Ethernet };
            // With neither WiFi nor Ethernet among the profiles, upload warns first; only then
            // does the test answer Continue.
            bool warns = !Connectivity.ConnectionProfiles.Any(wired.Contains);

            Press(page, "Menu");
            Press(page, "Upload Edits");
            if (warns)
                Answer("Continue");
            Until(() => HasLabel(page, "1 of 1 layers updated"));

            // After upload, the journal and the uploaded photo are deleted and the picture queue
            // is emptied.
            Assert.False(File.Exists(layer.EditFilePath));
            Assert.False(File.Exists(photo));
            Assert.Equal("", File.ReadAllText(Path.Combine(TestApp.DataDir, "L" + SampleData.PointLid, "picQue.txt")));
            string uploads = Path.Combine(server.DataDir, "uploads", "L" + SampleData.PointLid);
            // The server keeps the journal unchanged, under a name matching edits_*.txt.
            Assert.Equal(journal, File.ReadAllBytes(Assert.Single(Directory.GetFiles(uploads, "edits_*.txt"))));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(uploads, "valve.jpg")));
            // Exactly two files arrive, the journal and the one existing photo, so the missing
            // picture sends nothing.
            Assert.Equal(2, Directory.GetFiles(uploads).Length);
        }

        [Fact]
        public void CacheViewAndArea_DrawFromCacheWithServerGone_ThenClearCaches()
        {
            // Not in a using: the server is disposed part way through to take it offline.
            ServerHost server = StartServer();
            MainPage page = StartSignedIn(SampleData.MapId, server.Url);
            string cache = Path.Combine(TestApp.DataDir, "OSM");

            Press(page, "Menu");
            Press(page, "Cache This View");
            Until(() => HasLabel(page, "Base maps for this view are cached"));
            // Caching the view stores tiles for each of these prefixes.
            foreach (string z in new[] { "Ba_16_", "Hy_17_", "Hy_18_" })
                Assert.NotEmpty(Directory.GetFiles(cache, z + "*"));
            Press(page, "Close");

            // Four "+" presses double the scale four times, to 16 times the start.
            for (int i = 0; i < 4; i++)
                Press(page, "+");
            Press(page, "Menu");
            Press(page, "Cache Imagery");
            // Done ends the area choice, Yes starts the download, and OK closes its summary.
            TapImage(page, "btnDone.png");
            Answer("Yes");
            Answer("OK");   // the tiles-downloaded summary
            Assert.NotEmpty(Directory.GetFiles(cache, "Hy_20_*"));

            // With the server gone, drawing can only use the cached tiles.
            server.Dispose();
            // inside the cached frame, no feature near; a grid line may cross one of the pixels
            SKBitmap bmp = PaintMap(page);
            // Two pixels 7 px apart are checked, and one must be within 16 of the expected green
            // and blue, so a grid line over one pixel does not fail the test.
            Assert.Contains(new[] { bmp.GetPixel(600, 900), bmp.GetPixel(607, 907) }, c => Math.Abs(c.Green - 0x7d) < 16 && Math.Abs(c.Blue - 0x4a) < 16);

            Press(page, "Menu");
            Press(page, "Clear Cache");
            // Delete confirms clearing, which empties the whole OSM cache folder.
            Answer("Delete");
            Until(() => !page.m_menuFormIsVisible);
            Assert.Empty(Directory.GetFiles(cache));
            // With no cache and no server, the same pixel stays white.
            Assert.Equal(SKColors.White, PaintMap(page).GetPixel(600, 900));
        }

        [Fact]
        public void DatumNad83_FetchesTheShiftFileThroughFilecheck_AndShiftsFixes()
        {
            using ServerHost server = StartServer();
            MainPage page = StartSignedIn(0, server.Url, false);
            Press(page, "Menu");
            Press(page, "GPS Setup");

            // Index 1 of the datum picker selects NAD83.
            TestApp.Run(() => Find<Picker>(page, p => p.Items.Contains("NAD83")).SelectedIndex = 1);
            Until(() => page.m_deviceSettings.gpsDatum == "NAD83");

            string file = Path.Combine(TestApp.DataDir, "nad83shift.dat");
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.DataDir, "files", "nad83shift.dat")), File.ReadAllBytes(file));
            // The .meta file holds the server file's UTC last write time as yyyyMMddHHmmss.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(server.DataDir, "files", "nad83shift.dat")).ToString("yyyyMMddHHmmss"), File.ReadAllText(Path.ChangeExtension(file, "meta")));
            Assert.Equal("NAD83", DeviceSettings.LoadFromFile().gpsDatum);
            // a fix on a grid point takes that point's NAD83 position
            Fix(page, 40.0, -105.25);
            Assert.Equal(40.0 + SampleData.ShiftLat, page.m_gps.lat, 9);
            Assert.Equal(-105.25 + SampleData.ShiftLon, page.m_gps.lon, 9);
        }

        [Fact]
        public void Ntrip_CasterCorrectionsStreamToTheBluetoothReceiver()
        {
            using ServerHost server = StartServer();
            MainPage page = StartSignedIn(0, server.Url, false);
            using BtDevice receiver = new BtDevice("Receiver");
            try
            {
                ChooseGpsSource(page, GpsController.BTD, "Receiver");
                // Accept waits up to 10 s for the app to connect.
                receiver.Accept();

                Press(page, "Setup");
                TestApp.Run(() =>
                {
                    EntryAfter(page, "Address").Text = "127.0.0.1";
                    EntryAfter(page, "Port").Text = server.NtripPort.ToString();
                    EntryAfter(page, "User Name").Text = SampleData.User;
                    EntryAfter(page, "Password").Text = SampleData.Password;
                });
                Press(page, "Select");
                // The mount point appears as a tappable label in the caster's list.
                TestApp.Run(() => Find<MR.Gestures.Label>(page, l => l.Text == SampleData.MountPoint).RaiseTapped());
                Press(page, "Start");

                byte[] expected = File.ReadAllBytes(Path.Combine(server.DataDir, "ntrip", SampleData.MountPoint + ".rtcm"));
                // The receiver must get exactly the caster's RTCM bytes, no more and no fewer.
                Assert.Equal(expected, receiver.Read(expected.Length));
                bool running;
                // The status reads "Connected" with the amount received in kb to one decimal, and
                // the running flag is set.
                Assert.Matches(@"^Connected \(\d+\.\dkb\)$", page.m_gps.m_btDevice.GetNtripStatus(out running));
                Assert.True(running);
                Assert.Equal(SampleData.MountPoint, page.m_deviceSettings.ntripServers[0].mountPoint);
            }
            finally
            {
                // Disconnecting in finally closes the link even when an assertion above failed.
                TestApp.Run(() => page.m_gps.Disconnect());
            }
        }

        [Fact]
        public void Start_PingsTheServerOnceWithVersionAndBuild()
        {
            using ServerHost server = StartServer();
            StartSignedIn(0, server.Url, false);
            // The ping is sent in the background at start; wait until its response is "OK".
            Until(() => dmApi.pingResponse == "OK");

            Version version = typeof(JalleBex.Droid.MainActivity).Assembly.GetName().Version;
            string ping = Assert.Single(File.ReadAllLines(Path.Combine(server.DataDir, "pings.txt")));
            // The ping query ends with the user, the URL-encoded GPS state, the build (the
            // version's Revision) and the three-part version.
            Assert.EndsWith("&u=" + SampleData.User + "&g=GPS%20Off&b=" + version.Revision + "&v=" + version.ToString(3), ping);
        }

        //
        // helpers
        //

        static ServerHost StartServer()
        {
            // Port 0 lets the server take a free port, and each server gets its own new temp
            // folder.
            return ServerHost.Start(0, Path.Combine(Path.GetTempPath(), "jbserver_" + Guid.NewGuid().ToString("N").Substring(0, 10)));
        }
    }
}
