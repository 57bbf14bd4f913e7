/*
 * Runs the host program as users start it, as a separate dotnet process, in a fresh temporary
 * folder. Its device.cfg points the domain and tile server at a local ServerHost. A script of UI
 * commands on standard input signs in, downloads the sample map and writes a PNG of the screen.
 * The test then checks the standard output lines and counts exact-colour pixels in that image.
 */
using System.Diagnostics;
using NorvoRo;
using ServerStandIn;
using SkiaSharp;
using Xunit;

namespace JalleBex.Tests
{
    /// <summary>
    /// The start as users run it: the host program fed a script on standard input, against the
    /// server stand-in.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void Host_SignsInDownloadsTheSampleMapAndDrawsIt()
        {
            // Ten hex characters of a new GUID keep each run's folder apart.
            string root = Path.Combine(Path.GetTempPath(), "jbhost_" + Guid.NewGuid().ToString("N").Substring(0, 10));
            string data = Path.Combine(root, "app");
            Directory.CreateDirectory(data);
            using ServerHost server = ServerHost.Start(0, Path.Combine(root, "server"));
            File.WriteAllText(Path.Combine(data, "device.cfg"), "{\"domain\":\"" + server.Url + "\",\"tileServer\":\"" + server.Url + "\"}");
            string png = Path.Combine(root, "map.png");

            // the host as built beside the tests: stubs/Host/bin/<configuration>/<framework>
            string hostDir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "JalleBex.Tests"), Path.Combine("stubs", "Host"));
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(hostDir, "JalleBexHost.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Points XDG_DATA_HOME at the folder that holds device.cfg.
            start.Environment["XDG_DATA_HOME"] = data;
            using Process host = Process.Start(start);
            // Reading standard output starts before the script is written, so a full output pipe
            // cannot stall the host.
            Task<string> output = host.StandardOutput.ReadToEndAsync();
            // One command per line; the trailing empty item ends the last line, and closing input
            // ends the script.
            host.StandardInput.Write(string.Join("\n", "press Menu", "press Sign In", "entry 1 " + SampleData.User, "entry 2 " + SampleData.Password,
                "press Sign In", "press Close", "press Menu", "press Download Map", "press Sample Town", "screen", "png " + png, "quit", ""));
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(120000), "the host did not quit");

            Assert.Contains("[label] Download Complete", output.Result);
            Assert.Contains("wrote " + png, output.Result);
            using SKBitmap bitmap = SKBitmap.Decode(png);
            // the mains' blue lines and the valves' status colours are on the screen
            Assert.True(Count(bitmap, new SKColor(0, 0, 255)) > 300);
            Assert.True(Count(bitmap, new SKColor(0xc0, 0, 0)) > 20);
            Assert.True(Count(bitmap, new SKColor(0, 0xa0, 0)) > 20);
        }

        /// <summary>
        /// Counts exact matches only, so blended edge pixels of a colour are not included.
        /// </summary>
        static int Count(SKBitmap bitmap, SKColor color)
        {
            int n = 0;
            foreach (SKColor pixel in bitmap.Pixels)
                if (pixel == color)
                    n++;
            return n;
        }
    }
}
