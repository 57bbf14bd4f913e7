using System.Collections;
using Newtonsoft.Json;
using NorvoRo;
using Map = NorvoRo.Map;
using SkiaSharp;
using Xunit;
using static JalleBex.Tests.TestApp;

namespace JalleBex.Tests
{
    /// <summary>
    /// A map with one layer written as the server ships it (map JSON, fieldDefs.dat, tileIndex.dat,
    /// one .vt tile of entity binary forms, ftrIndex.dat, ftrData.dat), loaded by Map.loadFromFile,
    /// and a 400x400 view at zoom 18 centred on 45, -73.
    /// </summary>
    public static class TestLayer
    {
        public const int Lid = 7;

        public static Map Build(params (Ent ent, string vals)[] ftrs)
        {
            return Build(new LayerConfig { lineColor = "#ff0000", fillColor = "#00ff00", lineWidth = 3, symbol = "$c6" }, ftrs);
        }

        public static Map Build(LayerConfig cfg, params (Ent ent, string vals)[] ftrs)
        {
            TestApp.NewDataDir();
            Layer layer = new Layer { mid = 1, lid = Lid, name = "Assets", vis = 1, editorName = "tester", cfg = cfg };
            layer.m_dir = Layer.GetLayerDir(Lid);
            FieldDef kinds = new FieldDef("Kinds", "MULTIPICK", 20, 2);
            kinds.pickList = new[] { "Gas", "Water", "Power" };
            layer.saveFieldDefs(new ArrayList { new FieldDef("FID", "NUMBER", 8, 0), new FieldDef("Name", "TEXT", 20, 1), kinds });

            TileEntry t = new TileEntry();
            t.extents = new LatLonBox(44.99, -73.01, 0.03);
            t.buildFileName();
            t.setTime(DateTime.Now);
            byte[] head = new byte[32];
            BitConverter.GetBytes(0.03f).CopyTo(head, 0);
            File.WriteAllBytes(Path.Combine(layer.m_dir, "tileIndex.dat"), head.Concat(t.getIndexRecBytes()).ToArray());

            MemoryStream tile = new MemoryStream();
            BinaryWriter index = new BinaryWriter(File.Create(Path.Combine(layer.m_dir, "ftrIndex.dat")));
            BinaryWriter data = new BinaryWriter(File.Create(Path.Combine(layer.m_dir, "ftrData.dat")));
            foreach (var f in ftrs)
            {
                index.Write(f.ent.ftrId);
                index.Write((int)data.BaseStream.Position);
                data.Write(t.file.ToCharArray());
                data.Write((int)tile.Position);
                data.Write(f.ent.ftrId + "\u001f" + f.vals);
                tile.Write(f.ent.getBinaryForm());
            }
            index.Close();
            data.Close();
            File.WriteAllBytes(Path.Combine(layer.m_dir, t.file + ".vt"), tile.ToArray());

            Map m = new Map { map = new MapProperties { mid = 1, name = "Test", lat = 45, lon = -73, zoom = 18 }, layers = new[] { layer } };
            File.WriteAllText(Map.GetMapPath(1), JsonConvert.SerializeObject(m));
            return Map.loadFromFile(1, "tester");
        }

        public static MapView View()
        {
            MapView view = new MapView(75);
            view.SetDeviceSize(400, 400);
            view.SetView(45.0, -73.0, 18);
            return view;
        }

        /// <summary>
        /// The map drawn on a white surface, then the entity's highlight if any.
        /// </summary>
        public static SKBitmap Render(Map map, MapView view, Ent highlight = null)
        {
            using SKSurface s = SKSurface.Create(new SKImageInfo(400, 400));
            s.Canvas.Clear(SKColors.White);
            map.Draw(view, s.Canvas);
            highlight?.highlight(view, s.Canvas);
            using SKImage img = s.Snapshot();
            return SKBitmap.FromImage(img);
        }

        /// <summary>
        /// The fid of the best hit of a tap at the point, as the main page identifies features.
        /// </summary>
        public static int HitAt(Map map, MapView view, double lat, double lon)
        {
            return ((ClosestFtrResult)map.getClosestFtrsByClick(lon, lat, view)[0]).fid;
        }
    }

    public class EntityTests
    {
        // clockwise outer ring (the side hit testing takes), hole wound the other way
        const string Area = "G3:45.0006000 -73.0007000,45.0006000 -73.0002000,45.0001000 -73.0002000,45.0001000 -73.0007000,45.0006000 -73.0007000;"
            + "45.0003000 -73.0005000,45.0003000 -73.0004000,45.0004000 -73.0004000,45.0004000 -73.0005000,45.0003000 -73.0005000";

