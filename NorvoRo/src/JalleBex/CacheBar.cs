/*
 * Lets the user choose a map region and an imagery source, then downloads that region's tiles for
 * offline use. ShowForm must run first: it stores the page, form, title and toolbar, shows the
 * region overlay, and fills the toolbar with an imagery picker and a done button. Tapping done
 * measures the overlay's lat/lon box, counts its tiles from the current zoom through zoom 20, and
 * passes the estimate to confirmForm. After the user agrees, confirmForm swaps in a progress label
 * and a Cancel button and fetches each missing tile in turn; Cancel and the download loop share
 * m_cacheCanceled.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using NorvoRo;

namespace JalleBex
{
    /// <summary>
    /// CacheBar class to manage the cache form and the download button
    /// </summary>
    public class CacheBar : iToolBar
    {
        /// <summary>
        /// Set by ShowForm and read by Close, the done handler and confirmForm, so ShowForm has to
        /// be called before any of them.
        /// </summary>
        private MainPage m_mainPage;
        private StackLayout m_form;
        private Label m_title;
        private AbsoluteLayout m_bar;

        private MR.Gestures.Image m_doneBtn;
        /// <summary>
        /// Kept so confirmForm can read the choice made before done was tapped.
        /// </summary>
        private Picker m_imageryPicker;

        /// <summary>
        /// Set by the Cancel button and checked by the download loop before each tile; the loop
        /// clears it when it stops.
        /// </summary>
        private bool m_cacheCanceled;


        /// <summary>
        /// Shows the cache form and creates the cache button
        /// </summary>
        /// <param name="mainPage">main page instance for getting the map view (for the corner extents of the cache region)</param>
        /// <param name="form">The form to add the forms to</param>
        /// <param name="title">The title label of the form</param>
        /// <param name="bar">The toolbar for the map controls</param>
        public void ShowForm(MainPage mainPage, StackLayout form, Label title, AbsoluteLayout bar)
        {
            m_mainPage = mainPage;
            m_form = form;
            m_title = title;
            m_bar = bar;

            m_form.IsVisible = true;

            m_title.Text = ""; // Shows the cache icon instead

            // clear the tool bar
            m_bar.Children.Clear();

            // Left edge for the next toolbar control; each control moves it right by its width, so
            // the picker sits at 5 and the done button at 205.
            int x = 5;

            // Show a box on the map displaying the region which will be cached
            m_mainPage.showCacheRectangle();

            // Add a picker selection for imagery base
            bool foundVisLayer = false;
            // Index 0 is the default OSM entry; each TiledImageLayer on the map follows in layer
            // order.
            Picker imageryPicker = new Picker();
            imageryPicker.Items.Add("Open Street Map (Default)");
            
            imageryPicker.SelectedIndex = 0;
            
            foreach (Layer im in m_mainPage.m_map.layers)
            {
                if (im.className == "TiledImageLayer")
                {
                    imageryPicker.Items.Add(im.name);
                    
                    // Only the first visible layer (vis above zero) is preselected; later visible
                    // layers stay unselected. If none is visible, the default entry stays
                    // selected.
                    if (im.vis > 0 && foundVisLayer == false)
                    {
                        imageryPicker.SelectedIndex = imageryPicker.Items.Count - 1;
                        foundVisLayer = true;
                    }
                }
            }

            imageryPicker.WidthRequest = 200;
            m_imageryPicker = imageryPicker;
            // A width and height of -1 is AbsoluteLayout's auto-size value, so each control takes
            // its natural size at the given offset.
            AbsoluteLayout.SetLayoutBounds(imageryPicker, new Rect(x, 0, -1, -1));
            x = x + 200;
            m_bar.Children.Add(imageryPicker);

            MR.Gestures.Image doneBtn = new MR.Gestures.Image();
            doneBtn.Source = "btnDone.png";
            doneBtn.Tapped += DoneBtn_Tapped;
            AbsoluteLayout.SetLayoutBounds(doneBtn, new Rect(x, 5, -1, -1));
            m_bar.Children.Add(doneBtn);

            m_mainPage.positionToolbarForm();
        }

        /// <summary>
        /// Closes the form and removes the overlay rectangle.
        /// </summary>
        public void Close()
        {
            m_form.IsVisible = false;
            m_mainPage.hideCacheRectangle();
        }

        /// <summary>
        /// Download button was tapped.  Hide the download rectangle and calculate the download size and zoom extent,
        /// then ask the user to confirm the download.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DoneBtn_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            // The form and overlay are hidden first, so they stay hidden even when the method
            // returns early.
            m_form.IsVisible = false;
            m_mainPage.hideCacheRectangle();

            // Calculate the cache region and ask for confirmation

            MapView view = m_mainPage.m_view;
            Frame cacheRectangle = m_mainPage.m_cacheRectangle;

            double totalDownloadSize = 0;
            // Flat estimate per tile: 6 tiles at one zoom add 0.9 MB.
            double mbPerTile = 0.15; // 150 KB per tile


            // Without an overlay frame or a map view, nothing is estimated and no dialog appears.
            if (cacheRectangle!=null && view!=null)
            {
                // The overlay rectangle's box, not the whole view, bounds the download.
                LatLonBox frameExtents = view.GetFrameExtents(cacheRectangle);

                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                { // do NOT try to download if we aren't connected
                    // When offline, the tap only closes the form, with no dialog.
                    return;
                }

                // Counting starts at the zoom that matches the current scale, so a wider view
                // starts lower and covers more levels.
                int startZoom = MapView.CalculateZoomPerScale(view.yscale);

                int totalTiles = 0;

                for (int zoom = startZoom; zoom <= 20; zoom++)
                {
                    // calculate tile x/y extents for the zoom and download
                    SPoint p;
                    int minTileX, minTileY;

                    // The north-west corner (max lat, min lon) gives the smallest tile column and
                    // row, and the south-east corner gives the largest; p is not used.
                    Geom.WToZtp(Geom.LLToW(new LatLon(frameExtents.max.lat, frameExtents.min.lon)), zoom, out minTileX, out minTileY, out p);

                    int maxTileX, maxTileY;
                    Geom.WToZtp(Geom.LLToW(new LatLon(frameExtents.min.lat, frameExtents.max.lon)), zoom, out maxTileX, out maxTileY, out p);

                    // calc the size
                    int rows =  (maxTileY - minTileY) + 1;
                    // The bounds are inclusive, hence the +1: columns 10 to 12 and rows 20 to 21
                    // give 3 × 2 = 6 tiles.
                    int cols = (maxTileX - minTileX) + 1;

                    int tilesPerZoom = rows * cols;

                    totalTiles = totalTiles + tilesPerZoom;

                    totalDownloadSize = totalDownloadSize + (tilesPerZoom * mbPerTile);
                }

                // startZoom and frameExtents are passed on so the download walks the same zooms
                // and tile ranges that were counted.
                confirmForm(totalDownloadSize, startZoom, frameExtents, totalTiles);
            }
        }

        /// <summary>
        /// Its caller does not await it, so the tap handler returns while the confirmation dialog
        /// is still open.
        /// </summary>
        public async void confirmForm(double downloadSize, int zoom, LatLonBox frameExtents, int totalTiles)
        {
            string downloadSizeUnit = "MB";
            Layer imageryLayer = null;
            bool customImagery = false;

            string imageryName = "Open Street Map (Default)";

            // Sizes over 1024 MB are shown in GB, so 1536 MB becomes 1.5 GB.
            if (downloadSize > 1024) {
                downloadSize = downloadSize / 1024.0;
                downloadSizeUnit = "GB";
            }

            // Check for custom imagery selection
            if (m_imageryPicker.SelectedIndex >= 0)
            {
                // SelectedIndex is -1 when nothing is chosen. If no map layer has the chosen name,
                // customImagery stays false and the main page's base tiles are fetched.
                imageryName = (string)m_imageryPicker.SelectedItem;
                Layer foundLayer = m_mainPage.m_map.GetLayerByName(imageryName);
                if (foundLayer != null)
                {
                    customImagery = true;
                    imageryLayer = foundLayer;
                }
            }

            string question = "We estimate it will be about " + downloadSize.ToString("0.0") + downloadSizeUnit +
                " to cache the background imagery for this area. To reduce the download size, you can zoom in to a smaller area. Do you want to proceed?";


            // The result is true only when the user picks Yes; No ends the method with nothing
            // downloaded.
            if (await NorvoRo.MainPage.Current.DisplayAlert("Confirm Download", question, "Yes", "No"))
            {
                // The same form and toolbar are reused for the progress display, which replaces
                // the picker and the done button.
                m_form.IsVisible = true;

                m_title.Text = "";
                
                // clear the tool bar
                m_bar.Children.Clear();

                int x = 5;

                Label progress = new Label();
                progress.Text = "0/" + totalTiles.ToString() + " tiles downloaded...(0%)";
                progress.WidthRequest = 250;
                AbsoluteLayout.SetLayoutBounds(progress, new Rect(x, 5, -1, -1));
                m_bar.Children.Add(progress);
                // The Cancel button goes right of the 250-wide label.
                x = x + 250;

                Button cancel = new Button();
                cancel.Text = "Cancel" ;
                // The handler only sets the flag; the tile download currently being awaited
                // finishes before the loop sees it.
                cancel.Clicked += delegate (object s, EventArgs e)
                {
                    m_form.IsVisible = false;
                    m_mainPage.hideCacheRectangle();
                    m_cacheCanceled = true;
                };
                AbsoluteLayout.SetLayoutBounds(cancel, new Rect(x, 5, -1, -1));
                m_bar.Children.Add(cancel);

                m_mainPage.positionToolbarForm();

                // A cancel tapped during the last tile of an earlier download is not carried over.
                m_cacheCanceled = false;
                // Counts tiles that were already cached or were downloaded now. Failed tiles and
                // known bad URLs are not counted, so the final tally can fall below totalTiles.
                int completedFiles = 0;


                // Repeats the estimate's tile-range calculation for each zoom, so the loop visits
                // the tiles that were counted.
                for (int zoom2 = zoom; zoom2 <= 20; zoom2++)
                {
                    // calculate tile x/y extents for the zoom and download
                    SPoint p;
                    int minTileX, minTileY;

                    Geom.WToZtp(Geom.LLToW(new LatLon(frameExtents.max.lat, frameExtents.min.lon)), zoom2, out minTileX, out minTileY, out p);

                    int maxTileX, maxTileY;
                    Geom.WToZtp(Geom.LLToW(new LatLon(frameExtents.min.lat, frameExtents.max.lon)), zoom2, out maxTileX, out maxTileY, out p);


                    for (int x2 = minTileX; x2 <= maxTileX; x2++)
                    {
                        for (int y = minTileY; y <= maxTileY; y++)
                        {
                            // Clearing the flag lets the next run start clean. Returning skips the
                            // summary alert; the Cancel handler has already hidden the form.
                            if (m_cacheCanceled)
                            {
                                m_cacheCanceled = false;
                                return; // abort the download
                            }

                            if (customImagery && imageryLayer != null)
                            {
                                // download custom imagery tiles

                                string cacheDir = Layer.GetLayerDir(imageryLayer.lid) + "/imagery";
                                // Custom tiles are cached per layer, in an imagery folder under
                                // that layer's directory.
                                string fileName = imageryLayer.getFileName(imageryLayer.lid, cacheDir, zoom2, x2, y);

                                if (!System.IO.File.Exists(fileName))
                                {
                                    // only open the client if we need to download a tile
                                    imageryLayer.openClient();
                                    string fileUrl = imageryLayer.getTileUrl(imageryLayer.cfg.baseurl, imageryLayer.cfg.filename, zoom2, x2, y);
                                    // URLs already known to fail are skipped without being counted
                                    // or logged.
                                    if (!imageryLayer.m_badUrls.Contains(fileUrl))
                                    {
                                        try
                                        {
                                            // Each download is awaited, so within a zoom the tiles
                                            // are fetched one at a time, column by column and row
                                            // by row.
                                            if (!await imageryLayer.DownloadFile(fileUrl, fileName, m_mainPage))
                                            {
                                                MainPage.log($"Failed to download tile at zoom {zoom2}, x {x2}, y {y}");
                                                if (!imageryLayer.m_badUrls.Contains(fileUrl))
                                                {
                                                    imageryLayer.m_badUrls.Add(fileUrl);
                                                }
                                            }
                                            else
                                            {
                                                completedFiles++;
                                                // The percent is an integer and is truncated: 7 of
                                                // 24 tiles gives 700 / 24 = 29.
                                                int percentComplete = (completedFiles * 100) / totalTiles;
                                                progress.Text = completedFiles.ToString() + "/" + totalTiles.ToString() + " tiles downloaded...(" + percentComplete.ToString() + "%)";
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            MainPage.log($"Failed to download tile at zoom {zoom2}, x {x2}, y {y}: {ex.Message}");
                                            if (!imageryLayer.m_badUrls.Contains(fileUrl))
                                            {
                                                imageryLayer.m_badUrls.Add(fileUrl);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Already cached
                                    completedFiles++;
                                    int percentComplete = (completedFiles * 100) / totalTiles;
                                    progress.Text = completedFiles.ToString() + "/" + totalTiles.ToString() + " tiles downloaded...(" + percentComplete.ToString() + "%)";
                                }
                            }
                            else
                            {
                                // Download default OSM base tiles

                                string fileName = m_mainPage.m_mtc.getFileName(zoom2, x2, y);

                                if (!System.IO.File.Exists(fileName))
                                {
                                    string fileUrl = m_mainPage.m_mtc.getTileUrl(zoom2, x2, y);
                                    // DownloadFile returns false at once when the shared client is
                                    // missing, so openClient must run first; it creates the client
                                    // only once.
                                    m_mainPage.m_mtc.openClient();
                                    if (!m_mainPage.m_mtc.m_badUrls.Contains(fileUrl))
                                    {
                                        try
                                        {
                                            // Passing null skips the delayed redraw that
                                            // DownloadFile would otherwise queue for each tile.
                                            if (!await m_mainPage.m_mtc.DownloadFile(fileUrl, fileName, null))
                                            {
                                                MainPage.log($"Failed to download tile at zoom {zoom2}, x {x2}, y {y}");
                                                if (!m_mainPage.m_mtc.m_badUrls.Contains(fileUrl))
                                                {
                                                    m_mainPage.m_mtc.m_badUrls.Add(fileUrl);
                                                }
                                            }
                                            else
                                            {
                                                completedFiles++;
                                                int percentComplete = (completedFiles * 100) / totalTiles;
                                                progress.Text = completedFiles.ToString() + "/" + totalTiles.ToString() + " tiles downloaded...(" + percentComplete.ToString() + "%)";
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            MainPage.log($"Failed to download tile at zoom {zoom2}, x {x2}, y {y}: {ex.Message}");
                                            if (!m_mainPage.m_mtc.m_badUrls.Contains(fileUrl))
                                            {
                                                m_mainPage.m_mtc.m_badUrls.Add(fileUrl);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Already cached
                                    completedFiles++;
                                    int percentComplete = (completedFiles * 100) / totalTiles;
                                    progress.Text = completedFiles.ToString() + "/" + totalTiles.ToString() + " tiles downloaded...(" + percentComplete.ToString() + "%)";
                                }
                            }
                        }
                    }
                }

                // We've downloaded all tiles

                question = completedFiles.ToString() + "/" + totalTiles.ToString() + " tiles downloaded";

                // Reached only when the loops finish without a cancel; it reports how many of the
                // estimated tiles are now cached.
                await NorvoRo.MainPage.Current.DisplayAlert("Confirm Download", question, "OK");

                // Hides the progress toolbar; the done handler has already hidden the overlay.
                m_form.IsVisible = false;
            }
        }
    }
}
