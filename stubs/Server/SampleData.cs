// Stand-in for the map server's stored data: writes a small sample map with the app's own writers
// (entities, TileEntry, FieldDef, the Layer file formats, the Map JSON) into a data folder laid out
// like the app's: maps/<mid>.map, L<lid>/, users.txt, files/nad83shift.dat, osm/*.ovt, the
// NTRIP corrections ntrip/<mount>.rtcm and the attachments docs/<name>.
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using NorvoRo;
using SkiaSharp;
using Map = NorvoRo.Map;

namespace ServerStandIn
{
    public static class SampleData
    {
        public const int MapId = 101;
        public const int AreaLid = 1001;
        public const int LineLid = 1002;
        public const int PointLid = 1003;
        public const int Uid = 7;
        public const string User = "demo";
        public const string Password = "demo123";
        public const string MountPoint = "SAMPLE_RTCM3";
        public const double Lat = 40.015;
        public const double Lon = -105.27;
        public const int Zoom = 16;
        /// <summary>
        /// NAD83 minus WGS84 everywhere in the sample datum grid, in degrees.
        /// </summary>
        public const double ShiftLat = -0.0000045;
        public const double ShiftLon = 0.0000135;

        const char US = (char)0x1f;

        /// <summary>
        /// Writes the sample data into dataDir (created if missing).
        /// </summary>
        public static void Write(string dataDir)
        {
            foreach (string d in new[] { "maps", "files", "osm", "ntrip", "docs" })
                Directory.CreateDirectory(Path.Combine(dataDir, d));
            File.WriteAllText(Path.Combine(dataDir, "users.txt"), Uid + "," + User + "," + Password + "\r\n8,viewer,viewer1\r\n");

            Layer areas = WriteLayer(dataDir, AreaLid, 1, "Parcels", new LayerConfig { lineColor = "#804000", fillColor = "rgba(255,200,0,0.3)", lineWidth = 2, labelField = "Owner" },
                new[] { Field("Owner", "TEXT"), Field("Zoning", "PICK", "R1,R2,C"), Field("Size", "AREA", "ac"), Field("Surveyed", "DATE") },
                new Ent[] { Area(1, 40.0100, -105.2780, 40.0130, -105.2740), Area(2, 40.0160, -105.2660, 40.0200, -105.2620) },
                new[] { new[] { "Smith", "R1", null, "2021-06-14" }, new[] { "Town of Sample", "C", null, "2019-03-02" } });
            Layer lines = WriteLayer(dataDir, LineLid, 2, "Mains", new LayerConfig { lineColor = "#0000ff", lineWidth = 3, labelField = "Name" },
                new[] { Field("Name", "TEXT"), Field("Material", "PICK", "PVC,Steel,Copper"), Field("Length", "LENGTH", "ft"), Field("Laid", "DATE") },
                new Ent[] { new PolyEnt(new[] { new LatLon(40.0120, -105.2780), new LatLon(40.0120, -105.2700), new LatLon(40.0180, -105.2700) }, 1),
                    new PolyEnt(new[] { new LatLon(40.0080, -105.2650), new LatLon(40.0150, -105.2650) }, 2) },
                new[] { new[] { "Main St", "PVC", null, "2015-08-20" }, new[] { "Hill Rd", "Steel", null, "1998-11-05" } });
            Layer points = WriteLayer(dataDir, PointLid, 3, "Valves", new LayerConfig { lineColor = "#000000", fillColor = "#ff0000", lineWidth = 1, symbol = "$c6", labelField = "Name",
                    fillCls = new ColorCls { field = "Status", type = "C", items = new[] { new ColorClsItem { v = "Open", c = "#00a000" }, new ColorClsItem { v = "Closed", c = "#c00000" } } } },
                new[] { Field("Name", "TEXT"), Field("Installed", "DATE"), Field("Status", "PICK", "Open,Closed,Unknown"), Field("Checks", "MULTIPICK", "Leak,Paint,Cover"),
                    Field("Inspected", "CHECKBOX"), Field("Notes", "LOG"), Field("Photos", "ATTACH"), Field("Crossings", "LOGSHEET", "Depth,Note") },
                new Ent[] { new PointEnt(40.0120, -105.2740) { ftrId = 1 }, new PointEnt(40.0150, -105.2700) { ftrId = 2 }, new PointEnt(40.0180, -105.2700) { ftrId = 3 } },
                new[] { new[] { "V-1", "2020-05-01", "Open", "Leak,Paint", "1", "2024-04-02 09:15:00 demo\r\nTurned twice.", "", "" },
                    new[] { "V-2", "2018-09-12", "Closed", "", "0", "", "", "" }, new[] { "V-3", "2022-01-30", "Unknown", "Cover", "", "", "[[\"doc.ashx?id=1&n=site.jpg\"]]", "" } });

            Map map = new Map();
            map.map = new MapProperties { mid = MapId, name = "Sample Town", aid = 1, sid = 1, dateCreated = new DateTime(2024, 1, 15, 8, 30, 0), lat = Lat, lon = Lon, zoom = Zoom, status = 1, startMes = "Sample map" };
            map.layers = new[] { areas, lines, points };
            map.lastDownloaded = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            File.WriteAllText(Path.Combine(dataDir, "maps", MapId + ".map"), JsonConvert.SerializeObject(map, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

            // V-3's photo and its thumbnail as the app names it (AttachedItem.getThumbName).
            File.WriteAllBytes(Path.Combine(dataDir, "docs", "site.jpg"), Photo(640, 480));
            File.WriteAllBytes(Path.Combine(dataDir, "docs", "site.jpg.thumb.jpg"), Photo(125, 125));

            // The datum grid: 32-byte records of WGS84 lat, lon and NAD83 lat, lon (GpsController.setPosition).
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dataDir, "files", "nad83shift.dat"))))
                for (double lat = 38; lat <= 42; lat += 0.25)
                    for (double lon = -107; lon <= -103; lon += 0.25)
                    {
                        w.Write(lat); w.Write(lon); w.Write(lat + ShiftLat); w.Write(lon + ShiftLon);
                    }

