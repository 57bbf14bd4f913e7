/*
 * Builds the app's single page as one AbsoluteLayout whose later children sit above earlier ones:
 * the map canvas, a transparent touch overlay for GPS and markers, the cache frame, the NTRIP
 * label, the map buttons, a tool bar panel, a feature form panel and a full-screen menu panel.
 * Current points to the last page built. Touches on the overlay pan the MapView or, on a tap, go
 * to a subscribed point picker or open the closest feature's form. Menu actions sign in and
 * download, open and upload maps through dmApi and Map; openMap stores the map id in device
 * settings so the constructor can reopen that map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using JalleBex;

namespace NorvoRo
{
    /// <summary>
    /// The app's one page: the map and overlay canvases, the tool bar, feature form and menu
    /// forms over them, and the map buttons.
    /// </summary>
    public class MainPage : ContentPage
    {
        /// <summary>
        /// Set by the constructor, so it refers to the last MainPage created.
        /// </summary>
        public static MainPage Current;

        public DeviceSettings m_deviceSettings;
        public GpsController m_gps;
        public MapView m_view;
        public Map m_map;
        public BackgroundTiles m_mtc;
        public FeatureForm m_ftrForm;
        public Frame m_cacheRectangle;
        public LocatorController m_locController;
        /// <summary>
        /// Only ShowFullScreenForm and CloseMenuForm change this; the Menu button reads it together
        /// with m_menuFormName to toggle the main menu.
        /// </summary>
        public bool m_menuFormIsVisible;
        public string lastDrawLayer;
        public string lastTraceLineLayer;
        public string lastTracePointLayer;

        private OSM m_osm;
        private SKCanvasView m_mapCanvas;
        private SKCanvasView m_overlayCanvas;
        private List<Ent> m_markers;
        /// <summary>
        /// When set, a tap goes to this consumer first, and if it returns true the tap does not
        /// identify a feature. It stays set until replaced or cancelled.
        /// </summary>
        private iPointPickConsumer m_pointPickConsumer;
        /// <summary>
        /// True while a delayed redraw is pending; queDelayedRedraw uses it to merge requests.
        /// </summary>
        private bool m_redrawQueued;
        /// <summary>
        /// Makes OnAppearing ping the server only once for this page.
        /// </summary>
        private bool m_pinged;

        // touch state
        private SKPoint m_touchStart;
        /// <summary>
        /// The last point the map was panned to; drag moves the map by the difference from this
        /// point, not from m_touchStart.
        /// </summary>
        private SKPoint m_touchLast;
        /// <summary>
        /// Set once a touch has moved at least 10 pixels from where it started; a release without
        /// it counts as a tap.
        /// </summary>
        private bool m_dragging;

        // tool bar form
        private iToolBar m_toolBar;
        private StackLayout m_tbForm;
        private Label m_tbTitle;
        private AbsoluteLayout m_tbBar;

        // feature form panel
        private StackLayout m_ffForm;
        private StackLayout m_ffHeader;
        private ScrollView m_ffBody;

        // full screen menu form
        private StackLayout m_menuForm;
        private Label m_menuTitle;
        private StackLayout m_menuBody;
        private FormNames m_menuFormName;
        /// <summary>
        /// Label of the latest processing message. Async menu actions copy it to a local right
        /// after showing the message, because the next showProcessingMessage replaces it.
        /// </summary>
        private Label m_processingLabel;

        private Label m_ntripLabel;

        /// <summary>
        /// Serialises the appends to the log file across threads.
        /// </summary>
        private static object m_logLock = new object();

        public MainPage()
        {
            // Set before anything else, so Current is already valid while the rest of the
            // constructor runs.
            Current = this;
            m_markers = new List<Ent>();
            m_deviceSettings = DeviceSettings.LoadFromFile();
            // The MapView gets 75 device-independent units converted to pixels by the display
            // density; for example, 75 * 2.0 = 150 on a density-2 screen.
            m_view = new MapView((int)(75 * DeviceDisplay.MainDisplayInfo.Density));
            m_mtc = new BackgroundTiles();
            m_osm = new OSM();
            m_locController = new LocatorController();

            AbsoluteLayout page = new AbsoluteLayout();

            m_mapCanvas = new SKCanvasView();
            m_mapCanvas.PaintSurface += mapCanvas_PaintSurface;
            // Proportional bounds of (0, 0, 1, 1) make the canvas fill the whole page.
            addView(page, m_mapCanvas, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            m_overlayCanvas = new SKCanvasView();
            m_overlayCanvas.PaintSurface += overlayCanvas_PaintSurface;
            // Only the overlay takes touches. It lies above the map canvas and is cleared to
            // transparent, so the map shows through it.
            m_overlayCanvas.EnableTouchEvents = true;
            m_overlayCanvas.Touch += overlayCanvas_Touch;
            addView(page, m_overlayCanvas, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // The cache frame is centered on the map, as MapView.GetFrameExtents assumes.
            m_cacheRectangle = new Frame();
            m_cacheRectangle.BorderColor = Colors.Red;
            m_cacheRectangle.BackgroundColor = Colors.Transparent;
            m_cacheRectangle.HasShadow = false;
            // InputTransparent lets touches inside the frame reach the overlay canvas underneath.
            m_cacheRectangle.InputTransparent = true;
            m_cacheRectangle.IsVisible = false;
            // With AbsoluteLayoutFlags.All, an X and Y of 0.5 center the frame whatever its size,
            // and 0.6 makes it 60% of the page's width and height.
            addView(page, m_cacheRectangle, new Rect(0.5, 0.5, 0.6, 0.6), AbsoluteLayoutFlags.All);

            m_ntripLabel = new Label();
            m_ntripLabel.Text = " NTRIP ";
            m_ntripLabel.BackgroundColor = Colors.LightGreen;
            m_ntripLabel.TextColor = Colors.Black;
            m_ntripLabel.IsVisible = false;
            // Only the position is proportional, so 0.02, 0.98 places the auto-sized label near
            // the lower-left corner.
            addView(page, m_ntripLabel, new Rect(0.02, 0.98, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);

            // map buttons, down the left side below the tool bar
            StackLayout buttons = new StackLayout();
            buttons.Spacing = 10;
            addButton(buttons, "Menu", delegate
            {
                // The Menu button toggles: it closes the main menu when that is the visible form,
                // and otherwise shows the main menu over whatever full-screen form is up.
                if (m_menuFormIsVisible && m_menuFormName == FormNames.MainMenu)
                    CloseMenuForm();
                else
                    showMainMenu();
            });
            // m_gps is assigned near the end of the constructor, and this handler reads it only
            // when the button is clicked, by which time it is set.
            addButton(buttons, "GPS", delegate { m_gps.GpsButtonClicked(); });
            // The zoom buttons go through viewChanged, so the GPS controller learns about the new
            // view before the redraw.
            addButton(buttons, "+", delegate { m_view.ZoomByFraction(2.0); viewChanged(); });
            addButton(buttons, "-", delegate { m_view.ZoomByFraction(0.5); viewChanged(); });
            // With flags None, the stack sits at a fixed 5, 130 in device-independent units, below
            // the tool bar area.
            addView(page, buttons, new Rect(5, 130, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.None);

            // tool bar form, filled by iToolBar.ShowForm
            m_tbForm = new StackLayout();
            m_tbForm.BackgroundColor = Color.FromArgb("BFA68F");
            m_tbForm.Padding = new Thickness(5);
            m_tbForm.IsVisible = false;
            m_tbTitle = new Label();
            m_tbForm.Children.Add(m_tbTitle);
            StackLayout row = new StackLayout();
            row.Orientation = StackOrientation.Horizontal;
            m_tbBar = new AbsoluteLayout();
            m_tbBar.HeightRequest = 70;
            m_tbBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            row.Children.Add(m_tbBar);
            // The X button closes the current tool bar and hides its panel; ShowToolBar is the
            // only other place where m_toolBar changes.
            addButton(row, "X", delegate
            {
                if (m_toolBar != null)
                    m_toolBar.Close();
                m_toolBar = null;
                m_tbForm.IsVisible = false;
            });
            m_tbForm.Children.Add(row);
            // The panel starts auto-sized at the top left; positionToolbarForm later sets its
            // width.
            addView(page, m_tbForm, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.None);

            // feature form panel, filled by FeatureForm
            m_ffForm = new StackLayout();
            m_ffForm.BackgroundColor = Color.FromArgb("404040");
            m_ffForm.Padding = new Thickness(5);
            m_ffForm.IsVisible = false;
            m_ffHeader = new StackLayout();
            m_ffHeader.Orientation = StackOrientation.Horizontal;
            m_ffForm.Children.Add(m_ffHeader);
            m_ffBody = new ScrollView();
            m_ffBody.VerticalOptions = LayoutOptions.FillAndExpand;
            m_ffForm.Children.Add(m_ffBody);
            // Default portrait placement: the bottom 60% of the page at full width.
            // showFeatureForm sets this again for the current orientation.
            addView(page, m_ffForm, new Rect(0, 1, 1, 0.6), AbsoluteLayoutFlags.All);

            // full screen menu form
            m_menuForm = new StackLayout();
            m_menuForm.BackgroundColor = Color.FromArgb("BFA68F");
            m_menuForm.IsVisible = false;
            row = new StackLayout();
            row.Orientation = StackOrientation.Horizontal;
            row.Padding = new Thickness(8);
            m_menuTitle = new Label();
            m_menuTitle.FontSize = 20;
            m_menuTitle.HorizontalOptions = LayoutOptions.FillAndExpand;
            row.Children.Add(m_menuTitle);
            addButton(row, "Close", delegate { CloseMenuForm(); });
            m_menuForm.Children.Add(row);
            m_menuBody = new StackLayout();
            m_menuBody.VerticalOptions = LayoutOptions.FillAndExpand;
            m_menuForm.Children.Add(m_menuBody);
            // Added last, so while visible it lies above every other view and covers the map,
            // buttons and panels.
            addView(page, m_menuForm, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            Content = page;

            // Created after Content is set and after both canvases exist, because the controller
            // is given both of them.
            m_gps = new GpsController(this, m_overlayCanvas, m_mapCanvas);

            // reopen the last map at its saved view
            if (m_deviceSettings.mid != 0)
                openMap(m_deviceSettings.mid);
        }

        /// <summary>
        /// The server is pinged once, when the page first appears: only then does the activity
        /// exist to give the app's version and build.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (m_pinged)
                return;
            m_pinged = true;
            // m_pinged is set before this call, so a second OnAppearing while the ping is under
            // way does not start another one.
            dmApi.pingAsync(m_deviceSettings, this);
        }

        private void addView(AbsoluteLayout layout, View view, Rect bounds, AbsoluteLayoutFlags flags)
        {
            // Bounds and flags are attached properties and are set before the view joins the
            // layout.
            AbsoluteLayout.SetLayoutBounds(view, bounds);
            AbsoluteLayout.SetLayoutFlags(view, flags);
            layout.Children.Add(view);
        }

        private void addButton(Layout parent, string text, Action action)
        {
            Button btn = new Button();
            btn.Text = text;
            // Each button wraps the action in a Clicked handler, and the action is called with no
            // arguments.
            btn.Clicked += (object? s, EventArgs e) => action();
            parent.Children.Add(btn);
        }

        /// <summary>
        /// Appends a line to log.txt in the app data folder; safe from any thread.
        /// </summary>
        public static void log(string s)
        {
            lock (m_logLock)
            {
                try
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "log.txt");
                    // Each line starts with the local time as yyyy-MM-dd HH:mm:ss and ends with
                    // CRLF. Any exception, including a failure to resolve the folder or write the
                    // file, is swallowed, so a logging failure never reaches the caller.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + "\r\n");
                }
                catch (Exception)
                {
                }
            }
        }

        //
        // Drawing
        //

        private void mapCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.White);
            // The view gets the surface size in pixels on every paint, before the no-map check, so
            // pixel conversions stay current even when no map is open.
            m_view.SetDeviceSize(e.Info.Width, e.Info.Height);
            if (m_map == null)
                return;
            // Layers are drawn back to front: cached background tiles, then the OSM base map, then
            // the map's own layers.
            m_mtc.Draw(m_view, canvas, this);
            m_osm.Draw(m_view, canvas);
            m_map.Draw(m_view, canvas);
        }

        private void overlayCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            // Cleared to transparent so the map canvas shows through wherever the overlay draws
            // nothing.
            canvas.Clear(SKColors.Transparent);
            m_gps.DrawLocation(canvas, m_view);
            // Each marker draws its own highlight, in the order the markers were added.
            foreach (Ent E in m_markers)
                E.highlight(m_view, canvas);
        }

        /// <summary>
        /// Redraws the map and the overlay.
        /// </summary>
        public void refreshMap()
        {
            m_mapCanvas.InvalidateSurface();
            m_overlayCanvas.InvalidateSurface();
        }

        /// <summary>
        /// Redraws the map half a second from now; calls until then share that one redraw.
        /// </summary>
        public void queDelayedRedraw()
        {
            // Merges bursts of requests. For example, calls at 0 ms and 300 ms lead to a single
            // redraw at 500 ms; a call made after that redraw queues a new one.
            if (m_redrawQueued)
                return;
            m_redrawQueued = true;
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
            {
                // The flag is cleared before invalidating, so a call made during this redraw
                // schedules another. Only the map canvas is redrawn here, not the overlay.
                m_redrawQueued = false;
                m_mapCanvas.InvalidateSurface();
            });
        }

        private void viewChanged()
        {
            // The GPS controller is told about the new view first, and then both canvases redraw.
            m_gps.OnViewChanged(m_view);
            refreshMap();
        }

        public void AddMarker(Ent E, bool redraw)
        {
            // The same marker can be added twice; ClearMarker removes only one occurrence per
            // call.
            m_markers.Add(E);
            if (redraw)
                refreshMap();
        }

        public void ClearMarker(Ent E, bool redraw = true)
        {
            m_markers.Remove(E);
            if (redraw)
                refreshMap();
        }

        public void ClearMarkers(bool redraw)
        {
            m_markers.Clear();
            if (redraw)
                refreshMap();
        }

        //
        // Touch: a tap picks a point or identifies a feature, a drag pans
        //

        private void overlayCanvas_Touch(object? sender, SKTouchEventArgs e)
        {
            // Marking the touch as handled keeps SkiaSharp delivering the Moved and Released
            // events for this touch.
            e.Handled = true;
            // Without a map, touches do nothing but are still consumed.
            if (m_map == null)
                return;
            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    m_touchStart = e.Location;
                    m_touchLast = e.Location;
                    m_dragging = false;
                    break;
                case SKTouchAction.Moved:
                    drag(e.Location);
                    break;
                case SKTouchAction.Released:
                    // The release point is applied as a final move, so a quick lift still pans to
                    // where the finger ended.
                    drag(e.Location);
                    if (!m_dragging)
                        mapTapped(e.Location);
                    break;
            }
        }

        private void drag(SKPoint pt)
        {
            // Moves are ignored until the finger is 10 pixels from where it was pressed. For
            // example, a release 6 pixels away counts as a tap, while one 12 pixels away pans the
            // map and is not a tap.
            if (!m_dragging && SKPoint.Distance(pt, m_touchStart) < 10)
                return;
            m_dragging = true;
            // Deltas are truncated to whole pixels, and m_touchLast advances by the same whole
            // amounts, so the dropped fraction counts toward later moves instead of being lost.
            // For example, moving from 10.0 to 12.7 pans by 2 and leaves m_touchLast at 12.0.
            int dx = (int)(pt.X - m_touchLast.X);
            int dy = (int)(pt.Y - m_touchLast.Y);
            if (dx == 0 && dy == 0)
                return;
            // the map follows the finger, so the center moves the other way
            m_view.PanBy(-dx, -dy);
            m_touchLast.X += dx;
            m_touchLast.Y += dy;
            viewChanged();
        }

        private void mapTapped(SKPoint pt)
        {
            double lon, lat;
            // The pixel coordinates are truncated to int before they are converted to a map
            // position.
            m_view.getLatLonAtPixel((int)pt.X, (int)pt.Y, out lon, out lat);

            // A subscribed picker sees the tap first and can claim it; otherwise the tap
            // identifies a feature.
            if (m_pointPickConsumer != null && m_pointPickConsumer.PointPicked(lat, lon))
                return;

            // the first result with a feature is the closest; fid 0 is the seed entry
            foreach (ClosestFtrResult r in m_map.getClosestFtrsByClick(lon, lat, m_view))
            {
                if (r.fid == 0)
                    continue;
                Layer layer = m_map.GetLayerById(r.lid);
                FeatureRec F;
                Ent E;
                // The loop returns after the first real result, whether or not its layer and
                // feature load, so a failed load does not fall through to a farther feature.
                if (layer != null && layer.getFeature(r.fid, out F, out E))
                    showFeatureForm(layer, F, E, false, false, false, null);
                return;
            }
        }

        public void SubscribeToPointPick(iPointPickConsumer consumer)
        {
            m_pointPickConsumer = consumer;
        }

        public void CancelPointPickHandler()
        {
            m_pointPickConsumer = null;
        }

        //
        // Features
        //

        /// <summary>
        /// Opens the form of a new point feature on the layer; with useGpsState the GPS fields are
        /// filled from the current fix.
        /// </summary>
        public void AddPointFeature(int lid, LatLon pos, bool zoomTo, bool panTo, bool useGpsState)
        {
            Layer layer = m_map.GetLayerById(lid);
            if (layer == null)
                return;
            Ent E = new PointEnt(pos.lat, pos.lon);
            FeatureRec rec = new FeatureRec();
            // The blank record's empty value list is expanded by the layer, the GPS fix values are
            // placed through TraceBar.addValueToField, and buildFtrData joins them back into
            // rec.ftrData.
            if (useGpsState)
            {
                TraceBar.addSpecialFields(layer, true, false);
                string[] vals = layer.expandValueArray(rec.getFieldVals());
                TraceBar.addValueToField(m_gps.rawLat.ToString("0.0000000"), vals, layer, "GPS Latitude", "Latitude");
                TraceBar.addValueToField(m_gps.rawLon.ToString("0.0000000"), vals, layer, "GPS Longitude", "Longitude");
                TraceBar.addValueToField(m_gps.elev.ToString("0.00") + "ft", vals, layer, "GPS Elevation", "Elevation");
                TraceBar.addValueToField((m_gps.uncertainty / Geom.metersPerFoot).ToString("0.00") + "ft", vals, layer, "GPS Uncertainty", "GPS Accuracy");
                TraceBar.addValueToField(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), vals, layer, "GPS Time", null);
                TraceBar.addValueToField(m_gps.metadata, vals, layer, "GPS Data", null);
                rec.ftrData = layer.buildFtrData(vals);
            }
            // The new feature's form opens with newFtr set to true and no caller id.
            showFeatureForm(layer, rec, E, true, zoomTo, panTo, null);
        }

        /// <summary>
        /// Closes any open feature form and shows the form of this feature: at the bottom in
        /// portrait, on the right half in landscape.
        /// </summary>
        public void showFeatureForm(Layer layer, FeatureRec rec, Ent E, bool newFtr, bool zoomTo, bool panTo, string callerId)
        {
            // Only one feature form exists at a time, so the old one is closed before its panel is
            // reused.
            if (m_ftrForm != null)
                m_ftrForm.CloseForm();

            // With proportional flags, an X of 1 and a width of 0.5 anchor the panel to the right
            // edge, and a Y of 1 with a height of 0.6 anchor it to the bottom.
            if (Width > Height)
                AbsoluteLayout.SetLayoutBounds(m_ffForm, new Rect(1, 0, 0.5, 1));
            else
                AbsoluteLayout.SetLayoutBounds(m_ffForm, new Rect(0, 1, 1, 0.6));

            m_ftrForm = new FeatureForm(this, m_ffForm, m_ffHeader, m_ffBody, layer, rec, E, newFtr, callerId);
            m_ffForm.IsVisible = true;

            // When both zoomTo and panTo are set, zooming to the extents wins; either one is
            // followed by viewChanged.
            if (zoomTo)
                m_view.ZoomTo(E.getExtents(), true);
            else if (panTo)
                m_view.PanTo(E.getRepresentativePoint(), true);
            if (zoomTo || panTo)
                viewChanged();
        }

        public double GetFtrFormWidth()
        {
            // Matches the panel widths chosen in showFeatureForm: half the page in landscape and
            // the whole page in portrait.
            if (Width > Height)
                return Width / 2;
            return Width;
        }

        //
        // Tool bar
        //

        public void ShowToolBar(iToolBar toolBar)
        {
            // Any open tool bar is closed before the new one fills the shared panel.
            if (m_toolBar != null)
                m_toolBar.Close();
            m_toolBar = toolBar;
            toolBar.ShowForm(this, m_tbForm, m_tbTitle, m_tbBar);
        }

        /// <summary>
        /// Puts the tool bar at the top of the map, left of the feature form in landscape.
        /// </summary>
        public void positionToolbarForm()
        {
            double width = Width;
            if (Width > Height)
                width = Width - GetFtrFormWidth();
            // These bounds are absolute (flags None), so the width is in device-independent units.
            // For example, an 800 by 400 landscape page gives a width of 800 - 400 = 400.
            AbsoluteLayout.SetLayoutBounds(m_tbForm, new Rect(0, 0, width, AbsoluteLayout.AutoSize));
        }

        public void showCacheRectangle()
        {
            m_cacheRectangle.IsVisible = true;
        }

        public void hideCacheRectangle()
        {
            m_cacheRectangle.IsVisible = false;
        }

        public void ShowNtripLabel(bool show)
        {
            m_ntripLabel.IsVisible = show;
        }

        //
        // Full screen forms
        //

        /// <summary>
        /// Shows a form over the whole page under a title and a Close button. The form is put in a
        /// scroll view unless it scrolls itself (formScrolls).
        /// </summary>
        public void ShowFullScreenForm(string title, View header, StackLayout form, FormNames name, bool formScrolls = false)
        {
            m_menuTitle.Text = title;
            // The body is emptied on every call, so only one full-screen form is shown and earlier
            // ones are discarded.
            m_menuBody.Children.Clear();
            if (header != null)
                m_menuBody.Children.Add(header);
            if (formScrolls)
            {
                m_menuBody.Children.Add(form);
            }
            else
            {
                ScrollView scroll = new ScrollView();
                scroll.VerticalOptions = LayoutOptions.FillAndExpand;
                scroll.Content = form;
                m_menuBody.Children.Add(scroll);
            }
            // The name records which form is up; the Menu button toggles only when that name is
            // MainMenu.
            m_menuFormName = name;
            m_menuForm.IsVisible = true;
            m_menuFormIsVisible = true;
        }

        public void CloseMenuForm()
        {
            // The body's content is left in place until the next ShowFullScreenForm replaces it.
            m_menuForm.IsVisible = false;
            m_menuFormIsVisible = false;
        }

        /// <summary>
        /// One button per item; the callback gets the item's text and closes the form itself.
        /// </summary>
        public void showPickList(string title, ArrayList items, PickListCallBack callBack)
        {
            StackLayout form = newForm();
            foreach (object item in items)
            {
                // Each button captures its own val, so the callback receives the text of the
                // button that was pressed.
                string val = item.ToString();
                addButton(form, val, delegate { callBack(val); });
            }
            ShowFullScreenForm(title, null, form, FormNames.None);
        }

        public void showProcessingMessage(string title, string message)
        {
            StackLayout form = newForm();
            // Each call creates a new label, so callers still holding the earlier label update a
            // form that is no longer shown.
            m_processingLabel = new Label();
            m_processingLabel.Text = message;
            form.Children.Add(m_processingLabel);
            ShowFullScreenForm(title, null, form, FormNames.None);
        }

        private StackLayout newForm()
        {
            StackLayout form = new StackLayout();
            form.Spacing = 8;
            form.Padding = new Thickness(8);
            form.BackgroundColor = Color.FromArgb("BFA68F");
            return form;
        }

        private Entry addEntry(StackLayout form, string label, string text)
        {
            Label lbl = new Label();
            lbl.Text = label;
            form.Children.Add(lbl);
            Entry entry = new Entry();
            entry.BackgroundColor = Colors.White;
            entry.TextColor = Colors.Black;
            entry.Text = text;
            form.Children.Add(entry);
            return entry;
        }

        //
        // Main menu
        //

        private void showMainMenu()
        {
            StackLayout form = newForm();
            addButton(form, "Sign In", showSignInForm);
            addButton(form, "Download Map", downloadMap);
            addButton(form, "Open Map", openMapPicker);
            // entries that work on the open map
            if (m_map != null)
            {
                addButton(form, "Upload Edits", uploadEdits);
                // The Draw and Cache Imagery entries close the menu first, so the map is visible
                // under the tool bar they open.
                addButton(form, "Draw", delegate { CloseMenuForm(); ShowToolBar(new DrawBar()); });
                addButton(form, "Cache Imagery", delegate { CloseMenuForm(); ShowToolBar(new CacheBar()); });
                addButton(form, "Cache This View", cacheView);
            }
            addButton(form, "GPS Setup", delegate { CloseMenuForm(); m_gps.DoSetupForm(); });
            addButton(form, "Clear Cache", clearCache);
            // The form is titled with dmApi's product name and named MainMenu, so the Menu button
            // can close it.
            ShowFullScreenForm(dmApi.m_productName, null, form, FormNames.MainMenu);
        }

        private void showSignInForm()
        {
            StackLayout form = newForm();
            Entry user = addEntry(form, "User", m_deviceSettings.user);
            Entry pwd = addEntry(form, "Password", m_deviceSettings.pwd);
            pwd.IsPassword = true;
            Entry domain = addEntry(form, "Server", m_deviceSettings.domain);
            Label status = new Label();
            // The settings are saved before signing in, so the entered values are kept even if
            // sign-in fails. Afterwards the status shows api.LastError, whatever the outcome.
            addButton(form, "Sign In", async delegate
            {
                m_deviceSettings.user = user.Text;
                m_deviceSettings.pwd = pwd.Text;
                m_deviceSettings.domain = domain.Text;
                m_deviceSettings.SaveToFile();
                status.Text = "Signing in...";
                dmApi api = new dmApi();
                await api.Open(user.Text, pwd.Text, domain.Text);
                status.Text = api.LastError;
                api.Close();
            });
            form.Children.Add(status);
            ShowFullScreenForm("Sign In", null, form, FormNames.None);
        }

        private async void downloadMap()
        {
            showProcessingMessage("Download Map", "Connecting...");
            // A local copy of the label, because showPickList and later messages replace
            // m_processingLabel.
            Label status = m_processingLabel;
            dmApi api = new dmApi();
            if (!await api.Open(m_deviceSettings.user, m_deviceSettings.pwd, m_deviceSettings.domain))
            {
                status.Text = api.LastError;
                return;
            }
            MapRecord[] maps = await api.GetMyMaps(null);
            if (maps == null)
            {
                status.Text = api.LastError;
                return;
            }
            // The picked text is matched against each record's name, and Array.Find takes the
            // first record with that name.
            showPickList("Download Map", new ArrayList(maps), async delegate (string name)
            {
                MapRecord rec = Array.Find(maps, m => m.name == name);
                // Loads any copy of the map already on the device to check for edits not yet
                // uploaded; cancelling leaves that copy untouched.
                Map local = Map.loadFromFile(rec.mid, true, null);
                if (local != null && local.areMapEditsPending())
                {
                    if (!await DisplayAlert("Edits Pending", "This map has edits that have not been uploaded. Upload them before downloading the map again. Download anyway?", "Download", "Cancel"))
                    {
                        CloseMenuForm();
                        return;
                    }
                }
                // A new message replaces the pick list, and status is pointed at its label for the
                // download.
                showProcessingMessage("Download Map", "");
                status = m_processingLabel;
                Map map = await api.DownloadMapAndLayers(rec.mid, status);
                if (map != null)
                {
                    // basemap tiles for the area the map opens on
                    string message = status.Text;
                    LatLonBox ext;
                    double scale;
                    // Basemap tiles are fetched for the approximate bounds and scale the map would
                    // show at the page's current size.
                    MapView.CalculateApproxMapBounds(map, new SKSize((float)Width, (float)Height), out ext, out scale);
                    await api.DownloadOsmTiles(m_osm.getMissingTilesNear(ext, scale), status);
                    // Restores the text saved before the tile download, which reports through the
                    // same label.
                    status.Text = message;
                    openMap(map.map.mid);
                }
                // The connection is closed once the download attempt finishes, whether or not a
                // map came back.
                api.Close();
            });
        }

        /// <summary>
        /// Lists the maps on the device, last used first.
        /// </summary>
        private void openMapPicker()
        {
            ArrayList maps = Map.GetMapList();
            // Sorted with the most recent lastUsed first, because the comparer compares b to a and
            // so reverses the usual order.
            maps.Sort(Comparer<object>.Create((a, b) => ((Map)b).mapConfig.lastUsed.CompareTo(((Map)a).mapConfig.lastUsed)));
            ArrayList names = new ArrayList();
            foreach (Map m in maps)
                names.Add(m.map.name);
            showPickList("Open Map", names, delegate (string name)
            {
                CloseMenuForm();
                foreach (Map m in maps)
                {
                    if (m.map.name == name)
                    {
                        // Names are matched in sorted order, so when two maps share a name the
                        // more recently used one opens.
                        if (!openMap(m.map.mid))
                            DisplayAlert("Open Map", Map.LastError, "OK");
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Opens a map on the device at its saved view and makes it the one opened at start.
        /// </summary>
        private bool openMap(int mid)
        {
            Map map = Map.loadFromFile(mid, m_deviceSettings.user);
            if (map == null)
            {
                // A failure is only logged here. openMapPicker shows Map.LastError itself, while
                // the reopen in the constructor fails without a message.
                log(Map.LastError);
                return false;
            }
            // The open feature form belongs to the previous map, so it is closed before switching.
            if (m_ftrForm != null)
                m_ftrForm.CloseForm();
            m_map = map;
            // Stamping lastUsed and saving puts this map first in the picker next time, and saving
            // mid makes the constructor reopen it at start.
            map.mapConfig.lastUsed = DateTime.Now;
            map.SaveToFile();
            m_deviceSettings.mid = mid;
            m_deviceSettings.SaveToFile();
            // The view starts from the map's stored center and zoom; the GPS controller and both
            // canvases then follow through viewChanged.
            m_view.SetView(map.map.lat, map.map.lon, map.map.zoom);
            viewChanged();
            return true;
        }

        private async void uploadEdits()
        {
            showProcessingMessage("Upload Edits", "Connecting...");
            Label status = m_processingLabel;
            dmApi api = new dmApi();
            if (await api.Open(m_deviceSettings.user, m_deviceSettings.pwd, m_deviceSettings.domain))
                await api.UploadLayers(m_map.map.mid, status, m_deviceSettings.did);
            else
                status.Text = api.LastError;
            // The connection is closed on both the success branch and the failure branch.
            api.Close();
        }

        private async void cacheView()
        {
            showProcessingMessage("Cache This View", "");
            Label status = m_processingLabel;
            if (await m_mtc.CacheView(m_view, status))
                status.Text = "Base maps for this view are cached";
            else
                status.Text = "You are not connected to the internet";
            // Redraws afterwards so any newly cached tiles appear.
            refreshMap();
        }

        private async void clearCache()
        {
            // The imagery size adds the background tile cache to each open-map layer whose
            // className is TiledImageLayer; the base map size comes from OSM. Sizes are shown in
            // MB as bytes / 1048576 with one decimal, so 5242880 bytes shows as 5.0 MB.
            long imagery = m_mtc.getCacheStorageSize();
            if (m_map != null)
            {
                foreach (Layer layer in m_map.layers)
                {
                    if (layer.className == "TiledImageLayer")
                        imagery += layer.getCacheStorageSize();
                }
            }
            long osm = m_osm.getOsmStorageSize();
            string mes = "Imagery: " + (imagery / 1048576.0).ToString("0.0") + " MB\r\nBase maps: " + (osm / 1048576.0).ToString("0.0") + " MB\r\nDelete the cached files?";
            if (!await DisplayAlert("Clear Cache", mes, "Delete", "Cancel"))
                return;
            // Deleting calls ClearCache on every layer of the open map, not only on the tiled
            // imagery layers counted in the message.
            m_mtc.deleteCache();
            m_osm.deleteOsmCache();
            if (m_map != null)
            {
                foreach (Layer layer in m_map.layers)
                    layer.ClearCache();
            }
            CloseMenuForm();
            refreshMap();
        }
    }
}
