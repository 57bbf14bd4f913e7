/*
 * Converts between lat/lon and screen pixels for a map drawn around a centre point, and changes
 * that view by panning, zooming and fitting boxes. yscale, in pixels per degree of latitude, is
 * the master scale. Each pan, zoom and SetView method ends with finalize, which derives xscale
 * from the centre latitude and precomputes integer versions for coordinates stored as degrees
 * times 1e7. SetDeviceSize must run before panning, fitting or extent queries, because the pixel
 * centre and device size come from it. Static helpers relate zoom levels to scales and convert
 * between dips and pixels using the main display's density.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;
using SkiaSharp;
using System;
using System.Drawing;
using System.Text.Json;

namespace NorvoRo
{
    public class ClosestFtrResult
    {
        public int iDist; // in layer units
        public int fid;
        public int lid;
        public LatLon closestPt;
        public bool isin;

        public ClosestFtrResult()
        {
        }

        /// <summary>
        /// Sets only iDist, as used for the merge-distance entry that starts a hit list.
        /// </summary>
        public ClosestFtrResult(int idist)
        {
            iDist = idist;
        }
    }

    public class MapView
    {
        public LatLon llAtCenter;
        public double xscale; //pixels per longitude
        public double yscale; //pixels per latitude
        public int iLonCenter;
        public int iLatCenter;
        public double ixscale; //pixels per integerized degree
        public double iyscale;
        public int pixelXCenter;
        public int pixelYCenter;
        public int deviceWidth; // window dimensions in pixels
        public int deviceHeight;
        public int dpi; // the DPI we are shooting for
        public double scaleFactor;

        public int selectedFid;
        public int selectedLid;

        public MapView(int Dpi)
        {
            selectedLid = -1;

            dpi = Dpi;

            // Stroke widths are scaled relative to 75 dpi, so Dpi 150 gives a scaleFactor of 2 and
            // a path highlighter stroke of 24 pixels.
            scaleFactor = ((double)dpi / 75);
        }

        /// <summary>
        /// Each call returns a new half-transparent yellow fill paint; the caller owns the returned
        /// SKPaint, which is IDisposable.
        /// </summary>
        public SKPaint getPointHightlighter()
        {
            SKPaint paint = new SKPaint();
            paint.Style = SKPaintStyle.Fill;
            paint.Color = SKColor.Parse("#80ffff00");
            return paint;
        }

        public SKPaint getPathHightlighter()
        {
            SKPaint paint = new SKPaint();
            paint.Style = SKPaintStyle.Stroke;
            paint.Color = SKColor.Parse("#80ffff00");

            paint.StrokeWidth = (float)(12 * scaleFactor);

            return paint;
        }

        public LatLonBox GetFrameExtents(Frame frame)
        {
            // The frame size is in dips and is converted to device pixels so that it matches
            // xscale and yscale, which are in pixels per degree.
            double screenWidth = ConvertDipsToPixels(frame.Width);
            double screenHeight = ConvertDipsToPixels(frame.Height);

            double sizeX = screenWidth / xscale;
            double sizeY = screenHeight / yscale;

            // The box is centred on llAtCenter, with arguments ordered min lat, min lon, max lat,
            // max lon.
            LatLonBox extents = new LatLonBox(llAtCenter.lat - sizeY / 2, llAtCenter.lon - sizeX / 2, llAtCenter.lat + sizeY / 2, llAtCenter.lon + sizeX / 2);

            return extents;
        }

        public LatLonBox GetExtents()
        {
            // For example, an 800 by 600 device at xscale 707 and yscale 1000 spans about 1.13° of
            // longitude by 0.6° of latitude.
            double sizeX = (double)deviceWidth / xscale;
            double sizeY = (double)deviceHeight / yscale;

            LatLonBox extents = new LatLonBox(llAtCenter.lat - sizeY / 2, llAtCenter.lon - sizeX / 2, llAtCenter.lat + sizeY / 2, llAtCenter.lon + sizeX / 2);

            return extents;
        }

        public void scale(LatLon pt, out int x, out int y)
        {
            x = pixelXCenter + (int)((pt.lon - llAtCenter.lon) * xscale);
            // Screen y grows downward while latitude grows northward, hence the subtraction.
            y = pixelYCenter - (int)((pt.lat - llAtCenter.lat) * yscale);
        }

        public void scale(double lon, double lat, out int x, out int y)
        {
            x = pixelXCenter + (int)((lon - llAtCenter.lon) * xscale);
            y = pixelYCenter - (int)((lat - llAtCenter.lat) * yscale);
        }

        /// <summary>
        /// The integer overload takes degrees times 1e7 and uses the centre and scales that
        /// finalize precomputed.
        /// </summary>
        public void scale(int iLon, int iLat, out int x, out int y)
        {
            x = pixelXCenter + (int)((iLon - iLonCenter) * ixscale);
            y = pixelYCenter - (int)((iLat - iLatCenter) * iyscale);
        }

        public void scale(int iLon, int iLat, ref SKPoint pt)
        {
            // The scaled offset is truncated to an int before it is added, giving the same pixel
            // snapping as the other overloads.
            pt.X = (float)pixelXCenter + (int)((iLon - iLonCenter) * ixscale);
            pt.Y = (float)pixelYCenter - (int)((iLat - iLatCenter) * iyscale);
        }

        /// <summary>
        /// Converts through degrees of latitude (Geom.m2dlat) and yscale, so the result is a
        /// north-south pixel length.
        /// </summary>
        public double meters2Pixels(double meters)
        {
            double dlat;

            dlat = Geom.m2dlat(meters);

            return dlat * yscale;
        }

        /// <summary>
        /// Inverse of scale: the pixel offset from the centre is divided by the scales, and y is
        /// subtracted because screen y grows downward.
        /// </summary>
        public void getLatLonAtPixel(int x, int y, out double lon, out double lat)
        {
            lon = llAtCenter.lon + (x - pixelXCenter) / xscale;
            lat = llAtCenter.lat - (y - pixelYCenter) / yscale;
        }

        public void SetView(LatLon center, int zoom)
        {
            SetView(center.lat, center.lon, zoom);
        }
        public void SetView(double Lat, double Lon, int zoom)
        {
            llAtCenter = new LatLon(Lat, Lon);

            // The scale comes from the zoom level alone; finalize then fits xscale to this
            // latitude.
            yscale = CalculateScalePerZoom(zoom);

            finalize();
        }

        public void PanByFraction(double dxf, double dyf)
        {
            int dx, dy;

            // The fractions apply to the device size, so dxf 0.5 on an 800-pixel width moves the
            // centre 400 pixels east.
            dx = (int)(deviceWidth * dxf);
            dy = (int)(deviceHeight * dyf);

            offsetPoint(ref llAtCenter.lon, ref llAtCenter.lat, dx, dy);
            finalize();
        }

        public void PanBy(int pixelDx, int pixelDy)
        {
            offsetPoint(ref llAtCenter.lon, ref llAtCenter.lat, pixelDx, pixelDy);
            finalize();
        }

        public void PanTo(LatLon pt, bool allowForFtrForm)
        {
            llAtCenter = pt;

            if (allowForFtrForm)
            {
                if (deviceWidth > deviceHeight)
                {
                    // for a landscape view, make map always appear on left side
                    offsetPoint(ref llAtCenter.lon, ref llAtCenter.lat, (int)(deviceWidth * 0.25), 0);
                }
                else
                {
                    // In portrait the centre moves 0.3 of the height south, so pt sits 0.2 of the
                    // height from the top; on a 1000-pixel-tall view it lands at y 200.
                    offsetPoint(ref llAtCenter.lon, ref llAtCenter.lat, 0, (int)(deviceHeight * 0.3));
                }
            }

            finalize();
        }

        public void ZoomTo(LatLonBox extents, bool allowForFtrForm)
        {
            int width, height, xshift = 0, yshift = 0;

            // With the form allowance, the box is fitted into the left half in landscape or the
            // top 40% in portrait. The shift then puts the box's centre in the middle of that
            // area, at x = width/4 or y = 0.2 × height.
            if (allowForFtrForm)
            {
                if (deviceWidth > deviceHeight)
                {
                    width = deviceWidth / 2;
                    height = deviceHeight;
                    xshift = deviceWidth / 4;
                    yshift = 0;
                }
                else
                {
                    width = deviceWidth;
                    height = (int)(deviceHeight * 0.4);
                    xshift = 0;
                    yshift = (int)(deviceHeight * 0.3);
                }
            }
            else
            {
                width = deviceWidth;
                height = deviceHeight;
                xshift = yshift = 0;
            }

            // CalculateScaleToFit sets both scales, but finalize below recomputes xscale from
            // yscale and the new centre latitude.
            CalculateScaleToFit(extents, width, height, out xscale, out yscale, 0.05);

            llAtCenter = extents.Centroid;

            // The shift runs before finalize, so it uses the xscale that CalculateScaleToFit
            // produced.
            offsetPoint(ref llAtCenter.lon, ref llAtCenter.lat, xshift, yshift);
            finalize();
        }

        /// <summary>
        /// Leaves marginFraction free on each side, picks the tighter axis and keeps scaleX =
        /// scaleY × cos(lat). For example, a 1° by 1° box at 60° in 800 by 600 pixels with margin
        /// 0.05 gives testScaleX 720 and testScaleY 540. Since 540 &lt; 720 / 0.5, scaleY is 540
        /// and scaleX is 270.
        /// </summary>
        public void CalculateScaleToFit(LatLonBox box, int pixelWidth, int pixelHeight, out double scaleX, out double scaleY, double marginFraction)
        {
            double testScaleX = (double)pixelWidth * (1 - 2 * marginFraction) / box.Width;
            double testScaleY = (double)pixelHeight * (1 - 2 * marginFraction) / box.Height;

            double cos = Math.Cos(Geom.deg2rad(box.Centroid.lat));

            if (testScaleY < testScaleX / cos)
            {
                scaleY = testScaleY;
                scaleX = scaleY * cos;
            }
            else
            {
                scaleX = testScaleX;
                scaleY = scaleX / cos;
            }
        }

        /// <summary>
        /// Keeps the geographic point under (pixelX, pixelY) fixed on screen. It reads that point,
        /// rescales, then places the centre that many pixels away from the point at the new scale.
        /// </summary>
        public void ZoomByFraction(double f, int pixelX, int pixelY)
        {
            double lat;
            double lon;

            getLatLonAtPixel(pixelX, pixelY, out lon, out lat);

            yscale *= f;

            // This first finalize lets offsetPoint use the new xscale, though it is still computed
            // at the old centre latitude.
            finalize();

            offsetPoint(ref lon, ref lat, (pixelXCenter - pixelX), (pixelYCenter - pixelY));

            llAtCenter = new LatLon(lat, lon);

            finalize();
        }

        public void ZoomByFraction(double f)
        {
            // An f above 1 zooms in around the view centre, so 2 doubles the pixels per degree.
            yscale *= f;
            finalize();
        }

        /// <summary>
        /// A positive xPixels moves the point east, and a positive yPixels moves it south.
        /// </summary>
        public void offsetPoint(ref double lon, ref double lat, int xPixels, int yPixels)
        {
            double tempPixels;

            tempPixels = xPixels / xscale;
            lon = lon + tempPixels;

            tempPixels = yPixels / yscale;
            lat = lat - tempPixels;
        }

        /// <summary>
        /// Also sets the pixel centre that every conversion uses; odd sizes round down, so a width
        /// of 801 gives a centre of 400.
        /// </summary>
        public void SetDeviceSize(int width, int height)
        {
            deviceWidth = width;
            deviceHeight = height;
            pixelXCenter = width / 2;
            pixelYCenter = height / 2;
        }
        
        /// <summary>
        /// Must follow any change to yscale or llAtCenter. Longitude degrees shrink by
        /// cos(latitude), so yscale 1000 at 60° gives xscale 500.
        /// </summary>
        private void finalize()
        {
            double cos = Math.Cos(Geom.deg2rad(llAtCenter.lat));

            xscale = yscale * cos;

            // The cast truncates toward zero; ±180° times 1e7 still fits in an int.
            iLonCenter = (int)(llAtCenter.lon * 1e7);
            iLatCenter = (int)(llAtCenter.lat * 1e7);

            ixscale = xscale / 1e7;
            iyscale = yscale / 1e7;
        }

        /// <summary>
        /// Starts from 29.34 at zoom 20 and doubles once per level below it, then returns 256
        /// divided by that over Geom.metersPerLat. Each zoom step therefore doubles the scale, and
        /// any zoom above 20 gets the zoom-20 value.
        /// </summary>
        public static double CalculateScalePerZoom(int zoom)
        {
            double wWorld = 29.34;
            double fpp;

            for (int i = 20; i > zoom; i--)
                wWorld = 2 * wWorld;

            fpp = wWorld / Geom.metersPerLat;

            return (double)256 / fpp;
        }

        /// <summary>
        /// Walks doubling thresholds from 4.4: a scale below 4.4 gives 1, below 8.8 gives 2, and
        /// anything at or above 4.4·2^18 gives 20.
        /// </summary>
        public static int CalculateZoomPerScale(double scale)
        {
            double test = 4.4;

            for (int i = 1; i <= 19; i++)
            {
                if (scale < test)
                    return i;

                test = 2 * test;
            }

            return 20;
        }

        /// <summary>
        /// Tries zooms 1 to 20, halving a latitude-scaled constant each step, and keeps the zoom
        /// whose value lies nearest fpp. Ties keep the lower zoom, because only a strictly smaller
        /// difference replaces the current choice.
        /// </summary>
        private static void getClosestZoomLevel(double fpp, double lat, out int outZoom, out double outFpp)
        {
            int closeZoom = -1;
            double minDiff = 999999;
            double closeFpp = 0;

            for (int i = 1; i <= 20; i++)
            {
                double cwWorld = 513461.15 * Math.Cos(lat * Math.PI / 180.0);
                double cfpl = cwWorld / Math.Pow(2, i);

                double d = Math.Abs(fpp - cfpl);

                if (d < minDiff)
                {
                    closeZoom = i;
                    minDiff = d;
                    closeFpp = cfpl;
                }
            }

            outZoom = closeZoom;
            outFpp = closeFpp;
        }

        public static void CalculateApproxMapBounds(Map m, SKSize canvasSize, out LatLonBox ext, out double scale)
        {
            // based on zoom level and screen size, calc the bounds of the circle
            // and define a bounding box
            double fpp = CalculateScalePerZoom(m.map.zoom);

            scale = fpp;
            // A zero scale is replaced by 1 only for the division below; the out scale still
            // reports the computed value.
            if (fpp == 0)
                fpp = 1;

            // use the larger dimension
            float canvasSizeMax;
            double radiusDeg;

            if (canvasSize.Width > canvasSize.Height)
                canvasSizeMax = canvasSize.Width;
            else
                canvasSizeMax = canvasSize.Height;

            // radiusDeg is the full side of the square and is halved below, so a 1000 by 600
            // canvas at scale 500 gives 2°, spanning ±1° around the map's saved centre.
            radiusDeg = canvasSizeMax / fpp;

            LatLonBox ext2;

            ext2 = new LatLonBox();

            ext2.min.lon = m.map.lon - radiusDeg / 2;
            ext2.max.lon = m.map.lon + radiusDeg / 2;
            ext2.min.lat = m.map.lat - radiusDeg / 2;
            ext2.max.lat = m.map.lat + radiusDeg / 2;

            ext = ext2;
        }

        /// <summary>
        /// returns the number of pixels per dips at the current display density
        /// </summary>
        /// <param name="pixels">The number of pixels</param>
        /// <returns>The number of device independent densities</returns>
        public static double ConvertPixelsToDips(double pixels)
        {
            // The density is read on the main thread, and the division waits for it.
            double density = 1.0;
            MainThread.InvokeOnMainThreadAsync(() =>
            {
                density = DeviceDisplay.MainDisplayInfo.Density;
            }).Wait();
            // For example, 300 pixels at density 3 gives 100 dips.
            return pixels / density;
        }

        /// <summary>
        /// returns the number of pixels for each dips at the current device density
        /// </summary>
        /// <param name="dips">The number of dips</param>
        /// <returns>The number of device dependent pixels</returns>
        public static double ConvertDipsToPixels(double dips)
        {
            double density = 1.0;
            // The density is read on the main thread and this call blocks until it returns; at
            // density 2.5, 100 dips become 250 pixels.
            MainThread.InvokeOnMainThreadAsync(() =>
            {
                density = DeviceDisplay.MainDisplayInfo.Density;
            }).Wait();
            return dips * density;
        }
    }
}
