// Stand-in for the map server the app syncs with (account.ashx, offlineSync.ashx, vtlayer.ashx,
// doc.ashx), for the background tile server (256-px tiles drawn per request) and, through
// NtripCaster, for an NTRIP caster; all over one data folder (see SampleData), run in this process.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using NorvoRo;
using Map = NorvoRo.Map;
using SkiaSharp;

namespace ServerStandIn
{
    public class ServerHost : IDisposable
    {
        const string SessionCookie = "ASP.NET_SessionId";

        WebApplication m_app;
        NtripCaster m_caster;
        readonly ConcurrentDictionary<string, int> m_sessions = new ConcurrentDictionary<string, int>();

        public string DataDir { get; private set; }
        public int Port { get; private set; }
        public int NtripPort => m_caster.Port;
        /// <summary>
        /// The address the app takes as DeviceSettings.domain and as the tile server's base.
        /// </summary>
        public string Url => "http://127.0.0.1:" + Port;

        /// <summary>
        /// Starts the server on 127.0.0.1:port and the caster on ntripPort (0: any free port for
        /// either), writing the sample data first when dataDir has no maps folder.
        /// </summary>
        public static ServerHost Start(int port, string dataDir, int ntripPort = 0)
        {
            ServerHost h = new ServerHost();
            h.DataDir = Path.GetFullPath(dataDir);
            if (!Directory.Exists(Path.Combine(h.DataDir, "maps")))
                SampleData.Write(h.DataDir);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = h.DataDir });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            h.m_app = builder.Build();
            h.m_app.MapMethods("/account.ashx", new[] { "GET", "POST" }, (Func<HttpContext, Task<IResult>>)h.Account);
            h.m_app.MapMethods("/offlineSync.ashx", new[] { "GET", "POST" }, (Func<HttpContext, Task<IResult>>)h.OfflineSync);
            h.m_app.MapPost("/vtlayer.ashx", (Func<HttpContext, Task<IResult>>)h.VtLayer);
            h.m_app.MapGet("/zips/{name}", (string name) => h.SendFile("zips", name));
            h.m_app.MapGet("/files/{name}", (string name) => h.SendFile("files", name));
            h.m_app.MapGet("/doc.ashx", (string n) => h.SendFile("docs", n));
            h.m_app.MapGet("/maps/{style}/256/{z:int}/{x:int}/{file}", (string file) => Tile(file));
            h.m_app.StartAsync().GetAwaiter().GetResult();
            h.Port = new Uri(h.m_app.Urls.First()).Port;
            h.m_caster = new NtripCaster(ntripPort, h.DataDir);
            return h;
        }

        public void Dispose()
        {
            if (m_app == null)
                return;
            m_caster.Dispose();
            m_app.StopAsync().GetAwaiter().GetResult();
            m_app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            m_app = null;
        }

        /// <summary>
        /// The uid of a users.txt line "uid,user,password" that matches, else -1.
        /// </summary>
        public static int CheckUser(string dataDir, string user, string pwd)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "users.txt")))
            {
                string[] p = line.Split(',', 3);
                if (p.Length == 3 && string.Equals(p[1], user, StringComparison.OrdinalIgnoreCase) && p[2] == pwd)
                    return int.Parse(p[0]);
            }
            return -1;
        }

        static IResult Json(object o) => Results.Text(JsonConvert.SerializeObject(o), "application/json");

        static IResult Err(string err) => Json(new StandardResponse { err = err });

        static IResult Ok() => Json(new StandardResponse { success = "ok" });

        bool SignedIn(HttpContext ctx) => ctx.Request.Cookies.TryGetValue(SessionCookie, out string s) && m_sessions.ContainsKey(s);

        IResult SendFile(string folder, string name)
        {
            string path = Path.Combine(DataDir, folder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        }

        async Task<IResult> Account(HttpContext ctx)
        {
            string a = ctx.Request.Query["a"];
            if (a == "login")
            {
                IFormCollection form = await ctx.Request.ReadFormAsync();
                // The app sends the password shifted up one code point per char (Tools.encodePwd).
                string pwd = new string(((string)form["p"] ?? "").Select(c => (char)(c - 1)).ToArray());
                int uid = CheckUser(DataDir, form["u"], pwd);
                if (uid < 0)
                    return Err("Invalid user name or password");
                string session = Guid.NewGuid().ToString("N");
                m_sessions[session] = uid;
                ctx.Response.Cookies.Append(SessionCookie, session);
                return Json(new StandardResponse { success = "Logged in", uid = uid });
            }
            if (!SignedIn(ctx))
                return Err("Not signed in");
            if (a == "getusermaps")
            {
                string search = ctx.Request.Query["search"];
                int max = int.TryParse(ctx.Request.Query["maxcount"], out int m) ? m : 100;
                List<MapRecord> maps = new List<MapRecord>();
                foreach (string f in Directory.GetFiles(Path.Combine(DataDir, "maps"), "*.map"))
                {
                    MapProperties p = JsonConvert.DeserializeObject<Map>(File.ReadAllText(f)).map;
                    if (string.IsNullOrEmpty(search) || p.name.Contains(search, StringComparison.OrdinalIgnoreCase))
                        maps.Add(new MapRecord { mid = p.mid, name = p.name, aid = p.aid, sid = p.sid, dateCreated = p.dateCreated.ToString("yyyy-MM-dd HH:mm"), lat = p.lat, lon = p.lon, zoom = p.zoom, status = p.status, startMes = p.startMes, mgrs = p.mgrs });
                }
                return Json(new { success = "ok", truncated = maps.Count > max, maps = maps.Take(max) });
            }
            return Err("Unknown request");
        }

        async Task<IResult> OfflineSync(HttpContext ctx)
        {
            IQueryCollection q = ctx.Request.Query;
            string a = q["a"];
            if (a == "ping")
            {
                // the server keeps the devices' check-ins
                File.AppendAllText(Path.Combine(DataDir, "pings.txt"), ctx.Request.QueryString + "\n");
                return Results.Text("OK");
            }
            if (!SignedIn(ctx))
                return Err("Not signed in");
            switch (a)
            {
                case "getmap":
                    string map = Path.Combine(DataDir, "maps", (int.TryParse(q["mid"], out int mid) ? mid : 0) + ".map");
                    return File.Exists(map) ? Results.Text(File.ReadAllText(map), "application/json") : Err("Map not found");
                case "getlayer":
                    string dir = Path.Combine(DataDir, "L" + (int.TryParse(q["lid"], out int lid) ? lid : 0));
                    if (!Directory.Exists(dir))
                        return Err("Layer not found");
                    Directory.CreateDirectory(Path.Combine(DataDir, "zips"));
                    string zip = "L" + lid + "_" + Guid.NewGuid().ToString("N") + ".zip";
                    using (ZipArchive z = ZipFile.Open(Path.Combine(DataDir, "zips", zip), ZipArchiveMode.Create))
                        foreach (string f in Directory.GetFiles(dir))
                            z.CreateEntryFromFile(f, Path.GetFileName(f));
                    return Json(new DownloadLayerResponse { zipfile = "zips/" + zip });
                case "updatelayer":
                    string journal = Path.Combine(UploadDir(q["lid"]), "edits_d" + q["did"] + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt");
                    using (FileStream fs = File.Create(journal))
                        await ctx.Request.Body.CopyToAsync(fs);
                    return Ok();
                case "filecheck":
                    string file = Path.Combine(DataDir, "files", Path.GetFileName((string)q["file"] ?? ""));
                    if (!File.Exists(file))
                        return Err("File not found");
                    string stamp = File.GetLastWriteTimeUtc(file).ToString("yyyyMMddHHmmss");
                    FileCheckResponse r = new FileCheckResponse { timestamp = stamp };
                    if (string.CompareOrdinal(stamp, q["time"]) > 0)
                        r.downloadUrl = Url + "/files/" + Path.GetFileName(file);
                    return Json(r);
                case "getOsmTile":
                    double size = double.Parse(q["size"], CultureInfo.InvariantCulture);
                    return SendFile("osm", SampleData.OsmTileName(size, double.Parse(q["lat"], CultureInfo.InvariantCulture), double.Parse(q["lon"], CultureInfo.InvariantCulture)));
            }
            return Err("Unknown request");
        }

        /// <summary>
        /// Stores an attachment after the same sampled size and sum check the app computes
        /// (4 bytes every 16000).
        /// </summary>
        async Task<IResult> VtLayer(HttpContext ctx)
        {
            IQueryCollection q = ctx.Request.Query;
            if (!SignedIn(ctx))
                return Err("Not signed in");
            if (q["a"] != "uploadimgdata")
                return Err("Unknown request");
            MemoryStream ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            byte[] b = ms.ToArray();
            int sum = 0;
            for (int i = 0; i < b.Length; i += 16000)
                for (int j = i; j < i + 4 && j < b.Length; j++)
                    sum += b[j];
            if (q["sizecheck"] != b.Length.ToString() || q["sumcheck"] != sum.ToString())
                return Err("Upload incomplete: size or sum does not match");
            File.WriteAllBytes(Path.Combine(UploadDir(q["l"]), Path.GetFileName((string)q["name"])), b);
            return Ok();
        }

        /// <summary>
        /// uploads/L&lt;lid&gt;: where posted journals and attachments are kept.
        /// </summary>
        string UploadDir(string lid)
        {
            string dir = Path.Combine(DataDir, "uploads", "L" + (int.TryParse(lid, out int l) ? l : 0));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A plain background tile: a shaded fill (PNG; JPEG for the hybrid style) with grid lines.
        /// </summary>
        static IResult Tile(string file)
        {
            bool jpeg = file.EndsWith(".jpg");
            using SKBitmap bmp = new SKBitmap(256, 256);
            using SKCanvas canvas = new SKCanvas(bmp);
            SKColor c = jpeg ? new SKColor(0x5a, 0x7d, 0x4a) : new SKColor(0xec, 0xe6, 0xd6);
            using SKPaint fill = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(256, 256), new[] { c, c.WithRed((byte)(c.Red - 24)) }, SKShaderTileMode.Clamp) };
            canvas.DrawRect(0, 0, 256, 256, fill);
            using SKPaint grid = new SKPaint { Color = new SKColor(0x90, 0x90, 0x90), StrokeWidth = 1, Style = SKPaintStyle.Stroke };
            for (int i = 0; i < 256; i += 32)
            {
                canvas.DrawLine(i, 0, i, 256, grid);
                canvas.DrawLine(0, i, 256, i, grid);
            }
            using SKData data = bmp.Encode(jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
            return Results.Bytes(data.ToArray(), jpeg ? "image/jpeg" : "image/png");
        }
    }
}
