/*
 * Tests position input and RTK corrections. GpsController.processPacket parses NMEA sentences, and
 * an nmeaState object carries each stream's freshness through m_positionUpdate. Tests set that
 * time back to make a fix stale, checking how talker rank and freshness decide which sentence
 * moves the position, how GST accuracy replaces an hdop estimate, and how a grid file shifts fixes
 * to NAD83. NtripClient is driven step by step by TickUntil against a local Caster and passes
 * correction bytes to a Receiver. The TMM source is tested against a loopback listener on
 * TmmListener.PORT.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NorvoRo;
using Xunit;
using static JalleBex.Tests.TestApp;

namespace JalleBex.Tests
{
    public class GpsTests
    {
        /// <summary>
        /// Runs the client's steps, as the receiver's read loop does, until done.
        /// </summary>
        static async Task TickUntil(NtripClient ntrip, Func<bool> done)
        {
            // Gives up after 500 ticks, about 5 s of pauses plus tick time, without failing; the
            // test's asserts decide.
            for (int i = 0; i < 500 && !done(); i++)
            {
                // Each Tick advances the client one step; it returns false once the client is
                // stopped.
                await ntrip.Tick();
                await Task.Delay(10);
            }
        }

        [Fact]
        public void Nmea_SentencesSetPositionQualityHdopAndAccuracy()
        {
            GpsController gps = TestApp.Start().m_gps;
            nmeaState st = new nmeaState();

            // The default Gga() sentence gives 45.5, -122.75, RTK quality, hdop 0.8 and 100 m
            // altitude.
            gps.processPacket(Gga(), st);
            Assert.Equal(45.5, gps.lat, 7);
            Assert.Equal(-122.75, gps.lon, 7);
            Assert.Equal("RTK", gps.qualityOfFix);
            Assert.Equal("0.8", gps.hdop);
            // 0.8 × 4.7 = 3.76.
            Assert.Equal(0.8 * 4.7, gps.uncertainty, 6);   // estimated from hdop
            // Elevation is kept in feet: 100 / 0.3048 ≈ 328.084.
            Assert.Equal(100 / 0.3048, gps.elev, 3);

            // GST's measured error replaces the estimate, and a fresh GST outranks the next GGA's
            gps.processPacket("$GNGST,123519.00,1.0,3.0,4.0,30.0,3.0,4.0,5.0*4A", st);
            // The GST lat and lon errors are 3 and 4: √((9 + 16) / 2) = √12.5 ≈ 3.536. The
            // altitude error of 5 is the vertical accuracy.
            Assert.Equal(Math.Sqrt(12.5), gps.uncertainty, 6);
            gps.processPacket(Gga(), st);
            // The repeated GGA's hdop estimate does not replace the fresh GST figure.
            Assert.Equal(Math.Sqrt(12.5), gps.uncertainty, 6);
            Assert.Contains("Vertical Accuracy: 5m", gps.metadata);

            // GSA is not taken; RMC ranks below a fresh GGA of its talker and drives position once
            // the GGA is stale
            gps.processPacket("$GNGSA,A,3,01,02,03,,,,,,,,,,1.5,2.5,1.2*2D", st);
            // The GSA carries an hdop of 2.5, but the value stays 0.8.
            Assert.Equal("0.8", gps.hdop);
            string rmc = "$GNRMC,123520.00,A,4600.00000,N,12300.00000,W,0.0,0.0,010124*6A";
            gps.processPacket(rmc, st);
            // The RMC at 46N 123W is ignored while the GGA is fresh.
            Assert.Equal(45.5, gps.lat, 7);
            // A position 6 s old counts as stale.
            st.m_positionUpdate = DateTime.Now.AddSeconds(-6);
            gps.processPacket(rmc, st);
            Assert.Equal(46.0, gps.lat, 7);
            Assert.Equal(-123.0, gps.lon, 7);
            Assert.Equal("Active", gps.qualityOfFix);
            // RMC carries no altitude, so elevation becomes 0.
            Assert.Equal(0, gps.elev);
        }

        [Fact]
        public void Nmea_LowerRankedStaleOrInvalidSentencesDoNotOverride()
        {
            GpsController gps = TestApp.Start().m_gps;
            nmeaState st = new nmeaState();
            gps.processPacket(Gga(), st);

            // GP and foreign talkers rank below a fresh GN fix, for position and hdop
            gps.processPacket(Gga(46, -123, 1, "GP", "2.5"), st);
            // GP and GB talkers with quality 1 and hdop 2.5.
            gps.processPacket(Gga(46, -123, 1, "GB", "2.5"), st);
            Assert.Equal(45.5, gps.lat, 7);
            Assert.Equal("0.8", gps.hdop);
            Assert.Equal("RTK", gps.qualityOfFix);

            // an empty line or a fragment is not a sentence
            gps.processPacket("", st);
            gps.processPacket("$GN", st);
            Assert.Equal(45.5, gps.lat, 7);

            // an invalid GGA and a void RMC change the quality only
            gps.processPacket(Gga(46, -123, 0), st);
            Assert.Equal("Fix not valid", gps.qualityOfFix);
            st.m_positionUpdate = DateTime.Now.AddSeconds(-6);
            // Status V marks the RMC void, so even with a stale GGA it moves nothing.
            gps.processPacket("$GNRMC,123520.00,V,4600.00000,N,12300.00000,W,0.0,0.0,010124*6A", st);
            Assert.Equal("Invalid", gps.qualityOfFix);
            Assert.Equal(45.5, gps.lat, 7);

            // once the GN fix is stale, a lower talker takes over
            gps.processPacket(Gga(46, -123, 1, "GP", "2.5"), st);
            Assert.Equal(46.0, gps.lat, 7);
            Assert.Equal("GPS fix", gps.qualityOfFix);
        }

        [Fact]
        public void DatumShift_GridFileMovesFix_Nad83AlwaysPerRtkOnlyWhenRtk()
        {
            GpsController gps = TestApp.Start().m_gps;
            DeviceSettings ds = MainPage.Current.m_deviceSettings;
            // The controller reads the grid from this file in LocalApplicationData.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "nad83shift.dat");
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                // records: WGS84 lat, lon, NAD83 lat, lon; the second is nearest to the fixes
                foreach (double d in new[] { 45.0, -122.0, 45.0003, -122.0004, 45.5, -122.75, 45.50001, -122.75002 })
                    w.Write(d);
                // Eight bytes, short of a 32-byte record.
                w.Write(1.0);   // trailing partial record is ignored
            }
            nmeaState st = new nmeaState();

            ds.gpsDatum = "NAD83";
            // the fix takes the shift of the nearest grid point
            gps.processPacket(Gga(45.51, -122.76, 1), st);
            // 45.51, -122.76 is nearest the second record and becomes 45.51001, -122.76002; rawLat
            // keeps the unshifted fix.
            Assert.Equal(45.51001, gps.lat, 9);
            Assert.Equal(-122.76002, gps.lon, 9);
            Assert.Equal(45.51, gps.rawLat, 9);
            Assert.Contains("Datum shift applied", gps.metadata);
            // a fix near the last one keeps its offset
            gps.processPacket(Gga(45.5105, -122.76, 1), st);
            Assert.Equal(45.5105 + 0.00001, gps.lat, 9);
            // no grid point within 10 degrees: unshifted
            gps.processPacket(Gga(10, -10, 1), st);
            Assert.Equal(10.0, gps.lat, 9);

            ds.gpsDatum = "PERRTK";
            gps.processPacket(Gga(quality: 1), st);
            // Under PERRTK a plain GPS fix (quality 1) stays unshifted, while the RTK fix on the
            // next line is shifted.
            Assert.Equal(45.5, gps.lat, 9);
            gps.processPacket(Gga(), st);
            Assert.Equal(45.50001, gps.lat, 9);
        }

        [Fact]
        public async Task Ntrip_CorrectionsReachReceiverAndGgaGoesToCaster()
        {
            GpsController gps = TestApp.Start().m_gps;
            // Gives the client a fix to report to the caster.
            gps.processPacket(Gga(), new nmeaState());
            // The caster streams these 8 bytes unchanged after its reply header.
            byte[] rtcm = { 0xD3, 0x00, 0x02, 0x44, 0x55, 0x01, 0x02, 0x03 };
            using Caster caster = new Caster(rtcm);
            Receiver rx = new Receiver();
            NtripClient ntrip = new NtripClient(rx);

            ntrip.Start("127.0.0.1", caster.Port, "user", "pwd", "MP1", "Test caster", 10);
            // Waits for every byte at the receiver and at least one GGA line at the caster.
            await TickUntil(ntrip, () => rx.Received.Count == rtcm.Length && caster.Ggas.Count > 0);

            Assert.Equal(rtcm, rx.Received.ToArray());
            // m_bytesSent counts bytes handed to the receiver, here all 8.
            Assert.Equal(rtcm.Length, ntrip.m_bytesSent);
            Assert.Equal("Connected", ntrip.Status);
            Assert.Equal("GET /MP1 HTTP/1.0", caster.Requests[0]);
            Assert.StartsWith("NTRIP ", caster.UserAgent);
            // the GGA sent to the caster is our fix
            gps.Clear();
            gps.processPacket(caster.Ggas[0], new nmeaState());
            Assert.Equal(45.5, gps.lat, 6);
            Assert.Equal(-122.75, gps.lon, 6);
            // the server is recalled by the setup form
            Assert.Equal("Test caster", MainPage.Current.m_deviceSettings.ntripServers[0].ToString());

            ntrip.Stop();
            Assert.False(ntrip.IsRunning());
            // A stopped client's Tick returns false.
            Assert.False(await ntrip.Tick());
        }

        [Fact]
        public async Task Ntrip_MountPointsAndRefusals()
        {
            TestApp.Start();
            string reason;
            Caster caster = new Caster(new byte[0]);

            // A GET of the root returns the source table, whose STR lines give MP1 and MP2 in
            // order.
            ArrayList mountPoints = NtripClient.GetMountPoints("127.0.0.1", caster.Port, "user", "pwd", out reason);
            Assert.Equal(new[] { "MP1", "MP2" }, mountPoints.Cast<string>());
            // A wrong password gets 401, a null list and a reason naming the code.
            Assert.Null(NtripClient.GetMountPoints("127.0.0.1", caster.Port, "user", "bad", out reason));
            Assert.Contains("401", reason);

            NtripClient ntrip = new NtripClient(new Receiver());
            ntrip.Start("127.0.0.1", caster.Port, "user", "bad", "MP1", "", 10);
            // The refusal itself stops the client, so this waits until it is no longer running.
            await TickUntil(ntrip, () => !ntrip.IsRunning());
            Assert.False(ntrip.IsRunning());
            Assert.StartsWith("Refused: HTTP/1.0 401", ntrip.Status);

            // nothing listening any more
            caster.Dispose();
            Assert.Null(NtripClient.GetMountPoints("127.0.0.1", caster.Port, "user", "pwd", out reason));
            Assert.NotEqual("", reason);
            ntrip.Start("127.0.0.1", caster.Port, "user", "pwd", "MP1", "", 10);
            await TickUntil(ntrip, () => !ntrip.IsRunning());
            Assert.StartsWith("Error: ", ntrip.Status);
        }

        [Fact]
        public void Tmm_NmeaFromLocalPortBecomesPosition()
        {
            MainPage page = TestApp.Start();
            GpsController gps = page.m_gps;

            // Trimble Mobile Manager not serving: the error is shown
            ChooseGpsSource(page, GpsController.TMM);
            // With nothing on the port, choosing the source records the connect error, and the
            // screen shows it after a newline and Error:.
            Assert.StartsWith("Unable to connect to Trimble Mobile Manager", gps.lastError);
            Until(() => Visible(page).OfType<Microsoft.Maui.Controls.Label>().Any(l => l.Text.Contains("\nError:Unable to connect to Trimble Mobile Manager")));

            // Listens on loopback at the port the TMM source connects to.
            TcpListener tmm = new TcpListener(IPAddress.Loopback, TmmListener.PORT);
            tmm.Start();
            try
            {
                ChooseGpsSource(page, GpsController.TMM);
                using TcpClient c = tmm.AcceptTcpClient();
                // One GGA sentence ending in CRLF.
                byte[] nmea = Encoding.ASCII.GetBytes(Gga() + "\r\n");
                c.GetStream().Write(nmea, 0, nmea.Length);
                // The sentence is read on another thread, so this polls until a latitude appears.
                Until(() => gps.lat != 0);
                Assert.Equal(45.5, gps.lat, 7);
                Assert.Equal(-122.75, gps.lon, 7);
                Assert.True(gps.ZoomTo());   // the listener counts as a running source
                TestApp.Run(() => gps.Disconnect());
                // After Disconnect no source is running, so ZoomTo returns false.
                Assert.False(gps.ZoomTo());
            }
            finally
            {
                // Frees the fixed port even when an assert fails.
                tmm.Stop();
            }
        }

        /// <summary>
        /// NTRIP 1 caster for user:pwd with mount points MP1 and MP2; MP1 streams the given bytes
        /// and keeps the lines the client sends back.
        /// </summary>
        class Caster : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, read back into Port.
            /// </summary>
            readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly int Port;
            /// <summary>
            /// Requests and Ggas are filled from the serving tasks, so each is locked while it is
            /// written.
            /// </summary>
            public readonly List<string> Requests = new List<string>();
            public readonly List<string> Ggas = new List<string>();
            public string UserAgent;
            readonly byte[] m_stream;

            public Caster(byte[] stream)
            {
                m_stream = stream;
                m_listener.Start();
                Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient c;
                        // Once Dispose stops the listener the accept throws, and the loop ends.
                        try { c = await m_listener.AcceptTcpClientAsync(); } catch { return; }
                        // Each connection is served on its own task, so a stream held open does
                        // not block later requests.
                        _ = Task.Run(() => Serve(c));
                    }
                });
            }

            void Serve(TcpClient c)
            {
                using (c)
                {
                    NetworkStream s = c.GetStream();
                    StreamReader r = new StreamReader(s, Encoding.ASCII);
                    // The first line is the request line; the header lines follow until an empty
                    // line.
                    string request = r.ReadLine(), line, auth = null;
                    lock (Requests) Requests.Add(request);
                    while (!string.IsNullOrEmpty(line = r.ReadLine()))
                    {
                        // 21 and 12 are the lengths of the two header prefixes.
                        if (line.StartsWith("Authorization: Basic ")) auth = line.Substring(21);
                        if (line.StartsWith("User-Agent: ")) UserAgent = line.Substring(12);
                    }
                    string reply;
                    // A missing Authorization header leaves auth null, so it is refused with 401
                    // like a wrong password.
                    if (auth != Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pwd")))
                        reply = "HTTP/1.0 401 Unauthorized\r\n\r\n";
                    else if (request.StartsWith("GET / "))
                        reply = "SOURCETABLE 200 OK\r\nContent-Type: text/plain\r\n\r\nCAS;127.0.0.1;2101;Test\r\n" +
                            "STR;MP1;Here;RTCM 3.2;;2;GPS;Net;USA;45.5;-122.7;1;0;sNTRIP;none;B;N;9600;\r\n" +
                            "STR;MP2;There;RTCM 3.2;;2;GPS;Net;USA;45.0;-122.0;1;0;sNTRIP;none;B;N;9600;\r\nENDSOURCETABLE\r\n";
                    else
                    {
                        // ICY 200 OK is the NTRIP 1 reply for a stream.
                        byte[] head = Encoding.ASCII.GetBytes("ICY 200 OK\r\n");
                        s.Write(head.Concat(m_stream).ToArray());
                        try
                        {
                            // Every later line from the client is stored as a GGA report, until
                            // the client closes or the reset throws IOException.
                            while ((line = r.ReadLine()) != null)
                                lock (Ggas) Ggas.Add(line);
                        }
                        catch (IOException) { }
                        // The stream has been sent, so the reply below is skipped; the using block
                        // closes the connection.
                        return;
                    }
                    s.Write(Encoding.ASCII.GetBytes(reply));
                }
            }

            public void Dispose() => m_listener.Stop();
        }

        /// <summary>
        /// The receiver the corrections go to.
        /// </summary>
        class Receiver : BtGpsDevice
        {
            /// <summary>
            /// Bytes can arrive from the client's task, so the list is locked in
            /// SendCorrectionData.
            /// </summary>
            public readonly List<byte> Received = new List<byte>();
            public bool IsStopping() => false;
            public Task<ArrayList> GetPairedDevices() => Task.FromResult(new ArrayList());
            public Task<bool> Start(string deviceName, GpsController state) => Task.FromResult(true);
            public void Stop(bool wait = true) { }
            public bool IsRunning() => true;
            public string GetLastError() => "";
            public string GetNtripStatus(out bool isRunning) { isRunning = false; return ""; }
            public void StartNtrip(string address, int port, string user, string pwd, string mountPoint, string description, int sendGgaInterval) { }
            public void StopNtrip() { }
            public Task<bool> SendCorrectionData(byte[] data)
            {
                lock (Received) Received.AddRange(data);
                return Task.FromResult(true);
            }
        }
    }
}
