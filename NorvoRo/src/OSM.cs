/*
 * Renders offline map tiles from a local cache folder onto a Skia canvas and reports which tiles
 * are absent. Draw walks the 3-degree big-tile grid and, when zoomed in past the zoom-12 scale,
 * the 0.3-degree street-tile grid. For each grid cell it builds the file name with getTilePath and
 * hands existing files to drawTile. drawTile parses the binary tile into labels and polylines,
 * picks the visible classes through the per-zoom tables and styles lines with getPenPaint and
 * calcMajorRoadWidth. Draw sets the two missing-tile flags, and getMissingTilesNear lists absent
 * tiles as MissingTile records carrying the path where each file is expected.
 */
using System.Collections;
using System.Text;
using SkiaSharp;

namespace NorvoRo {
	public class OSM {
        /// <summary>
        /// Cache folder that holds every .ovt tile. getTilePath, the size query and the cache
        /// delete all work on this one folder and not on subfolders.
        /// </summary>
        string m_dir;
        /// <summary>
        /// Map y-scale at zoom 12. Any view scale above it counts as zoomed in far enough for
        /// street tiles.
        /// </summary>
        double m_smallTileScale;
        /// <summary>
        /// Set by Draw when a 3-degree tile file is absent while the y-scale is above 50. It is
        /// cleared at the start of each Draw, so it reflects only the latest frame.
        /// </summary>
        public bool m_hasMissingBigTiles = false;
        /// <summary>
        /// Set by Draw when a 0.3-degree street tile in the visible area has no file. It is cleared
        /// at each Draw.
        /// </summary>
        public bool m_hasMissingSmallTiles = false;
        public OSM() {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The tile folder sits under the per-user local application data folder.
            // CreateDirectory does nothing if the folder already exists.
            m_dir = Path.Combine(appDataPath, "OSM");
			Directory.CreateDirectory(m_dir);
            m_smallTileScale = MapView.CalculateScalePerZoom(12);
        }
        /// <summary>
        /// This is the same test Draw uses to decide whether street tiles are drawn at all.
        /// </summary>
        public bool isSmallTileScale(MapView view) {
            if (view.yscale > m_smallTileScale)
                return true;
            return false;
        }
        /// <summary>
        /// Sums the byte lengths of the files directly in the cache folder. An empty folder gives
        /// 0.
        /// </summary>
        public long getOsmStorageSize() {
            string[] files = Directory.GetFiles(m_dir);
            long size = 0;
            foreach (string file in files) {
                FileInfo fi = new FileInfo(file);
                size += fi.Length;
            }
            return size;
        }
        /// <summary>
        /// Removes every file in the cache folder but keeps the folder itself, so later draws find
        /// no tiles and flag them as missing.
        /// </summary>
        public void deleteOsmCache() {
            string[] files = Directory.GetFiles(m_dir);
            foreach (string file in files) 
                File.Delete(file);
        }
        public void Draw(MapView view, SKCanvas canvas) {
			// Both flags are reset first. The two passes below then set them, and street tiles are
			// painted after the big tiles so they cover them.
			m_hasMissingBigTiles = false;
			m_hasMissingSmallTiles = false;
			LatLonBox box = view.GetExtents();

			// Outline of big tiles above 50 degree scale
            SKPaint backgrPt = null;
			// Stroke-only paint that outlines each big tile. It is replaced by a fill paint before
			// the street pass.
			backgrPt = new SKPaint() {
				Style = SKPaintStyle.Stroke,
				Color = SKColor.Parse("b8b4b0")
			};

            // Draw big tiles first (ocean, country, state borders, ...)
            double tileSize = 3;
            // Snapping both view corners to the 3-degree grid gives the south-west corners of the
            // first and last tile. lon and lat then step from one to the other, both ends
            // included.
            LatLon p = getBigTileAt(box.min);
            LatLon p2 = getBigTileAt(box.max);
            string tilePath;
            int x1, y1, x2, y2;
			for (double lon = p.lon; lon <= p2.lon; lon += tileSize) {
				for (double lat = p.lat; lat <= p2.lat; lat += tileSize) {
					tilePath = getTilePath(tileSize, lat, lon);
					if (!File.Exists(tilePath)) {
                        // Missing big tiles are only counted above y-scale 50, the same threshold
                        // at which their outlines are drawn.
                        if (view.yscale > 50.0)
                            m_hasMissingBigTiles = true;
                    } else {
						if (view.yscale > 50.0) { 
							// Projects the tile's south-west and north-east corners. The rectangle
							// starts at y2 with height y1 - y2, so the north edge is expected at
							// the smaller y.
							view.scale(lon, lat, out x1, out y1);
							view.scale(lon + tileSize, lat + tileSize, out x2, out y2);
							canvas.DrawRect(x1, y2, x2 - x1, y1 - y2, backgrPt);
						}

						drawTile(tilePath, view, canvas);
					}
				}
			}

            // Draw small tiles (streets)
            if (view.yscale > m_smallTileScale) { 
				// Street tiles get an opaque fill first, which covers the big-tile content beneath
				// before the streets are drawn.
				backgrPt = new SKPaint() {
					Style = SKPaintStyle.Fill,
					Color = SKColor.Parse("b0a090")
				};
                tileSize = 0.3;
                // Same corner snapping as above, but on the 0.3-degree street grid.
                p = getStreetTileAt(box.min);
                p2 = getStreetTileAt(box.max);
                // Half a tile of slack, so the rounding of the 0.3 steps never skips the last tile.
                for (double lon = p.lon; lon < p2.lon + tileSize / 2; lon += tileSize) {
                    for (double lat = p.lat; lat < p2.lat + tileSize / 2; lat += tileSize) {
                        tilePath = getTilePath(tileSize, lat, lon);
                        if (!File.Exists(tilePath)) {
                            m_hasMissingSmallTiles = true;
                        } else {
                            view.scale(lon, lat, out x1, out y1);
                            view.scale(lon + tileSize, lat + tileSize, out x2, out y2);
                            canvas.DrawRect(x1, y2, x2 - x1, y1 - y2, backgrPt);
                            drawTile(tilePath, view, canvas);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the whole tile file into memory and walks its rules once: 'T' rules draw place
        /// names, 'P' rules draw polylines, and any other code is skipped by its size. The header
        /// holds an int32 offset of the rule data, an int16 tile type that must be 2, then int32
        /// longitude origin, latitude origin and coordinate scale factor. Each rule is a code byte,
        /// an int32 body size and the body.
        /// </summary>
        void drawTile(string tileFileName, MapView view, SKCanvas canvas) {
			SKPoint pt = default(SKPoint);
			SKPoint prevPt = default(SKPoint);
			// Class of the last drawn polyline. The starting values '.' and 0 make the first
			// polyline load its paint, and the paint is reused while consecutive polylines share a
			// class.
			char lastClsHigh = '.';
			byte lastClsLow = 0;
            SKPaint penPaint;
			// Stroke paint shared by all polylines in the tile. getPenPaint overwrites its width,
			// color and dash whenever the class changes.
			penPaint = new SKPaint() {
				Style = SKPaintStyle.Stroke,
				StrokeWidth = 18,
				StrokeCap = SKStrokeCap.Round,
				Color = SKColors.White
			};
			using SKPaint labelPaint = new SKPaint() {
				Color = SKColors.Black,
				TextSize = (int)(16.0 * view.scaleFactor),
				Style = SKPaintStyle.Fill,
				TextAlign = SKTextAlign.Center
			};
            labelPaint.Typeface = SKTypeface.FromFamilyName("Arial");
			using SKPaint labelPaint2 = labelPaint.Clone();
			// The second paint is a translucent white stroke of the same text, passed to
			// Layer.drawLabel together with the black fill paint.
			labelPaint2.Color = SKColor.Parse("#88ffffff");
			labelPaint2.IsStroke = true;
			labelPaint2.StrokeWidth = (float)(3.0 * view.scaleFactor);
			// The zoom derived from the view's y-scale picks the minimum visible road and place
			// classes below.
			int zoom = MapView.CalculateZoomPerScale(view.yscale);
            int minHighwayCls = getMinHighwayClsPerZoom(zoom);
            int minPlaceCls = getMinPlaceClsPerZoom(zoom);

			byte[] buin = File.ReadAllBytes(tileFileName);
			long fileLen = buin.Length;
            if (fileLen < 25)			// Too small!
                return;
			int position = 0;
			// The header read next spans bytes 0 to 17, so shorter files are left undrawn by the
			// size check above.
			int dataStart = BitConverter.ToInt32(buin, position);		// Where the data starts in File
			position += 4;
            short osmTileC = BitConverter.ToInt16(buin, position);		// Type OVT, if not discard
			position += 2;
			if (osmTileC != 2 || dataStart < 24)				// Bad File Type or Missing Data
				return;
			int longZero = BitConverter.ToInt32(buin, position);
			position += 4;
			int latZero = BitConverter.ToInt32(buin, position);
			position += 4;
			int scaleFactor = BitConverter.ToInt32(buin, position);		// 10 or 100
			position += 4;
			// Bytes between the header and dataStart are skipped. The check above requires
			// dataStart to be at least 24.
			position = dataStart;
            char ruleCode;
            int ruleSize;
			// A rule header is 5 bytes; fewer trailing bytes, or a rule cut short, end the rules.
			while (position + 5 <= fileLen) {
				ruleCode = (char)buin[position];
				position += 1;
				ruleSize = BitConverter.ToInt32(buin, position);
				position += 4;
				// A zero code or a zero size ends the rules, and so does a body that would run
				// past the end of the buffer.
				if (ruleCode == 0 || ruleSize == 0 || position + ruleSize > fileLen)
					break;
                if (ruleCode == 'T') {						// Text rule - Name of City or Place
                    // A text body is a class byte pair, a length-prefixed name, then two uint16
                    // offsets. The position advances by what is read rather than by ruleSize, so
                    // the body must hold exactly these fields.
                    char clsHigh = (char)buin[position];
					position += 1;
                    byte clsLow = buin[position];
					position += 1;
					if (clsLow < minPlaceCls) {				// If place class below visible of zoom level
						position += ruleSize - 2;
						continue;
					}
					int charsR;
					string name = readName(buin, ref position, out charsR);
					// Coordinates are stored as uint16 steps from the tile origin. For example,
					// origin 1000000, stored value 250 and scale factor 10 give 1002500.
					int lon = longZero + BitConverter.ToUInt16(buin, position) * scaleFactor;
					position += 2;
					int lat = latZero + BitConverter.ToUInt16(buin, position) * scaleFactor;
					position += 2;
					view.scale(lon, lat, ref pt);
					// A label is drawn only if its anchor lies within 100 pixels of the device
					// area.
					if (pt.X > -100 && pt.X < view.deviceWidth + 100 && pt.Y > -100 && pt.Y < view.deviceHeight + 100)
						Layer.drawLabel(canvas, name, labelPaint, labelPaint2, (int)pt.X, (int)pt.Y, 0.0);
                    continue;
                }
                if (ruleCode == 'P') {						// Polyline rule
                    char clsHigh = (char)buin[position];
					position += 1;
					byte clsLow = buin[position];
					position += 1;
					// Only highway polylines ('h') are filtered by zoom. Polylines of other
					// classes are drawn at every zoom.
					if (clsHigh == 'h' && clsLow < minHighwayCls) {		// If z-value below visible of zoom
						position += ruleSize - 2;
						continue;
					}
					int charsR;
					string name = readName(buin, ref position, out charsR);
					// After the class pair and the name, the body holds 4 bytes per point. For
					// example, ruleSize 30 with a 7-char name (charsR 8) gives (30 - 2 - 8) / 4 =
					// 5 points.
					int maxNum = (ruleSize - 2 - charsR) / 4;
					if (maxNum == 0)
						continue;
					SKPath path = null;
					bool oneVisible = false;
					// The path starts at the first point within the 100-pixel margin. If that is
					// not point 0, the previous point is added first so the segment entering the
					// screen is kept. After that, every point is added, even off screen.
					for (int i = 0; i < maxNum; i++) {
						int lon = longZero + BitConverter.ToUInt16(buin, position) * scaleFactor;
						position += 2;
						int lat = latZero + BitConverter.ToUInt16(buin, position) * scaleFactor;
						position += 2;
						prevPt = pt;
						view.scale(lon, lat, ref pt);
						if (pt.X > -100 && pt.X < view.deviceWidth + 100 && pt.Y > -100 && pt.Y < view.deviceHeight + 100)
							oneVisible = true;
						if (oneVisible) {
							if (path == null) { 
								path = new SKPath();
								if (i > 0)
									path.MoveTo(prevPt);
							}
							if (i == 0)
								path.MoveTo(pt);
							else
								path.LineTo(pt);
						}
					}
					// A polyline with no point near the screen draws nothing.
					if (path == null)
						continue;
					// Pen setup runs only when the class differs from the previous polyline's, so
					// getPenPaint must set every property it varies for each class.
					if (clsHigh != lastClsHigh || clsLow != lastClsLow) {
						lastClsHigh = clsHigh;
						lastClsLow = clsLow;
						getPenPaint(clsHigh, clsLow, zoom, view.dpi, ref penPaint);
					}
					canvas.DrawPath(path, penPaint);
					path.Dispose();
				} else {
					position += ruleSize;
				}
			}
			penPaint.Dispose();
		}
		/// <summary>
		/// Stream-based variant of drawTile that reads the same layout through a BinaryReader. It
		/// also drops polyline points that move fewer than pxm or pym pixels from the last point
		/// kept.
		/// </summary>
		void drawTile1(string tileFileName, MapView view, SKCanvas canvas) {
			SKPoint pt = default(SKPoint);
			SKPoint prevPt = default(SKPoint);
			char lastClsHigh = '.';
			byte lastClsLow = 0;
			float dpi = view.dpi / 100;
			// Pixel thresholds for thinning: dpi/100 times 10, divided by the view's inverse
			// scales and truncated to int.
			int pxm = (int)( 10 * dpi / view.ixscale);
			int pym = (int)( 10 * dpi / view.iyscale);
            SKPaint penPaint;
			penPaint = new SKPaint() {
				Style = SKPaintStyle.Stroke,
				StrokeWidth = 18,
				StrokeCap = SKStrokeCap.Round,
                Color = SKColors.White
			};
            SKPaint labelPaint = new SKPaint() {
                Color = SKColors.Black,
				TextSize = (int)(16.0 * view.scaleFactor),
				Style = SKPaintStyle.Fill,
				TextAlign = SKTextAlign.Center
            };
            labelPaint.Typeface = SKTypeface.FromFamilyName("Arial");
            SKPaint labelPaint2 = labelPaint.Clone();
            labelPaint2.Color = SKColor.Parse("#88ffffff");
            labelPaint2.IsStroke = true;
            labelPaint2.StrokeWidth = (float)(3.0 * view.scaleFactor);
			int zoom = MapView.CalculateZoomPerScale(view.yscale);
            int minHighwayCls = getMinHighwayClsPerZoom(zoom);
            int minPlaceCls = getMinPlaceClsPerZoom(zoom);
            // openTileReader returns null when the file is absent or cannot be opened. Each exit
            // path below closes the reader.
            BinaryReader tileStream = openTileReader(tileFileName);
            if (tileStream == null)
                return;
            long fileLen = tileStream.BaseStream.Length;
            if (fileLen < 25) {			// Too small!
                tileStream.Close();
                return;
            }
            int dataStart = tileStream.ReadInt32();		// Where the data starts in File
            short osmTileC = tileStream.ReadInt16();	// Type OVT, if not discard
            if (osmTileC != 2 || dataStart < 24) {				// Bad File Type or Missing Data
                tileStream.Close();
                return;
            }
            int longZero = tileStream.ReadInt32();
            int latZero = tileStream.ReadInt32();
            int scaleFactor = tileStream.ReadInt32();	// 10 or 100
            tileStream.BaseStream.Position = dataStart;
            char ruleCode;
            int ruleSize;
            while (tileStream.BaseStream.Position < fileLen) {
                // With the ASCII reader, ReadChar consumes one byte, matching the single-byte
                // codes read by the buffer version.
                ruleCode = tileStream.ReadChar();
                ruleSize = tileStream.ReadInt32();
                if (ruleCode == 0 || ruleSize == 0)
                    break;
                if (ruleCode == 'T') {						// Text rule - Name of City or Place
                    char clsHigh = tileStream.ReadChar();
                    byte clsLow = tileStream.ReadByte();
                    if (clsLow < minPlaceCls) {				// If place class below visible of zoom level
                        // Skips the rest of the body, which is ruleSize less the two class bytes
                        // already read.
                        tileStream.BaseStream.Seek(ruleSize - 2, SeekOrigin.Current);
                        continue;
                    }
                    int charsR;
                    string name = readName(tileStream, out charsR);
                    int lon = longZero + tileStream.ReadUInt16() * scaleFactor;
                    int lat = latZero + tileStream.ReadUInt16() * scaleFactor;
                    view.scale(lon, lat, ref pt);
                    if (pt.X > -100 && pt.X < view.deviceWidth + 100 && pt.Y > -100 && pt.Y < view.deviceHeight + 100)
                        Layer.drawLabel(canvas, name, labelPaint, labelPaint2, (int)pt.X, (int)pt.Y, 0.0);
                    continue;
                }
                if (ruleCode == 'P') {						// Polyline rule
                    char clsHigh = tileStream.ReadChar();
					byte clsLow = tileStream.ReadByte();
                    if (clsHigh == 'h' && clsLow < minHighwayCls) {		// If z-value below visible of zoom
                        tileStream.BaseStream.Seek(ruleSize - 2, SeekOrigin.Current);
                        continue;
                    }
					int charsR;
					string name = readName(tileStream, out charsR);
					int maxNum = (ruleSize - 2 - charsR) / 4;
					if (maxNum == 0)
						continue;
					SKPath path = null;
					bool oneVisible = false;
					for (int i = 0; i < maxNum; i++) {
						int lon = longZero + tileStream.ReadUInt16() * scaleFactor;
						int lat = latZero + tileStream.ReadUInt16() * scaleFactor;
                        prevPt = pt;
                        view.scale(lon, lat, ref pt);
                        if (pt.X > -100 && pt.X < view.deviceWidth + 100 && pt.Y > -100 && pt.Y < view.deviceHeight + 100)
							oneVisible = true;
						if (oneVisible) {
							if (path == null) { 
                                path = new SKPath();
                                if (i > 0)
                                    path.MoveTo(prevPt);
                            }
                            if (i == 0)
                                path.MoveTo(pt);
                            else if (i == maxNum - 1 || path.PointCount <= 0 || !(Math.Abs(pt.X - path.Points[path.PointCount - 1].X) < pxm) || !(Math.Abs(pt.Y - path.Points[path.PointCount - 1].Y) < pym))
								path.LineTo(pt);
						}
					}
					if (path == null)
						continue;
					if (clsHigh != lastClsHigh || clsLow != lastClsLow) {
						lastClsHigh = clsHigh;
						lastClsLow = clsLow;
						getPenPaint(clsHigh, clsLow, zoom, view.dpi, ref penPaint);
					}
					canvas.DrawPath(path, penPaint);
                } else
                    _=tileStream.ReadBytes(ruleSize);
			}
			tileStream.Close();
        }
        /// <summary>
        /// Returns the lowest highway class shown at a zoom; 'h' polylines with a lower clsLow are
        /// skipped. Below zoom 7 the limit of 200 is above every class getPenPaint styles. Zooms
        /// above 20 use the zoom-20 value 0. For example, zoom 13 shows classes 110 and up.
        /// </summary>
        int getMinHighwayClsPerZoom(int zoom) {
            if (zoom < 7)
                return 200;
            if (zoom > 20)
                zoom = 20;
            switch(zoom) {
                case 20:
                    return 0;
                case 19:
                    return 0;
                case 18:
                    return 0;
                case 17:
                    return 20;
                case 16:
                    return 90;
                case 15:
                    return 90;
                case 14:
                    return 90;
                case 13:
                    return 110;
                case 12:
                    return 120;
                case 11:
                    return 120;
                case 10:
                    return 130;
                case 9:
                    return 130;
                case 8:
                    return 140;
                case 7:
                    return 140;
                default:
                    return 140;
            }
        }
        /// <summary>
        /// Lowest place class labelled at a zoom. Both above 15 and below 5 it is 250, which leaves
        /// only classes 250 to 255 of the byte range. For example, zoom 10 labels classes 6 and up.
        /// </summary>
        int getMinPlaceClsPerZoom(int zoom) {
            if (zoom >= 16)
                return 250;
            if (zoom < 5)
                return 250;
            switch (zoom) {
                case 15:
                    return 0;
                case 14:
                    return 2;
                case 13:
                    return 3;
                case 12:
                    return 4;
                case 11:
                    return 5;
                case 10:
                    return 6;
                case 9:
                    return 8;
                case 8:
                    return 10;
                case 7:
                    return 12;
                case 6:
                    return 16;
                case 5:
                    return 99;
                default:
                    return 15;
            }
        }
        /// <summary>
        /// Changes the shared paint in place. Only class 10 is dashed; every other class clears the
        /// dash.
        /// </summary>
        void getPenPaint(char clsHigh, byte clsLow, int zoom, double dpi, ref SKPaint paint) {
            // Scale factor relative to 100 dpi. For example, dpi 200 gives 2, so classes 20 to 70
            // get a 2-pixel stroke and the class-10 dash is 10 on, 4 off.
            float dpiM = (float)(dpi / 100.0);
            float[] intervals = [5 * dpiM, 2 * dpiM];
            if (clsHigh == 'h') {
                switch (clsLow) {
                    case 10:                                // Motorway
                        paint.StrokeWidth = dpiM;
						paint.Color = SKColors.Green;
						paint.PathEffect = SKPathEffect.CreateDash(intervals, 0f);
                        break;
                    case 20:                                // Trunk
                    case 30:                                // Primary
                    case 40:                                // Secondary
                    case 50:                                // Tertiary
                    case 60:                                // Residential.Service
                    case 70:                                // Unclassfied
                        paint.StrokeWidth = dpiM * 1f;
						paint.Color = SKColor.Parse("c0c0c0");
						paint.PathEffect = null;
						break;
                    case 80:                                // Pedestrian
						paint.StrokeWidth = (float)(0.2 * dpiM * calcMajorRoadWidth(zoom, 1));
						paint.Color = SKColor.Parse("f0f0f0");
						paint.PathEffect = null;
						break;
                    case 90:                                // Service - Poor Access Type Roads
						paint.StrokeWidth = (float)(0.4 * dpiM * calcMajorRoadWidth(zoom, 1));
						paint.Color = SKColor.Parse("f0f0f0");
						paint.PathEffect = null;
						break;
                    case 100:                               // Residential
						paint.StrokeWidth = (float)(0.4 * dpiM * calcMajorRoadWidth(zoom, 1));
						paint.Color = SKColor.Parse("f0f0f0");
						paint.PathEffect = null;
						break;
                    case 110:                               // Track
						paint.StrokeWidth = (float) (0.75 * dpiM * calcMajorRoadWidth(zoom, 1));
						paint.Color = SKColor.Parse("ffffdd");
						paint.PathEffect = null;
						break;
                    case 120:                               // Secondary                                
						paint.StrokeWidth = dpiM * calcMajorRoadWidth(zoom, 1);
						paint.Color = SKColor.Parse("ffffdd");
						paint.PathEffect = null;
						break;
                    case 130:                               // Primary
						// For example, class 130 at zoom 14 calls calcMajorRoadWidth(14, 2), which
						// is 4 + 2^2 = 8, and the result is multiplied by dpiM.
						paint.StrokeWidth = dpiM * calcMajorRoadWidth(zoom, 2);
						paint.Color = SKColor.Parse("ffffbb");
						paint.PathEffect = null;
						break;
                    case 140:                               // Trunk
                    case 150:                               // Motorway
						paint.StrokeWidth = dpiM * calcMajorRoadWidth(zoom, 4);
						paint.Color = SKColor.Parse("ffccaa");
						paint.PathEffect = null;
						break;
                    default:
						paint.StrokeWidth = (float)(0.4 * dpiM * calcMajorRoadWidth(zoom, 1));
						paint.Color = SKColors.Gray;
						paint.PathEffect = null;
						break;
                }
            } else if (clsHigh == 's') {                                 // Place
				paint.StrokeWidth = dpiM * 2;
				paint.Color = SKColors.DarkRed;
				paint.PathEffect = null;
			} else {
				paint.StrokeWidth = 2;
				paint.Color = SKColors.Black;
				paint.PathEffect = null;
			}
        }

		/// <summary>
		/// Major road width grows with zoom. For example, at zoom 15 it is 4+3^2 = 13, and below
		/// that it is stepped: 3 at zoom 10, 4 at zoom 11.
		/// </summary>
		float calcMajorRoadWidth(int zoom, float minWidth) {
            // minWidth acts as a floor at every zoom. For example, zoom 7 with minWidth 4 returns
            // 4 rather than 1.
            if (zoom < 8)
                return Math.Max(1, minWidth);
            if (zoom < 10)
                return Math.Max(2, minWidth);
			if (zoom == 10)
				return Math.Max(3, minWidth);
			if (zoom < 12)
				return Math.Max(4, minWidth);
            // From zoom 12 up the width grows quadratically: zoom 12 gives 4, zoom 13 gives 5 and
            // zoom 14 gives 8.
            return Math.Max((float)(4 + Math.Pow(zoom - 12, 2)), minWidth);
		}
        /// <summary>
        /// Reads a length byte, then that many chars. bytesRed counts the length byte too, so a
        /// 4-char name gives 5, and callers use it to size the rest of the body.
        /// </summary>
        public string readName(BinaryReader reader, out int bytesRed) {
            int strLen = reader.ReadByte();
            char[] name = reader.ReadChars(strLen);
            bytesRed = strLen + 1;
            return new string(name);
        }
        /// <summary>
        /// Buffer version of the same format. Each byte becomes one char directly, and offset ends
        /// just past the name.
        /// </summary>
        public string readName(byte[] bb, ref int offset, out int bytesRed) {
            int strLen = bb[offset];
            offset++;
            char[] name = new char[strLen];
            for (int i = 0; i < strLen; i++)
                name[i] = (char)bb[offset + i];
            offset += strLen;
            bytesRed = strLen + 1;
            return new string(name);
        }
        /// <summary>
        /// Opening with FileShare.ReadWrite lets a file that is open for writing elsewhere still be
        /// read. ASCII encoding makes ReadChar consume one byte. The method returns null instead of
        /// throwing, and the caller closes the reader.
        /// </summary>
        public BinaryReader openTileReader(string path) {
            FileStream inp = null;
            if (!File.Exists(path))
                return null;
            try {
                inp = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            } catch (Exception) {
                return null;
            }
            if (inp == null)
                return null;
            return new BinaryReader(inp, Encoding.ASCII);
        }
        /// <summary>
        /// Lists absent tiles covering box. Big tiles are scanned first. While more than 6 are
        /// missing, the list is discarded, the range shrinks by one tile at both ends of the longer
        /// axis (both axes when equal), and the scan repeats. For example, 4 columns by 3 rows all
        /// missing gives 12; dropping the outer columns leaves 2 by 3 = 6 and the loop stops.
        /// </summary>
        public ArrayList getMissingTilesNear (LatLonBox box, double scale) {
            double tileSize;
            LatLon p;
            LatLon p2;
            string tilePath;
            MissingTile mTile;
            ArrayList mTiles = new ArrayList();
            tileSize = 3;
            p = getBigTileAt(box.min);
            p2 = getBigTileAt(box.max);

            while (true) {
                // If more than 6 big tiles, downsize to 1 or 2 tile search
                for (double lon = p.lon; lon <= p2.lon; lon += tileSize) {
                    for (double lat = p.lat; lat <= p2.lat; lat += tileSize) {
                        tilePath = getTilePath(tileSize, lat, lon);
                        if (!File.Exists(tilePath)) {
                            mTile = new MissingTile();
                            mTile.size = (float)tileSize;
                            mTile.lon = (float)lon;
                            mTile.lat = (float)lat;
                            mTile.localPath = tilePath;
                            mTiles.Add(mTile);
                        }
                    }
                }
                // The loop also ends once the range has shrunk past empty, because no tile is then
                // found missing.
                if (mTiles.Count <= 6)
                    break;
                mTiles.Clear();
                double lonWidth = p2.lon - p.lon;
                double latHeight = p2.lat - p.lat;
                if (lonWidth > latHeight) {
                    p.lon += tileSize;
                    p2.lon -= tileSize;
                } else if (latHeight > lonWidth) {
                    p.lat += tileSize;
                    p2.lat -= tileSize;
                } else {
                    p.lon += tileSize;
                    p.lat += tileSize;
                    p2.lon -= tileSize;
                    p2.lat -= tileSize;
                }
            }

            // Street tiles are appended without the 6-tile cap, using the same threshold as Draw.
            if (scale > m_smallTileScale) {
                tileSize = 0.3;
                p = getStreetTileAt(box.min);
                p2 = getStreetTileAt(box.max);
                for (double lon = p.lon; lon < p2.lon + tileSize / 2; lon += tileSize) {
                    for (double lat = p.lat; lat < p2.lat + tileSize / 2; lat += tileSize) {
                        tilePath = getTilePath(tileSize, lat, lon);
                        if (!File.Exists(tilePath)) {
                            mTile = new MissingTile();
                            mTile.size = (float)tileSize;
                            mTile.lon = (float)lon;
                            mTile.lat = (float)lat;
                            mTile.localPath = tilePath;
                            mTiles.Add(mTile);
                        }
                    }
                }
            }
            return mTiles;
        }
        /// <summary>
        /// Builds 't' + size in tenths + '_' + (lon+180) in tenths + '_' + (lat+90) in tenths, each
        /// rounded by adding 0.5. For example, size 3, lat 45 and lon 9 give t30_1890_1350.ovt, and
        /// size 0.3 gives the prefix t03. The offsets make every coordinate non-negative so the
        /// fixed-width fields hold.
        /// </summary>
        public string getTilePath(double size, double lat, double lon) {
            int sizeI = (int)(size * 10 + 0.5);
            int lonI = (int)((lon + 180) * 10 + 0.5);
            int latI = (int)((lat + 90) * 10 + 0.5);
            return Path.Combine(m_dir, "t" + sizeI.ToString("00") + "_" + lonI.ToString("0000") + "_" + latI.ToString("0000") + ".ovt");
        }
        /// <summary>
        /// Snaps down to the 0.3-degree grid, working in tenths. Adding 9000 keeps the value
        /// positive so int truncation rounds down. For example, lon 10.47 gives (int)9104.7 = 9104,
        /// /3 = 3034, and 3034*3 = 9102, which is 10.2.
        /// </summary>
        public static LatLon getStreetTileAt(LatLon pt) {
            LatLon res;
            res = new LatLon();
            int p = (int)(pt.lon * 10 + 9000) / 3;
            res.lon = (p * 3 - 9000) / 10.0;
            p = (int)(pt.lat * 10 + 9000) / 3;
            res.lat = (p * 3 - 9000) / 10.0;
            return res;
        }
        /// <summary>
        /// Snaps down to the 3-degree grid. The +900 offset makes truncation round down for
        /// negatives too. For example, -1.5 gives (int)898.5 = 898, /3 = 299, and 897 - 900 = -3.
        /// </summary>
        public static LatLon getBigTileAt(LatLon pt) {
            LatLon res;
            res = new LatLon();
            int p = (int)(pt.lon + 900) / 3;
            res.lon = p * 3 - 900.0;
            p = (int)(pt.lat + 900) / 3;
            res.lat = p * 3 - 900.0;
            return res;
        }
	}
    /// <summary>
    /// One absent tile: its size in degrees (3 or 0.3), the lon and lat of its south-west corner,
    /// and the cache path where the file is expected.
    /// </summary>
    public class MissingTile {
        public float size;
        public float lon;
        public float lat;
        public string localPath;
    }
}