        [Fact]
        public void EntitiesInATileAreDrawnHitReadBackAndHighlighted()
        {
            PointEnt point = new PointEnt(45.0004, -72.9996) { ftrId = 1 };
            PolyEnt line = new PolyEnt(new ArrayList { new LatLon(44.9996, -73.0006), new LatLon(44.9996, -72.9994) }, 2);
            AreaEnt area = new AreaEnt(Area);
            Map map = TestLayer.Build((point, "Hydrant\u001fWater"), (line, "Main\u001fGas"), (area, "Lot\u001f"));
            Layer layer = map.layers[0];
            MapView view = TestLayer.View();

            SKBitmap plain = TestLayer.Render(map, view);
            Assert.Equal(SKColors.Lime, PixelAt(plain, view, 45.0004, -72.9996));
            Assert.Equal(SKColors.Red, PixelAt(plain, view, 44.9996, -73.0));
            Assert.Equal(SKColors.Lime, PixelAt(plain, view, 45.0002, -73.0006));
            Assert.Equal(SKColors.White, PixelAt(plain, view, 45.00035, -73.00045));   // hole

            var cases = new (Ent ent, double lat, double lon, string name)[] {
                (point, 45.0004, -72.9996, "Hydrant"), (line, 44.9996, -73.0, "Main"), (area, 45.0002, -73.0006, "Lot") };
            foreach (var c in cases)
            {
                Assert.Equal(c.ent.ftrId, TestLayer.HitAt(map, view, c.lat, c.lon));

                Assert.True(layer.getFeature(c.ent.ftrId, out FeatureRec F, out Ent E));
                Assert.Equal(c.ent.ftrId, F.getFid());
                Assert.Equal(c.name, F.getFieldText(1));
                Assert.Equal(c.ent.getBinaryForm(), E.getBinaryForm());

                // the entity's highlight draws what Layer.Draw draws for the selected feature
                view.selectedFid = c.ent.ftrId;
                view.selectedLid = TestLayer.Lid;
                byte[] selected = TestLayer.Render(map, view).Bytes;
                view.selectedLid = -1;
                Assert.NotEqual(plain.Bytes, selected);
                Assert.Equal(selected, TestLayer.Render(map, view, E).Bytes);
            }
        }

        [Fact]
        public void LineStyles_ClassDashEndsAtItsFeature_AndReshapedArrowLineLeavesNoArrows()
        {
            // Name is the style class: a dashed line drawn first, then a solid one
            LineStyleCls cls = new LineStyleCls { field = "Name", items = new[] { new LineStyleClsItem { v = "Dashed", s = "[4,8" }, new LineStyleClsItem { v = "Solid", s = "Solid" } } };
            Map map = TestLayer.Build(new LayerConfig { lineColor = "#ff0000", lineWidth = 3, lineStyleCls = cls },
                (new PolyEnt(new[] { new LatLon(45.0004, -73.0006), new LatLon(45.0004, -72.9994) }, 1), "Dashed\u001f"),
                (new PolyEnt(new[] { new LatLon(44.9996, -73.0006), new LatLon(44.9996, -72.9994) }, 2), "Solid\u001f"));
            MapView view = TestLayer.View();
            SKBitmap bmp = TestLayer.Render(map, view);
            int x0, x1, y;
            view.scale(-73.0005, 44.9996, out x0, out y);
            view.scale(-72.9995, 44.9996, out x1, out y);
            for (int x = x0; x <= x1; x++)
                Assert.Equal(SKColors.Red, bmp.GetPixel(x, y));

            // an arrow line moved in the journal is drawn at its new place only
            map = TestLayer.Build(new LayerConfig { lineColor = "#ff0000", lineWidth = 3, lineStyle = "Arrow" },
                (new PolyEnt(new[] { new LatLon(45.0004, -73.0006), new LatLon(45.0004, -72.9994) }, 1), "Main\u001f"));
            map.layers[0].ApplyGeomChangeToExistingFeature(1, new PolyEnt(new[] { new LatLon(44.9996, -73.0006), new LatLon(44.9996, -72.9994) }, 1));
            bmp = TestLayer.Render(map, view);
            Assert.Equal(SKColors.White, PixelAt(bmp, view, 45.0004, -73.0));
            Assert.Equal(SKColors.Red, PixelAt(bmp, view, 44.9996, -73.0));
        }

        [Fact]
        public void StringFormParsesBackWithFidAndSameRecord()
        {
            Ent[] ents = {
                new PointEnt(45.123456789, -73.98765435) { ftrId = -4 },
                new PolyEnt(new[] { new LatLon(45.00000005, -73.1), new LatLon(45.1, -73.00000005) }, 12),
                new AreaEnt(Area),
                new NullEnt() };
            foreach (Ent e in ents)
            {
                string s = e.getStringForm();
                Assert.DoesNotContain(US, s);
                Assert.True(s.All(ch => ch < 128));
                Ent p = Layer.ParseEnt(s);
                Assert.Equal(e.entType, p.entType);
                if (e.entType != 'N')
                    Assert.Equal(e.ftrId, p.ftrId);
                Assert.Equal(s, p.getStringForm());
                Assert.Equal(e.getBinaryForm(), p.getBinaryForm());
            }

            // the hole, wound against the outer ring, is taken out of the area
            double m = Geom.metersPerLat, c = Math.Cos(Geom.deg2rad(45.00035));
            double expect = 0.0005 * m * 0.0005 * m * c - 0.0001 * m * 0.0001 * m * c;
            Assert.Equal(expect, ((AreaEnt)Layer.ParseEnt(Area)).GetArea(), expect * 0.001);
        }
    }
}