            // The OSM vector tiles around the map (names as OSM.getTilePath): a 3-degree tile and a
            // 0.3-degree street tile.
            WriteOvt(Path.Combine(dataDir, "osm", OsmTileName(3, 39, -108)), -108, 39, 1000, w =>
            {
                OvtRule(w, 'P', 'w', 0, "Creek", -108, 39, 1000, Line(-108, 40.1, -105, 39.98));
                OvtRule(w, 'T', 's', 10, "Sample Town", -108, 39, 1000, Lon, Lat);
            });
            WriteOvt(Path.Combine(dataDir, "osm", OsmTileName(0.3, 39.9, -105.3)), -105.3, 39.9, 100, w =>
            {
                OvtRule(w, 'P', 'h', 150, "US 36", -105.3, 39.9, 100, Line(-105.3, 40.05, -105.22, 39.95));
                OvtRule(w, 'P', 'h', 100, "1st St", -105.3, 39.9, 100, Line(-105.29, 40.014, -105.25, 40.014));
                OvtRule(w, 'P', 'h', 100, "Elm Ave", -105.3, 39.9, 100, Line(-105.268, 40.0, -105.268, 40.03));
            });

            // Corrections for the caster: RTCM 3 frames (0xD3, 10-bit length, message, CRC-24Q).
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (int msg in new[] { 1005, 1077, 1087 })
                {
                    byte[] frame = new byte[3 + 20 + 3];
                    frame[0] = 0xD3; frame[2] = 20;
                    frame[3] = (byte)(msg >> 4); frame[4] = (byte)((msg & 15) << 4);
                    for (int i = 5; i < 23; i++) frame[i] = (byte)(i * 7 + msg);
                    int crc = Crc24q(frame, 23);
                    frame[23] = (byte)(crc >> 16); frame[24] = (byte)(crc >> 8); frame[25] = (byte)crc;
                    ms.Write(frame, 0, frame.Length);
                }
                File.WriteAllBytes(Path.Combine(dataDir, "ntrip", MountPoint + ".rtcm"), ms.ToArray());
            }
        }

        static byte[] Photo(int width, int height)
        {
            using SKBitmap bmp = new SKBitmap(width, height);
            using SKCanvas canvas = new SKCanvas(bmp);
            canvas.Clear(new SKColor(0x70, 0x90, 0xb0));
            using SKPaint ground = new SKPaint { Color = new SKColor(0x60, 0x50, 0x40) };
            canvas.DrawRect(0, height * 0.6f, width, height, ground);
            using SKData data = bmp.Encode(SKEncodedImageFormat.Jpeg, 85);
            return data.ToArray();
        }

        static FieldDef Field(string name, string type, string extra = null)
        {
            FieldDef f = new FieldDef(name, type, 20, 0);
            if (type == "PICK" || type == "MULTIPICK") f.pickList = extra.Split(',');
            if (type == "LENGTH" || type == "AREA") f.units = extra;
            if (type == "LOGSHEET") f.tableFields = extra.Split(',');
            return f;
        }

        /// <summary>
        /// An area of one closed ring, clockwise as the app takes rings: the binary form of a line
        /// of the ring, typed 'G', read back as the app reads areas from a tile.
        /// </summary>
        static Ent Area(int fid, double lat1, double lon1, double lat2, double lon2)
        {
            byte[] b = new PolyEnt(new[] { new LatLon(lat1, lon1), new LatLon(lat2, lon1), new LatLon(lat2, lon2), new LatLon(lat1, lon2), new LatLon(lat1, lon1) }, fid).getBinaryForm();
            b[0] = (byte)'G';
            return new AreaEnt(new BinaryReader(new MemoryStream(b)));
        }

        /// <summary>
        /// Writes a layer folder (fieldDefs.dat, one tile with its tileIndex.dat, ftrIndex.dat,
        /// ftrData.dat) and returns the layer as the map JSON lists it. Field 0 is the fid; LENGTH
        /// and AREA values left null are measured from the feature.
        /// </summary>
        static Layer WriteLayer(string dataDir, int lid, int order, string name, LayerConfig cfg, FieldDef[] fields, Ent[] ents, string[][] vals)
        {
            Layer layer = new Layer { mlid = lid, mid = MapId, lid = lid, order = order, name = name, vis = 1, cfg = cfg, className = "VectorLayer",
                allowPoints = ents[0].entType == 'S', allowLines = ents[0].entType == 'P', allowAreas = ents[0].entType == 'G',
                allowViewerNotes = true, allowViewerDocs = true, lastModDate = DateTime.Now, lastAttachmentsModDate = DateTime.Now, editorName = User };
            layer.m_dir = Path.Combine(dataDir, "L" + lid);
            Directory.CreateDirectory(layer.m_dir);

            ArrayList defs = new ArrayList { new FieldDef("FID", "FID", 8, 0) };
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i].physicalOrder = fields[i].displayOrder = i + 1;
                defs.Add(fields[i]);
            }
            layer.saveFieldDefs(defs);

            TileEntry tile = new TileEntry();
            tile.extents = new LatLonBox(40.0, -105.28, 0.03);
            tile.buildFileName();
            tile.setTime(DateTime.Now);
            using (BinaryWriter vt = new BinaryWriter(File.Create(Path.Combine(layer.m_dir, tile.file + ".vt"))))
            using (BinaryWriter data = new BinaryWriter(File.Create(Path.Combine(layer.m_dir, "ftrData.dat"))))
            using (BinaryWriter index = new BinaryWriter(File.Create(Path.Combine(layer.m_dir, "ftrIndex.dat"))))
            {
                for (int i = 0; i < ents.Length; i++)
                {
                    string rec = ents[i].ftrId.ToString();
                    for (int j = 0; j < fields.Length; j++)
                    {
                        string v = vals[i][j];
                        if (v == null && fields[j].type == "LENGTH") v = Geom.getLength(ents[i], fields[j].units);
                        if (v == null && fields[j].type == "AREA") v = Geom.getArea(ents[i], fields[j].units);
                        rec += US + v;
                    }
                    index.Write(ents[i].ftrId);
                    index.Write((int)data.BaseStream.Position);
                    data.Write(Encoding.ASCII.GetBytes(tile.file));
                    data.Write((int)vt.BaseStream.Position);
                    data.Write(rec);
                    vt.Write(ents[i].getBinaryForm());
                }
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(layer.m_dir, "tileIndex.dat"))))
            {
                w.Write(0.03f);
                w.Write(new byte[28]);
                w.Write(tile.getIndexRecBytes());
            }
            foreach (string f in Directory.GetFiles(layer.m_dir))
                layer.size += new FileInfo(f).Length;
            return layer;
        }

        /// <summary>
        /// The file name OSM.getTilePath gives a tile.
        /// </summary>
        public static string OsmTileName(double size, double lat, double lon)
        {
            return "t" + ((int)(size * 10 + 0.5)).ToString("00") + "_" + ((int)((lon + 180) * 10 + 0.5)).ToString("0000") + "_" + ((int)((lat + 90) * 10 + 0.5)).ToString("0000") + ".ovt";
        }

        /// <summary>
        /// An .ovt tile: int32 dataStart (24), int16 type 2, int32 lonZero, int32 latZero, int32
        /// scale factor, then the rules from dataStart.
        /// </summary>
        static void WriteOvt(string path, double lon0, double lat0, int scale, Action<BinaryWriter> rules)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(24);
                w.Write((short)2);
                w.Write(Tools.d2i(lon0));
                w.Write(Tools.d2i(lat0));
                w.Write(scale);
                w.Write(new byte[6]);
                rules(w);
            }
        }

        /// <summary>
        /// One rule: code, int32 size of the rest, class (char, byte), name (length byte, ASCII),
        /// then uint16 lon/lat offsets from the tile origin in units of scale·1e-7 degree.
        /// </summary>
        static void OvtRule(BinaryWriter w, char code, char clsHigh, byte clsLow, string name, double lon0, double lat0, int scale, params double[] lonLat)
        {
            byte[] nm = Encoding.ASCII.GetBytes(name);
            w.Write((byte)code);
            w.Write(2 + 1 + nm.Length + lonLat.Length * 2);
            w.Write((byte)clsHigh);
            w.Write(clsLow);
            w.Write((byte)nm.Length);
            w.Write(nm);
            for (int i = 0; i < lonLat.Length; i += 2)
            {
                w.Write((ushort)((Tools.d2i(lonLat[i]) - Tools.d2i(lon0)) / scale));
                w.Write((ushort)((Tools.d2i(lonLat[i + 1]) - Tools.d2i(lat0)) / scale));
            }
        }

        /// <summary>
        /// lon, lat pairs of a straight line in 100 steps (the app draws a road only from its
        /// vertices near the screen).
        /// </summary>
        static double[] Line(double lon1, double lat1, double lon2, double lat2)
        {
            double[] p = new double[202];
            for (int i = 0; i <= 100; i++)
            {
                p[i * 2] = lon1 + (lon2 - lon1) * i / 100;
                p[i * 2 + 1] = lat1 + (lat2 - lat1) * i / 100;
            }
            return p;
        }

        static int Crc24q(byte[] b, int len)
        {
            int crc = 0;
            for (int i = 0; i < len; i++)
            {
                crc ^= b[i] << 16;
                for (int k = 0; k < 8; k++)
                {
                    crc <<= 1;
                    if ((crc & 0x1000000) != 0) crc ^= 0x1864CFB;
                }
            }
            return crc & 0xFFFFFF;
        }
    }
}
