/*
 * Drives the feature form inside the running app through its visual tree. Each test builds a layer
 * of typed fields, opens a record with showFeatureForm and reads or changes the controls beside
 * each field's name label. It then taps an image button and checks the edits the layer journaled
 * under the feature id: 12 for a saved record, -1 for the unsaved new feature. Fld, NewLayer and
 * Rec build the data, Show opens the form and waits for idle, and Cell, Val, Img and Note find
 * controls. Work on controls runs inside TestApp.Run, while Edits reads the journal afterwards.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using NorvoRo;
using Xunit;
using static JalleBex.Tests.TestApp;

namespace JalleBex.Tests
{
    /// <summary>
    /// Feature forms: each field type's control shows the record (or its pending edits) and apply
    /// journals the edits the controls give; locks, re-edits and read-only layers.
    /// </summary>
    public class FeatureFormTests
    {
        // A field as the layer's fieldDefs.dat carries it: name, type, len, dec, extra, order, required, help, default.
        static FieldDef Fld(int i, string name, string type, string extra = "", string dflt = "")
        {
            // Width is fixed at 20 with 0 decimals, required is off and help is empty. The index i
            // is both the order value and the FieldDef's second argument, and NewLayer puts FID at
            // 0, so the tests number their own fields from 1.
            return new FieldDef(string.Join(US, name, type, "20", "0", extra, i.ToString(), "0", "", dflt), i);
        }

        static Layer NewLayer(string editor, params FieldDef[] fields)
        {
            // The form shows the name Poles, and the last test looks for that label to tell
            // whether the form is open. The editor name sets editability: tests pass tester for an
            // editable layer and someone else for a read-only one.
            var layer = new Layer { lid = 501, name = "Poles", editorName = editor, cfg = new LayerConfig() };
            layer.Initialize("tester");
            // FID comes first, so the first value of every record is the feature id; Rec("12",
            // ...) yields feature 12, which Edits(layer, 12) then reads.
            layer.addNewField(Fld(0, "FID", "NUMBER"), false);
            foreach (FieldDef f in fields)
                layer.addNewField(f, false);
            return layer;
        }

        /// <summary>
        /// Values join in field order, so Rec("12", "Pole 7") fills FID with 12 and the first added
        /// field with Pole 7.
        /// </summary>
        static FeatureRec Rec(params string[] vals) => new FeatureRec { ftrData = string.Join(US, vals) };

        static void Show(Layer layer, FeatureRec F, Ent E, bool newFtr)
        {
            TestApp.Run(() => MainPage.Current.showFeatureForm(layer, F, E, newFtr, false, false, null));
            // Waits for idle so the form's controls exist before Cell and Val search the tree.
            TestApp.Idle();
        }

        static IEnumerable<IVisualTreeElement> All(IVisualTreeElement root) => root.GetVisualTreeDescendants();

        // The value column of the field's row (the view right of its 125-wide name label).
        static View Cell(string field)
        {
            // The 125 width picks the name label over any other label with the same text, and Last
            // takes the latest match. Last throws when the field has no row.
            Label lbl = All(MainPage.Current).OfType<Label>().Last(l => l.Text == field && l.WidthRequest == 125);
            // The row is a StackLayout with the name label at index 0 and the value view at index
            // 1.
            return (View)((StackLayout)lbl.Parent).Children[1];
        }

        /// <summary>
        /// Gives only the first control of type T. A MULTIPICK row holds one CheckBox per option,
        /// so tests read those through All(Cell(...)) instead.
        /// </summary>
        static T Val<T>(string field) => All(Cell(field)).OfType<T>().First();

        /// <summary>
        /// Matches on the FileImageSource file name and returns null when nothing matches, which is
        /// what Assert.NotNull checks.
        /// </summary>
        static MR.Gestures.Image Img(IVisualTreeElement root, string file) =>
            All(root).OfType<MR.Gestures.Image>().LastOrDefault(i => (i.Source as FileImageSource)?.File == file);

        // The new-note editor of the Notes field (below its history).
        static Editor Note() => All(Cell("Notes")).OfType<Editor>().Single(e => e.Placeholder == "Add new note");

        /// <summary>
        /// Formats each journaled edit as name:value, in the order GetFormEdits returns them.
        /// </summary>
        static string[] Edits(Layer layer, int fid) => layer.GetFormEdits(fid).Select(e => e.fieldName + ":" + e.value).ToArray();

        [Fact]
        public void FormShowsEachFieldTypeAndJournalsOnlyChangedFields()
        {
            TestApp.Start();
            Layer layer = null;
            // A small ring that ends where it starts gives the LENGTH and AREA fields a shape to
            // measure.
            Ent E = new AreaEnt("G12:45 -75,45 -74.999,45.001 -74.999,45.001 -75,45 -75");
            TestApp.Run(() => layer = NewLayer("tester", Fld(1, "Name", "TEXT"), Fld(2, "Height", "NUMBER"),
                Fld(3, "Inspected", "DATE"), Fld(4, "Installed", "DATE"), Fld(5, "Ok", "CHECKBOX"),
                Fld(6, "Kind", "PICK", "a,b,c"), Fld(7, "Tags", "MULTIPICK", "red,green,blue"),
                Fld(8, "Len", "LENGTH", "ft"), Fld(9, "Area", "AREA", "ac"), Fld(10, "Created", "CREATEBY")));
            // The values map in order: FID 12, Name, Height, Inspected, Installed left empty, Ok
            // checked, Kind b, Tags red,blue, Len and Area empty, Created amy.
            Show(layer, Rec("12", "Pole 7", "12", "2023-01-02", "", "1", "b", "red,blue", "", "", "amy"), E, false);

            TestApp.Run(() =>
            {
                Assert.Equal("Pole 7", Val<Entry>("Name").Text);
                Assert.Equal("12", Val<Entry>("Height").Text);
                Assert.True(Val<CheckBox>("Ok").IsChecked);
                Assert.Equal("b", Val<Picker>("Kind").SelectedItem);
                Assert.Equal(new[] { true, false, true }, All(Cell("Tags")).OfType<CheckBox>().Select(c => c.IsChecked));
                // Len and Area show as labels measured from the geometry in the extra unit, not
                // the empty stored value.
                Assert.Equal(Geom.getLength(E, "ft"), ((Label)Cell("Len")).Text);
                Assert.Equal(Geom.getArea(E, "ac"), ((Label)Cell("Area")).Text);
                Assert.True(Val<Entry>("Created").IsReadOnly);
                Assert.Equal("amy", Val<Entry>("Created").Text);
                // The apply button stays hidden until a control changes.
                Assert.False(Img(MainPage.Current, "btnApply.png").IsVisible);

                Val<Entry>("Name").Text = "Pole 8";
                // Typed month-first, journaled as 2024-03-05 14:30 in the line below.
                Val<Entry>("Inspected").Text = "3/5/2024 14:30";
                Val<MR.Gestures.Label>("Installed").RaiseTapped();   // "today"
                Val<CheckBox>("Ok").IsChecked = false;
                // Index 2 of the options a,b,c gives Kind c.
                Val<Picker>("Kind").SelectedIndex = 2;
                // Checking the second option, green, makes Tags red,green,blue in option order.
                All(Cell("Tags")).OfType<CheckBox>().ElementAt(1).IsChecked = true;
                Assert.True(Img(MainPage.Current, "btnApply.png").IsVisible);
                Img(MainPage.Current, "btnApply.png").RaiseTapped();
            });

            string[] j = Edits(layer, 12);
            // Only six fields changed: Name, Inspected, Installed, Ok, Kind and Tags. Height, Len,
            // Area and Created were left as shown and are not journaled.
            Assert.Equal(6, j.Length);
            Assert.Equal(new[] { "Name:Pole 8", "Inspected:2024-03-05 14:30" }, j.Take(2));
            Assert.StartsWith("Installed:" + DateTime.Now.ToString("yyyy-MM-dd "), j[2]);
            // An unchecked checkbox is journaled as 0.
            Assert.Equal(new[] { "Ok:0", "Kind:c", "Tags:red,green,blue" }, j.Skip(3));
        }

        [Fact]
        public void PendingEditsShowByNameIgnoringCaseAndReEditRewritesEveryValue()
        {
            TestApp.Start();
            Layer layer = null;
            TestApp.Run(() =>
            {
                layer = NewLayer("tester", Fld(1, "Name", "TEXT"), Fld(2, "Ok", "CHECKBOX"), Fld(3, "Kind", "PICK", "a,b,c"),
                    Fld(4, "Tags", "MULTIPICK", "red,green,blue"), Fld(5, "Len", "LENGTH", "m"), Fld(6, "Created", "CREATEBY"));
                // The names NAME, kind and tags differ in case from the fields, yet the form below
                // still applies them to record 12.
                layer.ApplyFormEdit(12, new List<FormEdit> { new FormEdit("NAME", "Pending"), new FormEdit("kind", "c"), new FormEdit("tags", "green") });
                // Creates the unsaved feature with a two-point line; getFeature(-1) fetches it
                // later.
                layer.ApplyNewFtrEdit(new List<FormEdit> { new FormEdit("Name", "New 1"), new FormEdit("Ok", "1"), new FormEdit("Kind", "a"),
                    new FormEdit("Tags", "blue"), new FormEdit("Created", "amy") }, new PolyEnt(new[] { new LatLon(45, -75), new LatLon(45.001, -75) }, 0));
            });

            // The stored values Pole 7, b and red are hidden by the pending edits, so Tags shows
            // only green: false, true, false.
            Show(layer, Rec("12", "Pole 7", "", "b", "red", "", "amy"), new PointEnt(45, -75), false);
            TestApp.Run(() =>
            {
                Assert.Equal("Pending", Val<Entry>("Name").Text);
                Assert.Equal("c", Val<Picker>("Kind").SelectedItem);
                Assert.Equal(new[] { false, true, false }, All(Cell("Tags")).OfType<CheckBox>().Select(c => c.IsChecked));
                // Closes without applying, so only the pending and new-feature edits stay
                // journaled.
                Img(MainPage.Current, "btnClose.png").RaiseTapped();
            });

            // re-edit of the unsaved feature: its NEW_FTR line is replaced, so unchanged values are written again
            FeatureRec F = null;
            Ent E = null;
            TestApp.Run(() => layer.getFeature(-1, out F, out E));
            Show(layer, F, E, false);
            TestApp.Run(() =>
            {
                Assert.Equal("New 1", Val<Entry>("Name").Text);
                Val<Entry>("Name").Text = "New 2";
                Img(MainPage.Current, "btnApply.png").RaiseTapped();
            });
            // Len was never entered, yet it is written, measured in metres from the line. Ok,
            // Kind, Tags and Created are written again although they are unchanged.
            Assert.Equal(new[] { "Name:New 2", "Ok:1", "Kind:a", "Tags:blue", "Len:" + Geom.getLength(E, "m"), "Created:amy" }, Edits(layer, -1));
        }

        [Fact]
        public void NewFeatureTakesRememberedOrDefaultValuesAndLockedOnesAreRemembered()
        {
            TestApp.Start();
            Layer layer = null;
            TestApp.Run(() =>
            {
                // CREATEBY fills from this user on a new feature, as the Created check shows.
                MainPage.Current.m_deviceSettings.user = "tester";
                layer = NewLayer("tester", Fld(1, "Name", "TEXT", "", "dflt"), Fld(2, "Ok", "CHECKBOX"), Fld(3, "Kind", "PICK", "a,b,c"),
                    Fld(4, "Tags", "MULTIPICK", "red,green,blue"), Fld(5, "Created", "CREATEBY"));
                // Remembered values win over an empty new record: Kind shows b and Tags shows
                // red,blue. Name has nothing remembered, so it takes its default dflt.
                layer.setPreviousValue("Kind", "b");
                layer.setPreviousValue("Tags", "red,blue");
            });
            Show(layer, new FeatureRec(), new PointEnt(45, -75), true);

            TestApp.Run(() =>
            {
                Assert.Equal("dflt", Val<Entry>("Name").Text);
                Assert.Equal("b", Val<Picker>("Kind").SelectedItem);
                Assert.Equal(new[] { true, false, true }, All(Cell("Tags")).OfType<CheckBox>().Select(c => c.IsChecked));
                Assert.Equal("tester", Val<Entry>("Created").Text);
                // A field with a remembered value opens locked.
                Assert.NotNull(Img(Cell("Tags"), "btnLocked.png"));
                // Locking Name makes its value remembered once the feature is added.
                Img(Cell("Name"), "btnUnlocked.png").RaiseTapped();
                // Unlocking Kind drops its remembered value, but the shown b is still journaled.
                Img(Cell("Kind"), "btnLocked.png").RaiseTapped();
                Assert.NotNull(Img(Cell("Kind"), "btnUnlocked.png"));
                Img(MainPage.Current, "btnAdd.png").RaiseTapped();
            });

            // Ok is absent because its box was never checked on this new feature.
            Assert.Equal(new[] { "Name:dflt", "Kind:b", "Tags:red,blue", "Created:tester" }, Edits(layer, -1));
            string v;
            Assert.True(layer.getPreviousValue("Name", out v) && v == "dflt");
            Assert.True(layer.getPreviousValue("Tags", out v) && v == "red,blue");
            Assert.False(layer.getPreviousValue("Kind", out v));
            Assert.False(layer.getPreviousValue("Ok", out v));
        }

        [Fact]
        public void ReadOnlyLayerShowsValuesThatCannotBeEdited()
        {
            MainPage page = TestApp.Start();
            Layer layer = null;
            // The layer's editor differs from the test user, so the layer is read-only. The Sheet
            // value is one JSON row with the cells 3ft and x.
            TestApp.Run(() => layer = NewLayer("someone else", Fld(1, "Name", "TEXT"), Fld(2, "Ok", "CHECKBOX"),
                Fld(3, "Kind", "PICK", "a,b,c"), Fld(4, "Tags", "MULTIPICK", "red,green,blue"), Fld(5, "Sheet", "LOGSHEET", "Depth,Note")));
            Show(layer, Rec("12", "Pole 7", "1", "b", "red,blue", "[[\"3ft\",\"x\"]]"), new PointEnt(45, -75), false);

            TestApp.Run(() =>
            {
                Assert.True(Val<Entry>("Name").IsReadOnly);
                // A checkbox is disabled, not read-only.
                Assert.False(Val<CheckBox>("Ok").IsEnabled);
                // PICK and MULTIPICK become read-only entries that show the raw stored text, and
                // no picker lists their options.
                Assert.True(Val<Entry>("Kind").IsReadOnly);
                Assert.Equal("b", Val<Entry>("Kind").Text);
                Assert.Equal("red,blue", Val<Entry>("Tags").Text);
                Assert.DoesNotContain(All(MainPage.Current).OfType<Picker>(), p => p.Items.Contains("a"));
            });
            // the log sheet is shown without a way to add to it
            Press(page, "View Log Sheet");
            // The row's 3ft shows, and no Add New Entry button is visible.
            Assert.True(TestApp.Run(() => HasLabel(page, "3ft") && !Visible(page).OfType<Button>().Any(b => b.Text == "Add New Entry")));
        }

        [Fact]
        public void LogNoteReEditKeepsOneHeader_AndLogSheetEntryMayLeaveAFieldEmpty()
        {
            MainPage page = TestApp.Start();
            Layer layer = null;
            TestApp.Run(() => layer = NewLayer("tester", Fld(1, "Notes", "LOG"), Fld(2, "Sheet", "LOGSHEET", "Depth,Note")));
            Show(layer, new FeatureRec(), new PointEnt(45, -75), true);
            TestApp.Run(() =>
            {
                Note().Text = "see valve 3/4 @ curb";
                // Adds the new feature with its note, which journals it under -1.
                Img(page, "btnAdd.png").RaiseTapped();
            });

            // the unsaved feature's note comes back without its header, which is written once
            FeatureRec F = null;
            Ent E = null;
            TestApp.Run(() => layer.getFeature(-1, out F, out E));
            Show(layer, F, E, false);
            // The note editor gets back only the typed text.
            Assert.Equal("see valve 3/4 @ curb", TestApp.Run(() => Note().Text));
            Press(page, "View Log Sheet");
            Press(page, "Add New Entry");
            // Only Depth is filled; the Note column is left empty.
            TestApp.Run(() => EntryAfter(page, "Depth").Text = "3ft");
            Press(page, "Add Entry");
            Press(page, "View Log Sheet");
            Assert.True(TestApp.Run(() => HasLabel(page, "3ft")));
            Press(page, "Close");
            // Applying rewrites both fields of the unsaved feature.
            TapImage(page, "btnApply.png");

            string[] j = Edits(layer, -1);
            // The journaled note starts with {+}, then a single header line with no line breaks,
            // then CRLF and the typed text.
            Assert.Matches("^Notes:\\{\\+\\}[^\r\n]*\r\nsee valve 3/4 @ curb$", j[0]);
            // The empty Note column is stored as an empty string in the row.
            Assert.Equal("Sheet:{+}[[\"3ft\",\"\"]]", j[1]);
        }

        [Fact]
        public void FieldThatFailsToBuild_LeavesAFormThatStillCloses()
        {
            MainPage page = TestApp.Start();
            Layer layer = null;
            TestApp.Run(() => layer = NewLayer("tester", Fld(1, "Sheet", "LOGSHEET", "Depth,Note"), Fld(2, "Name", "TEXT")));
            // a log sheet value that is not JSON
            Show(layer, Rec("12", "[broken", "Pole 7"), new PointEnt(45, -75), false);

            // The layer name label shows that the form opened even though the Sheet field could
            // not build.
            Assert.True(TestApp.Run(() => HasLabel(page, "Poles")));
            TapImage(page, "btnClose.png");
            // Closing removes the form, label included.
            Assert.False(TestApp.Run(() => HasLabel(page, "Poles")));
        }
    }
}
