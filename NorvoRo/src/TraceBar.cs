/*
 * Runs a trace tool on the map toolbar: each tap or locator "point" message records a point
 * feature through the feature form, and the points saved this way are joined into a line feature
 * when the trace is finished. ShowForm builds the toolbar, subscribes to the feature form's "Exit"
 * message, starts a half-second dispatcher timer and starts the locator listener. Saved points
 * collect in m_pts, which drives the on-map polyline marker and the distance label. Locator
 * messages are parked in a one-slot field by the message handler and consumed by the timer.
 * Done_Tapped or Close turns the collected points into the line feature, and the static instance
 * counter retires timers and handlers left over from earlier ShowForm calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    public class TraceBar : iToolBar
    {
        private MainPage m_mainPage;
        public StackLayout m_form;
        private Picker m_ptPicker, m_linePicker;
        private Picker m_locPicker;
        private AbsoluteLayout m_locPair;
        private string m_defaultLayerName;
        private MR.Gestures.Image m_doneBtn, m_settingsBtn, m_chgLayerBtn;
        /// <summary>
        /// LatLon of every point feature added during the current trace, in order; appendPoly
        /// empties it after building the line.
        /// </summary>
        private System.Collections.ArrayList m_pts;
        private PolyEnt m_marker;
        private iLocator m_rd;
        private Label m_rdStatusLabel;
        private Label m_distLabel;
        private bool m_stopTimer;
        /// <summary>
        /// Last locator message taken off the queue by the timer; the setup form's status text
        /// reads from it.
        /// </summary>
        private RadioDectionMessage m_lastRdMes;
        /// <summary>
        /// One-slot queue filled by the "RdMes" handler and emptied by the timer tick, so a newer
        /// message replaces an unread older one and only the latest is processed.
        /// </summary>
        private RadioDectionMessage m_newRdMesQue;
        /// <summary>
        /// Set by DoLocatorPicker after a new device is chosen; RDButton_Tapped's polling timer
        /// sees it and restarts the listener.
        /// </summary>
        private bool m_remoteStart;
        /// <summary>
        /// Position of the last point feature built; the timer measures the live GPS distance from
        /// it.
        /// </summary>
        private LatLon m_lastMarkedPoint;
        private AbsoluteLayout m_ptsPair, m_linesPair;
        /// <summary>
        /// Bumped by every ShowForm call; an instance whose m_thisInstanceNumber no longer matches
        /// stops its timer and drops its locator subscription.
        /// </summary>
        private static int m_latestInstanceNumber = 0;
        private int m_thisInstanceNumber;
        public static TraceBar m_current = null;

        public TraceBar(string ptLayerName)
        {
            m_defaultLayerName = ptLayerName;
            // Starts at 0,0, and the timer's isEmpty check on it decides whether a distance or "?"
            // is shown.
            m_lastMarkedPoint = new LatLon(0.0, 0.0);
        }

        /// <summary>
        /// Rebuilds the toolbar contents from scratch each time, so it can be called repeatedly on
        /// the same bar.
        /// </summary>
        public void ShowForm(MainPage mainPage, StackLayout form, Label title, AbsoluteLayout bar)
        {
            m_current = this;
            // Taking a new instance number here makes the timer and "RdMes" handler of any earlier
            // ShowForm call stop on their next run.
            m_latestInstanceNumber++;
            m_thisInstanceNumber = m_latestInstanceNumber;
            m_mainPage = mainPage;
            m_form = form;
            m_newRdMesQue = null;
            form.IsVisible = true;
            // A fresh list per ShowForm discards any points still held from an earlier session.
            m_pts = new System.Collections.ArrayList();
            title.Text = "";
            bar.Children.Clear();

            Map map = mainPage.m_map;
            MR.Gestures.Image img;
            Picker picker;
            AbsoluteLayout abl;
            Label label;
            int i;

            // Point Layer
            abl = new AbsoluteLayout();
            label = new Label();
            label.Text = "Pts";
            AbsoluteLayout.SetLayoutBounds(label, new Rect(0, 5, -1, -1));
            abl.Children.Add(label);
            picker = new Picker();
            picker.WidthRequest = 165;
            picker.Title = "Select a layer";
            picker.Background = Colors.White;
            picker.TextColor = Colors.Black;
            int foundLayer = -1;
            // Only writable layers that allow points are offered; the layer used last time
            // (mainPage.lastTracePointLayer) is preselected when it is still in the list,
            // otherwise nothing is selected and addPoint does nothing.
            for (i = 0; i < map.layers.Length; i++)
            {
                if (map.layers[i].m_readOnly || !map.layers[i].allowPoints)
                    continue;
                picker.Items.Add(map.layers[i].name);
                if (foundLayer == -1 && map.layers[i].name == mainPage.lastTracePointLayer)
                    foundLayer = picker.Items.Count - 1;
            }
            if (foundLayer >= 0)
                picker.SelectedIndex = foundLayer;
            m_ptPicker = picker;
            AbsoluteLayout.SetLayoutBounds(picker, new Rect(25, 0, -1, -1));
            abl.Children.Add(picker);
            AbsoluteLayout.SetLayoutBounds(abl, new Rect(5, 5, -1, -1));
            m_ptsPair = abl;
            bar.Children.Add(abl);

            // Line Layer
            abl = new AbsoluteLayout();
            label = new Label();
            label.Text = "Line";
            AbsoluteLayout.SetLayoutBounds(label, new Rect(0, 5, -1, -1));
            abl.Children.Add(label);
            picker = new Picker();
            picker.WidthRequest = 165;
            picker.Title = "Select a layer";
            picker.Background = Colors.White;
            picker.TextColor = Colors.Black;
            foundLayer = -1;
            // Same filtering as the point picker but for layers that allow lines, preselecting
            // mainPage.lastTraceLineLayer.
            for (i = 0; i < map.layers.Length; i++)
            {
                if (map.layers[i].m_readOnly || !map.layers[i].allowLines)
                    continue;
                picker.Items.Add(map.layers[i].name);
                if (foundLayer == -1 && map.layers[i].name == mainPage.lastTraceLineLayer)
                    foundLayer = picker.Items.Count - 1;
            }
            if (foundLayer >= 0)
                picker.SelectedIndex = foundLayer;
            m_linePicker = picker;
            AbsoluteLayout.SetLayoutBounds(picker, new Rect(25, 0, -1, -1));
            abl.Children.Add(picker);
            AbsoluteLayout.SetLayoutBounds(abl, new Rect(190, 5, -1, -1));
            m_linesPair = abl;
            bar.Children.Add(abl);

            // Done button
            img = new MR.Gestures.Image();
            img.Source = "btnDone.png";
            img.Tapped += Done_Tapped;
            // Hidden until the first point is added by AddPointFeature.
            img.IsVisible = false;
            m_doneBtn = img;
            AbsoluteLayout.SetLayoutBounds(img, new Rect(245, 15, -1, -1));
            bar.Children.Add(img);


            // The locator settings button appears only for the Subsurface product or when the
            // domain contains "subsurface" in any letter case; otherwise m_settingsBtn stays null,
            // which the later null checks allow for.
            if (dmApi.m_product == Product.Subsurface || mainPage.m_deviceSettings.domain.ToLower().Contains("subsurface"))
            {
                // RD button
                img = new MR.Gestures.Image();
                img.Source = "btnSettings2.png";
                img.Tapped += RDButton_Tapped;
                AbsoluteLayout.SetLayoutBounds(img, new Rect(295, 15, -1, -1));
                m_settingsBtn = img;
                bar.Children.Add(img);
            }

            // Change layer button
            img = new MR.Gestures.Image();
            img.Source = "btnChgLayer.png";
            img.Tapped += ChangeLayerTapped;
            img.IsVisible = false;
            m_chgLayerBtn = img;
            // It takes the settings button's place, which is hidden while it shows.
            AbsoluteLayout.SetLayoutBounds(img, new Rect(295, 15, -1, -1));
            bar.Children.Add(img);

            // Add point button
            img = new MR.Gestures.Image();
            img.Source = "btnMarkPoint80.png";
            img.Tapped += AddPoint_Tapped;
            AbsoluteLayout.SetLayoutBounds(img, new Rect(195, 15, -1, -1));
            bar.Children.Add(img);


            // RD status
            if (dmApi.m_product == Product.Subsurface || mainPage.m_deviceSettings.domain.ToLower().Contains("subsurface"))
            {
                label = new Label();
                label.Text = " Loc ";
                label.FontSize = 16;
                label.BackgroundColor = Colors.Gray;
                label.TextColor = Colors.Black;
                label.Margin = new Thickness(1, 7);
                AbsoluteLayout.SetLayoutBounds(label, new Rect(315, 25, -1, -1));
                m_rdStatusLabel = label;
                bar.Children.Add(label);
            }

            // Distance label
            label = new Label();
            label.Text = " Dist= ";
            label.FontSize = 16;
            label.BackgroundColor = Colors.LightBlue;
            label.TextColor = Colors.Black;
            label.Margin = new Thickness(1, 7);
            AbsoluteLayout.SetLayoutBounds(label, new Rect(325, 25, -1, -1));
            m_distLabel = label;
            bar.Children.Add(label);

            mainPage.positionToolbarForm();

            // A point joins the trace only once its feature form exits with callerId "Trace" (the
            // id AddPointFeature passes) and reports the feature as added; cancelled forms add
            // nothing.
            MessagingCenter.Subscribe<FeatureForm, FtrFormMessage>(this, "Exit", (sender, disposition) =>
            {
                if (disposition.callerId != "Trace")
                    return;
                if (!disposition.added)
                    return;

                LatLon pt = disposition.ent.getRepresentativePoint();
                m_pts.Add(pt);
                updatePolyMarker();
            });

            m_stopTimer = false;
            Microsoft.Maui.Dispatching.IDispatcherTimer timer;
            timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = System.TimeSpan.FromSeconds(0.5);
            // Runs on the UI dispatcher, so label updates and queued locator messages are handled
            // on the UI thread.
            timer.Tick += (s, e) =>
            {
                if (m_stopTimer)
                {
                    m_stopTimer = false;
                    timer.Stop();
                }
                // An older instance stops here once a newer ShowForm has run, although the rest of
                // this tick still executes.
                if (m_thisInstanceNumber != m_latestInstanceNumber)
                    timer.Stop();

                if (m_mainPage.m_gps.hasFix(5, 50) && !m_lastMarkedPoint.isEmpty())
                {
                    double dist = Geom.getDistance(m_lastMarkedPoint.lat, m_lastMarkedPoint.lon, m_mainPage.m_gps.lat, m_mainPage.m_gps.lon);
                    dist /= Geom.metersPerFoot; // feet
                    // The number in brackets is the number the next point will get, for example
                    // two saved points show "Dist= 43 ft (3)" for a distance of 42.6 ft, since "0"
                    // rounds to a whole foot.
                    int count = m_pts.Count + 1;
                    m_distLabel.Text = " Dist= " + dist.ToString("0") + " ft (" + count.ToString() + ")";
                }
                else
                    m_distLabel.Text = " Dist= ? (" + (m_pts.Count + 1).ToString() + ")"; ;

                // At most one queued message is handled per tick; "point" messages are dropped
                // while a menu form is open, so the setup screen never creates features.
                if (m_newRdMesQue != null)
                {
                    m_lastRdMes = m_newRdMesQue;
                    m_newRdMesQue = null;
                    if (m_lastRdMes.type == "status")
                    {
                        setRdStatus(m_lastRdMes.errorMessage, m_lastRdMes.state);
                    }
                    else if ((m_lastRdMes.type == "point") && !m_mainPage.m_menuFormIsVisible)
                    {
                        addPoint(m_lastRdMes);
                    }
                }
            };
            timer.Start();
            startRdListener();




        } //ShowForm()

        /// <summary>
        /// Shows only the point layer picker again, so the point layer can change mid-trace while
        /// the line layer stays as chosen; the change-layer button itself stays visible.
        /// </summary>
        private void ChangeLayerTapped(object sender, MR.Gestures.TapEventArgs e)
        {
            m_ptsPair.IsVisible = true;
            m_mainPage.positionToolbarForm();
        }

        /// <summary>
        /// Does nothing until two points exist; at exactly two, or when no marker exists yet, it
        /// clears the page's markers and adds a new polyline, and later points update that polyline
        /// in place.
        /// </summary>
        private void updatePolyMarker()
        {
            if (m_pts.Count < 2)
                return;
            if ((m_pts.Count == 2) || (m_marker == null))
            {
                m_marker = new PolyEnt(m_pts, 0);
                m_mainPage.ClearMarkers(false);
                m_mainPage.AddMarker(m_marker, false);
            }
            else
            {
                m_marker.SetPoints(m_pts);
            }
        }

        /// <summary>
        /// Finishes the trace: settles any open feature form, builds the line through appendPoly,
        /// then returns the toolbar to its start state with pickers and settings showing and Done
        /// and change-layer hidden.
        /// </summary>
        private void Done_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            if (m_mainPage.m_ftrForm != null)
            {
                // A form for a new feature is applied so the feature is kept, and a form for an
                // existing feature is just closed; in both cases the page reference is cleared.
                if (m_mainPage.m_ftrForm.isNewFtr())
                {
                    MainPage.log("Trace.Done applying previous ftr form");
                    m_mainPage.m_ftrForm.ApplyForm();
                }
                else
                {
                    MainPage.log("Trace.Done closing previous ftr form");
                    m_mainPage.m_ftrForm.CloseForm();
                }
                m_mainPage.m_ftrForm = null;
            }

            appendPoly();
            m_doneBtn.IsVisible = false;
            if (m_settingsBtn != null)
                m_settingsBtn.IsVisible = true;
            m_ptsPair.IsVisible = true;
            m_chgLayerBtn.IsVisible = false;
            m_linesPair.IsVisible = true;
            m_mainPage.positionToolbarForm();
        }

        /// <summary>
        /// Builds a line only when at least two points exist and the selected line layer is found;
        /// in every other case the points are still cleared and the marker removed, so a one-point
        /// trace leaves just its point feature.
        /// </summary>
        private void appendPoly()
        {
            if (m_pts == null)
                return;

            if (m_pts.Count >= 2)
            {
                if (m_linePicker.SelectedIndex >= 0)
                {
                    string layerName = (string)m_linePicker.SelectedItem;
                    Layer layer = m_mainPage.m_map.GetLayerByName(layerName);

                    if (layer != null)
                    {
                        // create the feature
                        LatLon[] pts = new LatLon[m_pts.Count];
                        // The points are copied into an array before m_pts is cleared, so the new
                        // PolyEnt keeps its own list.
                        m_pts.CopyTo(pts);
                        PolyEnt ent = new PolyEnt(pts, 0);
                        var edits = new System.Collections.Generic.List<FormEdit>();

                        // add any auto assigned fields
                        applyAutoFields(layer, edits, ent);
                        layer.ApplyNewFtrEdit(edits, ent);
                    }
                }
            }
            m_pts.Clear();
            m_mainPage.ClearMarker(m_marker);
        }

        /// <summary>
        /// Adds a FormEdit for each field whose type string matches one of the automatic types; a
        /// field has a single type, so it gets at most one edit.
        /// </summary>
        private void applyAutoFields(Layer layer, System.Collections.Generic.List<FormEdit> edits, Ent E)
        {
            foreach (FieldDef fd in layer.m_fieldLayout)
            {
                if ((fd.type == FieldTypes.EDITBY.ToString()) || (fd.type == FieldTypes.CREATEBY.ToString()))
                    edits.Add(new FormEdit(fd.name, MainPage.Current.m_deviceSettings.user));
                if ((fd.type == FieldTypes.EDITDATE.ToString()) || (fd.type == FieldTypes.CREATEDATE.ToString()))
                    edits.Add(new FormEdit(fd.name, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
                if (fd.type == FieldTypes.LENGTH.ToString())
                    edits.Add(new FormEdit(fd.name, Geom.getLength(E, fd.units)));
                if (fd.type == FieldTypes.AREA.ToString())
                    edits.Add(new FormEdit(fd.name, Geom.getArea(E, fd.units)));
                if (fd.type == FieldTypes.CENTROID.ToString())
                {
                    LatLon ll = E.getRepresentativePoint();
                    // Latitude then longitude with seven decimals and a space, for example
                    // "45.1234567 -93.7654321".
                    string centroid = ll.lat.ToString("0.0000000") + " " + ll.lon.ToString("0.0000000");
                    edits.Add(new FormEdit(fd.name, centroid));
                }
            }
        } //applyAutoFields()


        /// <summary>
        /// Shows the setup form, then marks the menu form as visible and polls once a second: when
        /// DoLocatorPicker has set m_remoteStart, the listener is restarted with the new device,
        /// and polling stops once the menu form is no longer visible.
        /// </summary>
        private async void RDButton_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            MainPage.log("step 1");
            try
            {
                await DoSetupForm();
            }
            catch (System.Exception ex)
            {
                MainPage.log("Trace.RDButton_Tapped exception: " + ex.Message);
            }

            MainPage.log("step 6");
            m_mainPage.m_menuFormIsVisible = true;
            Microsoft.Maui.Dispatching.IDispatcherTimer timer;
            timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = System.TimeSpan.FromSeconds(1.0);
            timer.Tick += (s, arg) =>
            {
                if (!m_mainPage.m_menuFormIsVisible)
                {
                    timer.Stop();
                }

                if (m_remoteStart)
                {
                    m_remoteStart = false;
                    startRdListener();
                }
            };
            timer.Start();

        } //RDButton_Tapped

        private void AddPoint_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            addPoint(null);
        }

        /// <summary>
        /// Manual taps pass null and locator "point" messages pass their data; nothing happens
        /// without a selected point layer, and an alert is shown instead of a feature when the GPS
        /// fix check fails.
        /// </summary>
        private void addPoint(RadioDectionMessage rdData)
        {
            if (rdData != null)
                MainPage.log("Trace.addPoint(data)");
            else
                MainPage.log("Trace.addPoint(null)");

            if (m_ptPicker.SelectedIndex >= 0)
            {
                string layerName = (string)m_ptPicker.SelectedItem;
                // The selected layer names are stored on the page so the next ShowForm preselects
                // them.
                m_mainPage.lastTracePointLayer = layerName;
                if (m_linePicker.SelectedIndex >= 0)
                    m_mainPage.lastTraceLineLayer = (string)m_linePicker.SelectedItem;
                Layer layer = m_mainPage.m_map.GetLayerByName(layerName);
                if (layer != null)
                {
                    if (m_mainPage.m_gps.hasFix(30, 50))
                    {
                        AddPointFeature(layer, rdData);
                    }
                    else
                    {
                        m_mainPage.DisplayAlert("No GPS Fix", "GPS is either not enabled or not working", "OK");
                    }
                }
            }
        } //addPoint()

        /// <summary>
        /// Builds one point feature from the current GPS position and optional locator data and
        /// opens the feature form for it; i records the step reached so a caught exception logs
        /// where it stopped.
        /// </summary>
        public void AddPointFeature(Layer layer, RadioDectionMessage rdData)
        {
            int i = 0;
            try
            {
                MainPage.log("Trace.AddPointFeature(" + (layer == null ? "null" : "layer") + "," + (rdData == null ? "null" : "rddata") + ")");


                // The first point of a trace switches the toolbar into tracing mode: Done and
                // change-layer show, while the settings button and both pickers are hidden.
                if (!m_doneBtn.IsVisible)
                    m_doneBtn.IsVisible = true;
                if ((m_settingsBtn != null) && (m_settingsBtn.IsVisible))
                    m_settingsBtn.IsVisible = false; ;
                if (m_ptsPair.IsVisible)
                {
                    m_ptsPair.IsVisible = false;
                    m_linesPair.IsVisible = false;
                    m_chgLayerBtn.IsVisible = true;
                }

                i = 1;

                // Any feature form still open from the previous point is applied or closed before
                // the new one opens, as in Done_Tapped.
                if (m_mainPage.m_ftrForm != null)
                {
                    if (m_mainPage.m_ftrForm.isNewFtr())
                    {
                        MainPage.log("Trace.AddPointFeature applying previous ftr form");
                        m_mainPage.m_ftrForm.ApplyForm();
                    }
                    else
                    {
                        MainPage.log("Trace.AddPointFeature closing previous ftr form");
                        m_mainPage.m_ftrForm.CloseForm();
                    }
                    m_mainPage.m_ftrForm = null;
                }


                i = 2;

                if (rdData != null)
                {
                    // When the locator supplies its own coordinates they overwrite the GPS
                    // position first, so the geometry and m_lastMarkedPoint below use the
                    // locator's coordinates.
                    if (rdData.useLocatorLatLon == true)
                        m_mainPage.m_gps.setPosition(rdData.lat, rdData.lon, m_mainPage.m_gps.qualityOfFix == "RTK");
                }

                // build the feature
                double lat = m_mainPage.m_gps.lat;
                double lon = m_mainPage.m_gps.lon;
                m_lastMarkedPoint.lat = lat; m_lastMarkedPoint.lon = lon;
                double eps = m_mainPage.m_gps.uncertainty / Geom.metersPerFoot; // feet
                Ent E = new PointEnt(lat, lon);
                FeatureRec featRec = new FeatureRec();
                i = 3;

                if (rdData != null)
                {
                    // Locator columns are created only when the message carries a depth; without
                    // it the locator values below land only in fields the layer already has.
                    if (string.IsNullOrEmpty(rdData.depth) == false)
                        addSpecialFields(layer, true, true, rdData.hasPcmFields);
                    else
                        addSpecialFields(layer, true, false);
                }
                else
                    addSpecialFields(layer, true, false);

                // Values are placed by the layer's field index, so the special fields must exist
                // before this array is built.
                string[] vals = featRec.getFieldVals();
                vals = layer.expandValueArray(vals);

                i = 4;
                // latitude
                addValueToField(m_mainPage.m_gps.rawLat.ToString("0.0000000"), vals, layer, "GPS Latitude", "Latitude");

                // longitude
                addValueToField(m_mainPage.m_gps.rawLon.ToString("0.0000000"), vals, layer, "GPS Longitude", "Longitude");

                // elevation
                addValueToField(m_mainPage.m_gps.elev.ToString("0.00") + "ft", vals, layer, "GPS Elevation", "Elevation");

                // uncertainty
                addValueToField(eps.ToString("0.00") + "ft", vals, layer, "GPS Uncertainty", "GPS Accuracy");

                // time
                addValueToField(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), vals, layer, "GPS Time", null);

                // metadata
                addValueToField(m_mainPage.m_gps.metadata, vals, layer, "GPS Data", null);

                // RD stuff
                if (rdData != null)
                {
                    if (m_rd != null)
                        m_rd.PlaySound(null);
                    addValueToField(rdData.depth, vals, layer, "Locator Depth", null);
                    addValueToField(rdData.depthUnits, vals, layer, "Depth Units", null);
                    addValueToField(rdData.current, vals, layer, "Locator Current", null);
                    addValueToField(rdData.frequency, vals, layer, "Locator Frequency", null);
                    if (rdData.hasPcmFields)
                    {
                        addValueToField(rdData.logId, vals, layer, "Log ID", null);
                        addValueToField(rdData.ffSignal, vals, layer, "Fault Find Signal", null);
                        addValueToField(rdData.ff4HzPhase, vals, layer, "FF 4Hz Phase", null);
                        addValueToField(rdData.current4Hz, vals, layer, "4Hz Current", null);
                        addValueToField(rdData.phase4Hz, vals, layer, "4Hz Phase", null);
                    }
                }

                i = 5;
                featRec.ftrData = layer.buildFtrData(vals);
                i = 6;
                // The "Trace" caller id is what the Exit handler in ShowForm filters on to append
                // this point to the trace.
                m_mainPage.showFeatureForm(layer, featRec, E, true, false, true, "Trace");
                try
                {
                    m_mainPage.positionToolbarForm();
                }
                catch (Exception)
                {
                    // A failure while repositioning the toolbar is ignored here so it is not
                    // logged as a failed step after the form has already opened.
                    ;
                }
            }
            catch (System.Exception ex)
            {
                MainPage.log("Trace.AddPointFeature exception at step " + i.ToString() + ". Error=" + ex.Message);
            }
        } //AddPointFeature()



        private void beep()
        {
        }

        /// <summary>
        /// Looks up fieldName and falls back to alternateName only when the first is missing; if
        /// neither exists, or the index falls outside vals, the value is dropped. For example, a
        /// layer with "Latitude" but no "GPS Latitude" gets the value at the "Latitude" index.
        /// </summary>
        public static void addValueToField(string value, string[] vals, Layer layer, string fieldName, string alternateName)
        {
            int i = layer.getFieldIndex(fieldName);
            if ((i < 0) && (string.IsNullOrEmpty(alternateName) == false))
                i = layer.getFieldIndex(alternateName);
            if ((i >= 0) && (i < vals.Length))
                vals[i] = value;
        } //addValueToField()


        public static void addSpecialFields(Layer layer, bool addGps, bool addRd)
        {
            addSpecialFields(layer, addGps, addRd, false);
        }

        /// <summary>
        /// Adds each missing TEXT field, treating a field as present when either the primary or the
        /// alternate name used by addValueToField exists, and saves the field definitions only when
        /// the count n grew.
        /// </summary>
        public static void addSpecialFields(Layer layer, bool addGps, bool addRd, bool addPcm)
        {
            int n = layer.m_fieldLayout.Count;
            if (addGps && (layer.getFieldIndex("GPS Latitude") < 0) && (layer.getFieldIndex("Latitude") < 0))
                layer.addNewField(new FieldDef("GPS Latitude", "TEXT", 20, 0), true);
            if (addGps && (layer.getFieldIndex("GPS Longitude") < 0) && (layer.getFieldIndex("Longitude") < 0))
                layer.addNewField(new FieldDef("GPS Longitude", "TEXT", 20, 0), true);
            if (addGps && (layer.getFieldIndex("GPS Elevation") < 0) && (layer.getFieldIndex("Elevation") < 0))
                layer.addNewField(new FieldDef("GPS Elevation", "TEXT", 20, 0), true);
            if (addGps && (layer.getFieldIndex("GPS Uncertainty") < 0) && (layer.getFieldIndex("GPS Accuracy") < 0))
                layer.addNewField(new FieldDef("GPS Uncertainty", "TEXT", 20, 0), true);
            if (addGps && (layer.getFieldIndex("GPS Time") < 0))
                layer.addNewField(new FieldDef("GPS Time", "TEXT", 20, 0), true);
            if (addGps && (layer.getFieldIndex("GPS Data") < 0))
                layer.addNewField(new FieldDef("GPS Data", "TEXT", 80, 0), true);

            if (addRd && (layer.getFieldIndex("Locator Depth") < 0))
                layer.addNewField(new FieldDef("Locator Depth", "TEXT", 20, 0), true);
            if (addRd && (layer.getFieldIndex("Depth Units") < 0))
                layer.addNewField(new FieldDef("Depth Units", "TEXT", 20, 0), true);
            if (addRd && (layer.getFieldIndex("Locator Current") < 0))
                layer.addNewField(new FieldDef("Locator Current", "TEXT", 20, 0), true);
            if (addRd && (layer.getFieldIndex("Locator Frequency") < 0))
                layer.addNewField(new FieldDef("Locator Frequency", "TEXT", 20, 0), true);

            // Handled separately from addRd, so these fields can be added on their own.
            if (addPcm)
            {
                if ((layer.getFieldIndex("Log ID") < 0))
                    layer.addNewField(new FieldDef("Log ID", "TEXT", 20, 0), true);
                if ((layer.getFieldIndex("Fault Find Signal") < 0))
                    layer.addNewField(new FieldDef("Fault Find Signal", "TEXT", 20, 0), true);
                if ((layer.getFieldIndex("FF 4Hz Phase") < 0))
                    layer.addNewField(new FieldDef("FF 4Hz Phase", "TEXT", 20, 0), true);
                if ((layer.getFieldIndex("4Hz Current") < 0))
                    layer.addNewField(new FieldDef("4Hz Current", "TEXT", 20, 0), true);
                if ((layer.getFieldIndex("4Hz Phase") < 0))
                    layer.addNewField(new FieldDef("4Hz Phase", "TEXT", 20, 0), true);
            }

            if (layer.m_fieldLayout.Count > n)
                layer.saveFieldDefs(layer.m_fieldLayout);
        } //addSpecialFields()

        /// <summary>
        /// Settles any open form and saves the pending line as Done does, before unsubscribing, so
        /// the Exit handler is gone afterwards. The timer notices m_stopTimer on its next tick.
        /// </summary>
        public void Close()
        {
            Done_Tapped(null, null);
            MessagingCenter.Unsubscribe<FeatureForm, FtrFormMessage>(this, "Exit");
            // Only the "RdMes" subscription is dropped here; no call is made on m_rd.
            stopRdListener();
            m_stopTimer = true;
        } //Close()

        /// <summary>
        /// State 1 shows light green, 0 light gray, and any other value red; the error text is not
        /// displayed here.
        /// </summary>
        private void setRdStatus(string error, int state)
        {
            if (m_rdStatusLabel == null)
                return;
            if (state == 1)
                m_rdStatusLabel.BackgroundColor = Colors.LightGreen;
            else if (state == 0)
                m_rdStatusLabel.BackgroundColor = Colors.LightGray;
            else
                m_rdStatusLabel.BackgroundColor = Colors.Red;
        }

        /// <summary>
        /// Gets the locator for the saved source and subscribes to its messages, unsubscribing
        /// first so repeated starts leave a single handler per instance.
        /// </summary>
        private async void startRdListener()
        {
            string newDev = m_mainPage.m_deviceSettings.radioDetectionSource;
            m_rd = m_mainPage.m_locController.GetLocator(newDev);
            MessagingCenter.Unsubscribe<iLocator, RadioDectionMessage>(this, "RdMes");
            MessagingCenter.Subscribe<iLocator, RadioDectionMessage>(this, "RdMes", (sender, mes) =>
           {
               // A handler owned by a retired instance removes itself instead of queueing the
               // message.
               if (m_thisInstanceNumber != m_latestInstanceNumber)
               {
                   MessagingCenter.Unsubscribe<iLocator, RadioDectionMessage>(this, "RdMes");
                   return;
               }
               // Only parks the message; the ShowForm timer acts on it.
               m_newRdMesQue = mes;
           }
            );
            await m_rd.StartLocator(LocatorController.DeviceName(newDev));
        }

        private void stopRdListener()
        {
            MessagingCenter.Unsubscribe<iLocator, RadioDectionMessage>(this, "RdMes");
        }

        /// <summary>
        /// Builds and shows the locator setup screen, then refreshes its status text every second
        /// while it stays open; it always returns true.
        /// </summary>
        public async Task<bool> DoSetupForm()
        {
            MainPage.log("step 2");

            StackLayout sl = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 8,
                Padding = 8,
                BackgroundColor = Color.FromArgb("BFA68F")
            };
            Label mainTitle = new Label
            {
                Text = "Select Underground Locator Device",
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            sl.Children.Add(mainTitle);

            // bluetooth device picker
            int locatorIndexStart = 0;
            StackLayout sl2 = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            Entry locatorSource = new Entry
            {
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
            };
            if (m_mainPage.m_deviceSettings.radioDetectionSource == null)
                m_mainPage.m_deviceSettings.radioDetectionSource = "";
            // The saved source may carry a "||" suffix, and only the text before it is shown, for
            // example "Locator A||xyz" displays "Locator A".
            if (m_mainPage.m_deviceSettings.radioDetectionSource.Contains("||"))
            {
                locatorIndexStart = m_mainPage.m_deviceSettings.radioDetectionSource.IndexOf("||");
                if (locatorIndexStart >= 0)
                    locatorSource.Text = m_mainPage.m_deviceSettings.radioDetectionSource.Substring(0, locatorIndexStart);
            }
            else
                locatorSource.Text = m_mainPage.m_deviceSettings.radioDetectionSource;
            locatorSource.IsReadOnly = true;
            locatorSource.HorizontalOptions = LayoutOptions.FillAndExpand;
            sl2.Children.Add(locatorSource);
            MainPage.log("step 3");

            // picker
            Button sourceBtn = new Button
            {
                Text = "Select",
                HorizontalOptions = LayoutOptions.End,
                Padding = 10,
            };
            sourceBtn.Clicked += (s, e) =>
            {
                // Picking a device closes this form; DoLocatorPicker reopens it afterwards.
                this.DoLocatorPicker(locatorSource);
            };
            sl2.Children.Add(sourceBtn);
            sl.Children.Add(sl2);

            // status label
            Label status = new Label
            {
                Text = "",
                LineBreakMode = LineBreakMode.WordWrap,
                Margin = new Thickness(30.0),
                BackgroundColor = Colors.LightGray,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            sl.Children.Add(status);

            // close button
            Button cancelBtn = new Button
            {
                Text = "Close",
                HorizontalOptions = LayoutOptions.Center,
                Padding = 10
            };
            cancelBtn.Clicked += (s, e) =>
            {
                m_mainPage.CloseMenuForm();
            };
            sl.Children.Add(cancelBtn);






            MainPage.log("step 4");
            m_mainPage.ShowFullScreenForm("Trace Tool Setup", null, sl, FormNames.None);

            MainPage.log("step 5");
            Microsoft.Maui.Dispatching.IDispatcherTimer timer;
            timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = System.TimeSpan.FromSeconds(1.0);
            timer.Tick += (s, arg) =>
            {
                // Stops once the menu form closes; the else branch below also stops it when the
                // status label is no longer visible.
                if (!m_mainPage.m_menuFormIsVisible)
                {
                    timer.Stop();
                }

                if ((status != null) && (status.IsVisible))
                {
                    if (m_rd == null)
                        status.Text = "Not connected";
                    else
                    {
                        string state = "";
                        // Each field of the last processed message goes on its own line; before
                        // any message arrives the status is empty.
                        if (m_lastRdMes != null)
                            state += "\r\nState: " + m_lastRdMes.state.ToString() +
                            "\r\nPacket: " + m_lastRdMes.rawPacket +
                            "\r\nType: " + m_lastRdMes.type +
                            "\r\nDepth: " + m_lastRdMes.depth + " " + m_lastRdMes.depthUnits +
                            "\r\nCurrent: " + m_lastRdMes.current +
                            "\r\nFrequency: " + m_lastRdMes.frequency +
                            "\r\nSignal Strength: " + m_lastRdMes.signalStrength +
                            "\r\nError: " + m_lastRdMes.errorMessage;
                        status.Text = state;
                    }
                }
                else
                    timer.Stop();
            };
            timer.Start();

            return true;
        } //DoSetupForm()

        /// <summary>
        /// Closes the setup form, lists paired devices with "None" first, and when one is picked
        /// saves the full selection, flags m_remoteStart so the listener restarts, and reopens the
        /// setup form.
        /// </summary>
        public async void DoLocatorPicker(Entry locatorSource)
        {
            int i = 0;
            string name = "";
            m_mainPage.CloseMenuForm();
            m_mainPage.showProcessingMessage("Select Underground Locator Device", "Scanning for Bluetooth Devices...");

            var btDevices = new System.Collections.ArrayList();
            try
            {
                // If the device query throws, the list stays empty and only "None" is offered.
                btDevices = await m_mainPage.m_locController.GetPairedDevices();
            }
            catch (Exception exp)
            {
                string ex = exp.Message;
            }
            btDevices.Insert(0, "None");
            m_mainPage.CloseMenuForm();
            m_mainPage.showPickList("Select Underground Locator Device", btDevices, async (selected) =>
                {
                    m_mainPage.CloseMenuForm();
                    // The full string, "||" suffix included, is saved as the source, while only
                    // the part before "||" is displayed.
                    if (selected.Contains("||"))
                    {
                        i = selected.IndexOf("||");
                        if (i >= 0)
                            name = selected.Substring(0, i);
                    }
                    else
                        name = selected;
                    locatorSource.Text = name;
                    m_mainPage.m_deviceSettings.radioDetectionSource = selected;
                    m_mainPage.m_deviceSettings.SaveToFile();
                    m_remoteStart = true;
                    await DoSetupForm();
                });
        } //DoLocatorPicker()

    }
}
