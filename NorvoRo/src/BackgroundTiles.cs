using System;
using System.Net.Http;

using System.IO;
using System.Collections;

using System.Threading.Tasks;

using SkiaSharp;

using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace NorvoRo
{
    /// <summary>
    /// Class to manage getting background map tiles from maptiler.com
    /// </summary>
	public class BackgroundTiles
	{
		/// <summary>
		/// A single flat folder. The size and delete methods below read only its top-level files.
		/// </summary>
		public string m_cacheDir;

		/// <summary>
		/// Failed URLs are added here and never removed within these methods, so a tile that fails
		/// is not tried again for the rest of the session.
		/// </summary>
		public ArrayList m_badUrls; // list of urls which cannot be downloaded

		/// <summary>
		/// Holds PendingTile entries, and Draw locks this list while it reads or changes it.
		/// </summary>
		public ArrayList m_pendingUrls; // queue of urls we are currently trying to download

        public String mtKey = "YOUR_MAPTILER_KEY"; // maptiler key

        /// <summary>
        /// Static, so all instances share one client, created lazily by openClient.
        /// </summary>
        public static HttpClient webClient;   // used to fetch the tiles

		public BackgroundTiles()
		{

            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

			m_cacheDir = Path.Combine(basePath, "OSM"); // changed to OSM
			Directory.CreateDirectory(m_cacheDir);

			m_badUrls = new ArrayList();
			m_pendingUrls = new ArrayList();
		}

		// Determine how much device storage we are using to cache tiles
		public long getCacheStorageSize()
		{
            string[] files = Directory.GetFiles(m_cacheDir);
            long totalSize = 0;
            FileInfo fi;

            foreach (string file in files)
            {
                fi = new FileInfo(file);
                totalSize = totalSize + fi.Length;
            }

			return totalSize;
		}

        // Delete all cached files
        public void deleteCache()
        {
            string[] files = Directory.GetFiles(m_cacheDir);
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        // Open a .NET HTTP Client for downloading
        public void openClient()
        {
            if (webClient == null)
            {
                webClient = new HttpClient();
                // The 15 second timeout matches the age after which Draw drops a pending entry.
                webClient.Timeout = TimeSpan.FromSeconds(15); // 15 second timeout
            }
        }

		// Download all tiles in the extents of the passed in map view.
		public async Task<bool> CacheView(MapView view, Label status)
		{
			int zoom = MapView.CalculateZoomPerScale(view.yscale);

			// Capped at 19 here, the highest zoom the loop below caches and Draw uses.
			if (zoom > 19) { zoom = 19; } // max zoom for these tiles

            if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
            { // do NOT try to download if we aren't connected
                return false;
            }

            int count = 0;
			// At most 200 tiles are downloaded per call. Tiles already on disk do not count toward
			// this limit.
			int maxCount = 200;
			
			for (int z = zoom; z <= 19; z++)
			{
                // calculate tile x/y extents for the zoom and download
                LatLonBox ll = view.GetExtents();

                SPoint p;
                int mintilex, mintiley;
				Geom.WToZtp (Geom.LLToW (new LatLon (ll.max.lat, ll.min.lon)), z, out mintilex, out mintiley, out p);

				int maxtilex, maxtiley;
				Geom.WToZtp (Geom.LLToW (new LatLon (ll.min.lat, ll.max.lon)), z, out maxtilex, out maxtiley, out p);

				for (int x = mintilex; x <= maxtilex; x++) 
				{
					// The break only leaves the current loop, so the check is repeated at both the
					// x and y levels.
					if (count >= maxCount) { break; }
					for (int y = mintiley; y <= maxtiley; y++) 
					{
						if (count >= maxCount) { break; }

                        try
                        {
                            // count is one based to make user display nice, but percent complete is 0 based.
                            double percentComplete = ((double)(count) * 100.0) / ((double)maxCount);
                            status.Text = "Caching base maps Z" + z.ToString() + " " + percentComplete.ToString("0.0") + "%";

                            string fileName = getFileName(z, x, y);

                            // Connectivity is checked again before each tile so caching stops
                            // downloading if the connection drops partway.
                            if (!File.Exists(fileName) && Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                            {
                                openClient();
                                string fileUrl = getTileUrl(z, x, y);
                                count++;
                                // Errors from a single tile are swallowed below so one failure
                                // does not stop the rest of the area.
                                await DownloadFile(fileUrl, fileName, null);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
				}
			}

			return true;
		}

        // Draw the background tiles directly onto the device's SKCanvas.
        public async Task<bool> Draw(MapView view, SKCanvas canvas, MainPage mainPage)
        {
            // get the current XY extents and zoom of the map view
            int zoom = MapView.CalculateZoomPerScale(view.yscale);

            if (zoom > 19) { zoom = 19; } // max zoom for these tiles

            // calculate tile x/y extents for the zoom and download
            LatLonBox frameExtents = view.GetExtents();

            SPoint p;
            int minTileX, minTileY;

            // The top-left corner gives the smallest tile indices and the bottom-right gives the
            // largest, both inclusive.
            Geom.WToZtp(Geom.LLToW(new LatLon(frameExtents.max.lat, frameExtents.min.lon)), zoom, out minTileX, out minTileY, out p);

            int maxTileX, maxTileY;
            Geom.WToZtp(Geom.LLToW(new LatLon(frameExtents.min.lat, frameExtents.max.lon)), zoom, out maxTileX, out maxTileY, out p);


            // Need to have a new SKPaint object for each call to the task
            SKPaint errPaint = new SKPaint();
            errPaint.Color = SKColors.Blue;
            errPaint.IsStroke = true;
            errPaint.StrokeWidth = 4;

            SKPaint errTextPaint = new SKPaint();
            errTextPaint.Color = SKColors.Yellow;
            errTextPaint.IsStroke = true;
            errTextPaint.StrokeWidth = 2;
            errTextPaint.TextSize = 40;

            int x1, y1, x2, y2;
            int x, y;
            // Read once per draw so every tile in this pass takes the same online or offline path.
            bool isConnected = Plugin.Connectivity.CrossConnectivity.Current.IsConnected;

            // For each tile in the extents
            for (int tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                for (int tileY = minTileY; tileY <= maxTileY; tileY++)
                {
                    // Determine the tiles coordinates on the screen
                    LatLon cornerLatLon = Geom.WToLL(Geom.ZtpToW(zoom, tileX, tileY, 0, 0));
                    view.scale(cornerLatLon, out x1, out y1);

                    // The top-left corner of the next diagonal tile is this tile's bottom-right
                    // corner on screen.
                    cornerLatLon = Geom.WToLL(Geom.ZtpToW(zoom, tileX + 1, tileY + 1, 0, 0));
                    view.scale(cornerLatLon, out x2, out y2); // Bottom Right Corner

                    try
                    {
                        // Find the local file

                        string filePath = getFileName(zoom, tileX, tileY);

                        if (!File.Exists(filePath))
                        {
                            // only open the client if we need to download a tile, although there is a built in safety check in open client.
                            if (isConnected)
                            {
                                openClient();
                                // Try to download it if and only if the tile isn't in bad urls
                                string fileUrl = getTileUrl(zoom, tileX, tileY);
                                if (m_badUrls.Contains(fileUrl))
                                {
                                    continue;
                                }

                                // If it is in pending urls, and pending urls are being refreshed, just continue.  Otherwise, queue it.

                                bool alreadyPending = false;
                                // Draw calls can run at the same time, so the queue is checked and
                                // changed under one lock.
                                lock (m_pendingUrls)
                                {
                                    // Iterate thru the queue to remove old requests > 15 seconds ago
                                    DateTime timeout = DateTime.Now.AddSeconds(-15);
                                    // The loop runs backwards so RemoveAt does not shift entries
                                    // that have not been checked yet. It stops at the first live
                                    // match.
                                    for (int i = m_pendingUrls.Count - 1; i >= 0; i--)
                                    {
                                        PendingTile p2 = (PendingTile)m_pendingUrls[i];
                                        if (p2.timeRequested < timeout)
                                        {
                                            m_pendingUrls.RemoveAt(i); // Its gone even if we made contact with it or not
                                        }
                                        else
                                        {
                                            if (p2.url == fileUrl) { alreadyPending = true; break; } // We are already trying to download this url
                                        }
                                    }

                                    // Else queue it to download

                                    if (!alreadyPending)
                                    {
                                        PendingTile pendingTile = new PendingTile(fileUrl);
                                        m_pendingUrls.Add(pendingTile);
                                    }
                                } // locked m_pendingUrls

                                // A tile being fetched by an earlier draw is skipped and left
                                // blank until the redraw after it is saved.
                                if (alreadyPending)
                                {
                                    continue;
                                }
                                // Not awaited, so drawing carries on at once and the saved tile
                                // shows up on the redraw that DownloadFile queues.
                                DownloadFile(fileUrl, filePath, mainPage);
                            }
                            else
                            { // we aren't connected.  maybe we can get a couple levels back and draw a piece using that
                                // Note that since z19 is the max, only lookback three levels instead of four

                                string llf = getFileName(zoom - 1, tileX / 2, tileY / 2);

                                if (File.Exists(llf))
                                {
                                    x = (tileX % 2) * 128;
                                    y = (tileY % 2) * 128;
                                    SKRect srect = new SKRect(x, y, x + 128, y + 128);
                                    using SKImage image = SKImage.FromEncodedData(File.ReadAllBytes(llf));
                                    SKRect rect = new SKRect(x1, y1, x2, y2);
                                    canvas.DrawImage(image, srect, rect);
                                }
                                else
                                {
                                    // Two levels up, each tile is a 64 px block of the 4x4 grid in
                                    // the parent image.
                                    llf = getFileName(zoom - 2, tileX / 4, tileY / 4);

                                    if (File.Exists(llf))
                                    {
                                        x = (tileX % 4) * 64;
                                        y = (tileY % 4) * 64;
                                        SKRect srect = new SKRect(x, y, x + 64, y + 64);
                                        using SKImage image = SKImage.FromEncodedData(File.ReadAllBytes(llf));
                                        SKRect rect = new SKRect(x1, y1, x2, y2);
                                        canvas.DrawImage(image, srect, rect);
                                    }
                                    else
                                    {
                                        // Three levels up gives a 32 px block. If none of the
                                        // three ancestors is cached, the tile is left undrawn.
                                        llf = getFileName(zoom - 3, tileX / 8, tileY / 8);

                                        if (File.Exists(llf))
                                        {
                                            x = (tileX % 8) * 32;
                                            y = (tileY % 8) * 32;
                                            SKRect srect = new SKRect(x, y, x + 32, y + 32);
                                            using SKImage image = SKImage.FromEncodedData(File.ReadAllBytes(llf));
                                            SKRect rect = new SKRect(x1, y1, x2, y2);
                                            canvas.DrawImage(image, srect, rect);
                                        }
                                    }
                                }
                            }
                        } // downloaded tiles
                        else
                        {
                            // Draw the cached tile
                            using SKImage image = SKImage.FromEncodedData(File.ReadAllBytes(filePath));
                            SKRect rect = new SKRect(x1, y1, x2, y2);
                            canvas.DrawImage(image, rect);
                        }
                    }
                    catch (Exception)
                    {
                        // Draw an error tile
                        canvas.DrawRect((float)x1, (float)y1, (float)(x2 - x1), (float)(y2 - y1), errPaint);
                        canvas.DrawText("Err", (float)((x1 + x2) / 2), (float)((y1 + y2) / 2), errTextPaint);
                    }
                }
            }

            return true;
        }

        // Get the url encoded name of the tile based on zoom, tilex, and tiley
        public string getTileUrl(int zoom, int tileX, int tileY)
        {
            // Zoom 17 and above uses the hybrid style as JPEG. Lower zooms use basic-v2 as PNG.
            if (zoom >= 17)
            {
                return MainPage.Current.m_deviceSettings.tileServer + "/maps/hybrid/256/" + zoom.ToString() + "/" + tileX.ToString() + "/" + tileY.ToString() + ".jpg?key=" + mtKey;
            }
            else { 
                return MainPage.Current.m_deviceSettings.tileServer + "/maps/basic-v2/256/" + zoom.ToString() + "/" + tileX.ToString() + "/" + tileY.ToString() + ".png?key=" + mtKey;
            }
        }

        // Get the cache file of the tile based on zoom, tilex, and tiley
        public string getFileName(int zoom, int tileX, int tileY)
		{
            // The Hy_ and Ba_ prefixes and the extension must follow the same 17 cutoff as
            // getTileUrl. The zoom is padded to two digits, so zoom 5 gives Ba_05_x_y.png.
            if (zoom >= 17)
            {
                return Path.Combine(m_cacheDir, "Hy_" + zoom.ToString("00") + "_" + tileX.ToString() + "_" + tileY.ToString() + ".jpg");
            } else { 
                return Path.Combine(m_cacheDir, "Ba_" + zoom.ToString("00") + "_" + tileX.ToString() + "_" + tileY.ToString() + ".png");
            }
		}

        // Download a url (remote file) to a local file via HTTPClient
        public async Task<bool> DownloadFile(string url, string filePath, MainPage mainPage)
		{
            // Returns false without changing m_badUrls if openClient has not run yet.
            if (webClient == null) { return false; }
            int minSize = 1000;

            var response = new HttpResponseMessage();

            try
            {
                response = await webClient.GetAsync(url);
                // Non-success status codes throw here and are handled the same way as network
                // errors.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                if (!m_badUrls.Contains(url))
                {
                    m_badUrls.Add(url);
                }
                MainPage.log("Tile failed to download:" + url);
                return false;
            }

            byte[] b = await response.Content.ReadAsByteArrayAsync();
            // Responses under 1000 bytes are not saved and the URL is marked bad, so a small error
            // body is never cached as a tile.
            if (b.Length >= minSize)
            {
                // FileMode.Create overwrites any partial file left at the same path.
                FileStream fs = new FileStream(filePath, FileMode.Create);
                fs.Write(b, 0, b.Length);
                fs.Flush();
                fs.Close();
                if (mainPage != null) { mainPage.queDelayedRedraw(); }
                return true;
            }
            else
            {
                if (!m_badUrls.Contains(url))
                {
                    m_badUrls.Add(url);
                    MainPage.log("Tile download error:" + url);
                }
                return false;
            }
		}
	} // tile manager class

    /// <summary>
    /// The time of the request decides when Draw drops this entry and allows the tile to be
    /// requested again.
    /// </summary>
    public class PendingTile
    {
        public string url;
        public DateTime timeRequested;

        public PendingTile(string Url)
        {
            url = Url;
            timeRequested = DateTime.Now;
        }
    }
}
