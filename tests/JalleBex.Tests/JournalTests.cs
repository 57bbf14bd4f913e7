/*
 * Checks that a layer's edit journal keeps one entry per feature. Re-editing a new feature, or
 * moving a saved one twice, replaces the earlier NEW_FTR or GEOMCHG line instead of adding
 * another. The first test checks the journal, the feature's values and geometry, the drawing and
 * hit testing. It then reloads the map from file and runs the same checks again. The second test
 * checks that a multi-pick field keeps its type and list and writes them to its JSON.
 */
using NorvoRo;
using Map = NorvoRo.Map;
using SkiaSharp;
using Xunit;
using static JalleBex.Tests.TestApp;

namespace JalleBex.Tests
{
    public class JournalTests
    {
        [Fact]
        public void ReEditAndGeometryChangeReplaceTheirEarlierEntries()
        {
            // A saved point, a new point B re-edited and moved to C, the saved point moved to D
            // and then to E.
            double[] A = { 45.0004, -72.9996 }, B = { 45.0004, -73.0004 }, C = { 44.9996, -73.0004 },
                D = { 44.9996, -72.9996 }, E = { 45.0, -73.0 };
            // The saved point has ftrId 1; the new feature added below is addressed as -1 by the
            // re-edit and the assertions.
            Map map = TestLayer.Build((new PointEnt(A[0], A[1]) { ftrId = 1 }, "Hydrant\u001f"));
            Layer layer = map.layers[0];
            layer.ApplyNewFtrEdit(new List<FormEdit> { new FormEdit("Name", "first") }, new PointEnt(B[0], B[1]));
            layer.ApplyNewFtrReEdit(-1, new List<FormEdit> { new FormEdit("Name", "second"), new FormEdit("Kinds", "Gas,Water") }, new PointEnt(C[0], C[1]));
            layer.ApplyGeomChangeToExistingFeature(1, new PointEnt(D[0], D[1]));
            layer.ApplyGeomChangeToExistingFeature(1, new PointEnt(E[0], E[1]));

            MapView view = TestLayer.View();
            // Pass 0 checks the layer in memory; pass 1 checks the map reloaded at the end of pass
            // 0, so replaying the journal must give the same state.
            for (int pass = 0; pass < 2; pass++)
            {
                // Assert.Single fails if the re-edit or the second move appended a line instead of
                // replacing one.
                Assert.Single(Journal(TestLayer.Lid), l => l.StartsWith("NEW_FTR=-1,"));
                Assert.Single(Journal(TestLayer.Lid), l => l.StartsWith("GEOMCHG=1,"));
                // the new feature comes back with its values (a pick list value with its comma)
                Assert.True(layer.getNewFeature(-1, out FeatureRec F, out Ent ent, true));
                Assert.Equal(-1, F.getFid());
                Assert.Equal("second", F.getFieldText(1));
                Assert.Equal("Gas,Water", F.getFieldText(2));
                // Binary forms are compared with ftrId -1 set, so both the id and position C must
                // match.
                Assert.Equal(new PointEnt(C[0], C[1]) { ftrId = -1 }.getBinaryForm(), ent.getBinaryForm());

                SKBitmap bmp = TestLayer.Render(map, view);
                // The feature draws only at its latest geometry, so A, B and D stay white.
                foreach (double[] gone in new[] { A, B, D })
                    Assert.Equal(SKColors.White, PixelAt(bmp, view, gone[0], gone[1]));
                Assert.Equal(SKColors.Lime, PixelAt(bmp, view, C[0], C[1]));
                Assert.Equal(SKColors.Lime, PixelAt(bmp, view, E[0], E[1]));
                Assert.Equal(-1, TestLayer.HitAt(map, view, C[0], C[1]));
                Assert.Equal(1, TestLayer.HitAt(map, view, E[0], E[1]));

                // and the same after the map is opened again
                map = Map.loadFromFile(1, "tester");
                // The reload built new objects, so the layer must be taken from the new map or
                // pass 1 would check the old one.
                layer = map.layers[0];
            }
        }

        [Fact]
        public void MultiPickListSurvivesFieldDefs()
        {
            FieldDef kinds = (FieldDef)TestLayer.Build().layers[0].m_fieldLayout[2];
            Assert.Equal("MULTIPICK", kinds.type);
            Assert.Equal(new[] { "Gas", "Water", "Power" }, kinds.pickList);
            // The pick list must appear as a "pick" array in its original order.
            Assert.Contains(",\"pick\":[\"Gas\",\"Water\",\"Power\"],", kinds.getJson());
        }
    }
}
