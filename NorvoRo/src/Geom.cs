using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NorvoRo
{
	public class Geom
	{
		public const double metersPerLat = 111228.92004682551;  // number of meters in 1 degree latitude 
		public const double metersPerFoot = 0.3048;// number of meters in 1 foot
		public const double metersPerMile = 1609.34;// number of meters in 1 mile
		public const double sqmPerSqft = 0.092903; // sq meters per sq foot
		public const double sqmPerAcre = 4046.86; // sq meters per acre
		public const double sqmPerSqmi = 2.59E+6; // sq meters per sq mile
		public const double sqmPerHec = 10000;// sq meters per hectare
		public const double sqmPerSqyd = 0.836127; // sq meters per yard
		public const double sqmPerSqkm = 1000000; // sq meters per sq kilometer


		public static WPoint ZtpToW(int Zoom, int tileX, int tileY, int px, int py)
		{// convert zoom,tile coords (plus pixels within the tile) to world coords
			WPoint wpt;
			// Example: zoom 2, tile 1, px 128 gives (256 + 128) / 4 = 96.
			wpt.x = (tileX * 256 + px) / Math.Pow(2, Zoom);
			wpt.y = (tileY * 256 + py) / Math.Pow(2, Zoom);
			return wpt;
		}

		
		const double c_centerX = 128.0;// center of the world coords
		const double c_centerY = 128.0;
		const double c_k = 256.0 / 360.0;// convert a lon to an x coord and a lat to an y coord, relative to center
		const double c_k2 = -256.0 / (2.0 * Math.PI);

		public static LatLon WToLL(WPoint wpt)// convert a world point to lat/long
		{
			LatLon llpt;
			llpt.lon = (wpt.x - c_centerX) / c_k;
			double lat = (wpt.y - c_centerY) / c_k2;
			llpt.lat = rad2deg((2.0 * Math.Atan(Math.Exp(lat)) - Math.PI / 2.0));
			return llpt;
		}
		
		public static WPoint LLToW(LatLon llpt)// convert a lat/long to a world point
		{
			WPoint wpt;
			// At zoom 0 the world spans 0 to 256: lon -180 gives 0 and lon 180 gives 256.
			wpt.x = c_centerX + llpt.lon * c_k;
			// The log term goes infinite at ±90, so latitude is clamped to ±85.
			if (llpt.lat > 85)
				llpt.lat = 85;// due to mercator proj, it's invalid to extend lat past "top of world" also, avoid infinites!
			if (llpt.lat < -85)
				llpt.lat = -85;
			double lat = Math.Sin(deg2rad(llpt.lat));
			// Y falls as latitude rises because c_k2 is negative. Lat 0 gives 128 and lat 85 gives
			// about 0.4.
			wpt.y = c_centerY + .5 * Math.Log((1 + lat) / (1 - lat)) * c_k2;
			return wpt;
		}

		// convert world coords to zoomed tiled coords,out: suitable for combining with knowledge of which tile is visible on LHS
		// and also combining with local screen offset, so to allow rendering with sliding individual tiles of data.
		
		public static bool WToZtp(WPoint wpt, int Zoom, out int TileX, out int TileY, out SPoint spt)
		{
			double dtmp;

			// This reverses ZtpToW. For x = 96 at zoom 2 this gives 1.5, so tile 1, pixel 128. The
			// int casts truncate toward zero, so -0.5 lands in tile 0, not -1.
			dtmp = wpt.x * Math.Pow(2, Zoom) / 256;
			TileX = (int)(dtmp);
			int x = (int)((dtmp - TileX) * 256);
			dtmp = wpt.y * Math.Pow(2, Zoom) / 256;
			TileY = (int)dtmp;
			int y = (int)((dtmp - TileY) * 256);
			spt = new SPoint(x, y);
			return true;
		}

		public static double deg2rad(double deg)
		{
			return (deg * Math.PI / 180.0);
		}
		public static double rad2deg(double rad)
		{
			return (rad * 180.0 / Math.PI);
		}

		public static int quickDistanceToLine(int x, int y, int x1, int y1, int x2, int y2, bool checkside)
		{// check distance from pt (w/in 2 pixel uncertainly but typically more) 
			return quickDistanceToLine(x, y, x1, y1, x2, y2, checkside, null);
		}
		
		public static int quickDistanceToLine(int x, int y, int x1, int y1, int x2, int y2, bool checkside, SPoint rtnPt)
		{// check distance from pt (w/in 2 pixel uncertainlity but typically more) to a line segment, and the nearest point to pt on the
		 // line segment.
			int dx, dy;
			// Sentinel meaning "not near". It is returned for a zero-length segment, for a point
			// beyond the segment's span on its longer axis, and for the rejected side.
			int dist = 999999999;
			double f, x0, y0, offset;
			dx = x2 - x1;
			dy = y2 - y1;
			if (dx == 0 && dy == 0)
				return dist;//	probably very bad data...
			if (Math.Abs(dx) > Math.Abs(dy))
			{// nearest point is x vs y
				if ((x < x2) && (x < x1))
					return dist;
				if ((x > x2) && (x > x1))
					return dist;
				f = (double)dy / (double)dx;//	slope of line
				y0 = y1 + f * (x - x1);
				// Offset is measured along the shorter axis, not perpendicular. On a 45 degree
				// segment it reads about 1.41 times the true distance.
				offset = y - y0;
				// The rejected side follows the segment's direction, so swapping the endpoints
				// flips it.
				if (checkside == true)
				{// make sure point is on right side of line
					if ((x2 > x1) && (offset > 0))
						return dist;
					if ((x2 < x1) && (offset < 0))
						return dist;
				}
				if (rtnPt != null)
				{
					rtnPt.x = x;
					rtnPt.y = (int)y0;
				}
			}
			else
			{// nearest point is y
				if ((y < y1) && (y < y2))
					return dist;
				if ((y > y1) && (y > y2))
					return dist;
				f = (double)dx / (double)dy;//	slope of line
				x0 = x1 + f * (y - y1);
				offset = x - x0;
				if (checkside == true)
				{// make sure point is on right side of line
					if ((y2 > y1) && (offset < 0))
						return dist;
					if ((y2 < y1) && (offset > 0))
						return dist;
				}
				if (rtnPt != null)
				{
					rtnPt.x = (int)x0;
					rtnPt.y = y;
				}
			}
			// Endpoint distances can only lower the result, and rtnPt then moves to that endpoint.
			// SPoint is a class, so the caller sees these writes.
			offset = Math.Abs(offset);//	final check is to make sure close to endpoints of line and return that dist (ex, name displays)
			double d = Geom.GetDistance(x, y, x1, y1);
			if (d < offset)
			{
				offset = d;
				if (rtnPt != null)
				{
					rtnPt.x = x1;
					rtnPt.y = y1;
				}
			}
			d = Geom.GetDistance(x, y, x2, y2);
			if (d < offset)
			{
				offset = d;
				if (rtnPt != null)
				{
					rtnPt.x = x2;
					rtnPt.y = y2;
				}
			}
			return (int)offset;
		}
		public static int GetDistance(int x, int y, int x2, int y2)
		{
			// Truncates toward zero: (0,0) to (1,1) gives 1.
			return (int)Math.Sqrt(Math.Pow(x2 - x, 2.0) + Math.Pow(y2 - y, 2.0));//pythagorean theorem...
		}

		public static bool IsPointInRing(SPoint pt,SPoint[] pts)
		{
			return IsPointInRing(pt.x, pt.y, pts);
		}
		// the ring is assumed to be closed (it's not explicitly checked)
		public static bool IsPointInRing(int x, int y, SPoint[] pts)
		{// if pt is part of ring, return true. otherwise, return false

			int[] minmax = Geom.SliceArea(pts, x);
			// Bounds are inclusive, so a point on the border counts as inside. A null ring, or one
			// with fewer than two points, yields no pairs and false.
			for (int i = 0; i < minmax.Length - 1; i += 2)
			{
				if (y >= minmax[i] && y <= minmax[i + 1])
					return true;
			}
			return false;
		}

		// creates a set of min,max,min,max vertical pairs that are part of the area defined by point array.
		// use this to determine if a pt is within an area
		public static int[] SliceArea(SPoint[] pts, int x)
		{
			ArrayList al = new ArrayList();
			int x1, y1, x2, y2, xtmp;
			if (pts != null)
			{
				int c = pts.Length;
				if (c >= 2)
				{
					// The ring is taken as closed, with its last point repeating the first, so
					// pts[c - 2] is the vertex before pts[0]. The first edge examined runs from
					// pts[0] to pts[1].
					x1 = pts[c - 2].x;
					y1 = pts[c - 2].y;
					x2 = pts[0].x;
					y2 = pts[0].y;
					for (int i = 1; i < c; i++)
					{
						xtmp = x1;
						x1 = x2;
						y1 = y2;
						x2 = pts[i].x;
						y2 = pts[i].y;
						// A vertical edge adds no crossing. Restoring x1 keeps xtmp as the vertex
						// before the vertical run, for the turn test below.
						if (x1 == x2) { x1 = xtmp; continue; }// don't care
						// A crossing at a vertex counts only on the edge leaving it, because the
						// half-open test below never includes an edge's far end. Where both
						// neighbours lie on the same side, the vertex is a turn rather than a
						// crossing, so it is skipped and the list keeps an even count.
						if ((x == x1) && ((xtmp > x1 && x2 > x1) || (xtmp < x1 && x2 < x1)))
							continue;// to avoid duble counting
						if ((x >= x1 && x < x2) || (x <= x1 && x > x2))
						{// reasonable double precision needed here otherwise have to introduce $%@#$% epsilon
							double inter = (double)(y2 - y1) / (double)(x2 - x1);// slope of line
							al.Add((int)(y1 + inter * (x - x1)));
						}
					}
					// Sorted ascending, consecutive values pair up as inside spans. Example: the
					// square (0,0),(10,0),(10,10),(0,10),(0,0) at x = 5 gives [0, 10].
					al.Sort();
				}
			}
			int[] to = new int[al.Count];
			al.CopyTo(to);
			return to;
		}

		public static LatLon getPointAtBearing(LatLon center, double bearingDeg, double radiusMeters)
		{// approximate a point at a bearing and radius away.  Not good for really large distances,
			// pole cases, or 180 cases...
			double cosdlat = Math.Cos(Geom.deg2rad(center.lat));
			double dlat = Geom.m2dlat(radiusMeters);
			double dlon = Geom.m2dlon(radiusMeters, center.lat);// this is the key approx...
			// A bearing of 0 moves only in latitude; 90 moves only in longitude.
			double rad = Geom.deg2rad(bearingDeg);// to radians, with 0=north, 90=east.
			double lon = center.lon + Math.Sin(rad) * dlon;
			LatLon pt = new LatLon(center.lat + Math.Cos(rad) * dlat, lon);
			return pt;
		}

		public static double dlat2m(double dlat)
		{// degress of latitude to meters
			return (dlat * metersPerLat);
		}
		public static double dlon2m(double dlon, double avglat)
		{// with helper
			// Equirectangular scale: at latitude 60 the cosine is 0.5, so one degree of longitude
			// is about 55,614 m. m2dlon divides by the same factor and grows without bound toward
			// the poles.
			return (dlon * metersPerLat * Math.Cos(deg2rad(avglat)));
		}
		public static double m2dlon(double m, double avglatDeg)
		{
			return (m / (metersPerLat * Math.Cos(deg2rad(avglatDeg))));
		}
		public static double m2dlat(double m)
		{
			return (m / metersPerLat);
		}

		public static double getDistance(LatLon[] path)
		{// length computed as: sum of distances between adjacent pts, in meters, assume adjacent pts are "close"
			if (path.Length == 0)
				return 0;
			double minlat = path[0].lat;
			double maxlat = minlat;
			for (int i = 1; i < path.Length; i++)
			{
				if (path[i].lat > maxlat)
					maxlat = path[i].lat;
				if (path[i].lat < minlat)
					minlat = path[i].lat;
			}
			// One scale latitude, the midpoint of the whole path's range, serves every segment. An
			// empty path or a single point gives 0.
			double avglat = (minlat + maxlat) / 2;
			double dlon2;
			double dlat2;
			double dist = 0.0;
			for (int i = 1; i < path.Length; i++)
			{
				dlon2 = dlon2m(path[i].lon - path[i - 1].lon, avglat);
				dlat2 = dlat2m(path[i].lat - path[i - 1].lat);
				dist += Math.Sqrt(dlon2 * dlon2 + dlat2 * dlat2);
			}
			return dist;
		}
		public static double getDistance(double lat1, double lon1, double lat2, double lon2)
		{// distance between two pts, in meters, assume pts are "close"
			double avglat = (lat1 + lat2) / 2;
			double dlon2 = dlon2m(lon2 - lon1, avglat);
			double dlat2 = dlat2m(lat2 - lat1);
			return Math.Sqrt(dlon2 * dlon2 + dlat2 * dlat2);
		}

		public static string getLength(Ent e, string units)
		{
			double l = 0;
			// Only 'P' and 'G' entities have a length; any other type prints 0.
			if (e.entType == 'P')
			{
				l = ((PolyEnt)e).GetLength();
				l = convertDistanceFromMeters(l, units);
			}
			if (e.entType == 'G')
			{
				l = ((AreaEnt)e).GetPerimeter();
				l = convertDistanceFromMeters(l, units);
			}
			// Formatting matches exact lowercase strings only, unlike the case-insensitive
			// prefixes used in the conversion.
			if (units == "mi" || units == "km")
				return l.ToString("0.000");

			return l.ToString("0.0");// meters, feet
		}

		public static double convertDistanceFromMeters(double meters, string units)
		{
			if (units == null)
				return meters;
			units = units.ToUpper();
			// These are prefix tests, so "ft" and "feet" both match. Anything unmatched, including
			// "m", stays in meters.
			if (units.StartsWith("F"))
				return meters / metersPerFoot;
			if (units.StartsWith("MI"))
				return meters / metersPerMile;
			if (units.StartsWith("K"))
				return meters / 1000.0;
			// default, meters
			return meters;
		}

		public static string getArea(Ent e, string units)
		{
			double a = 0;
			if (e.entType == 'G')
			{
				a = ((AreaEnt)e).GetArea();
				a = convertAreaFromSqm(a, units);
			}
			if (units == "sqft")
				return a.ToString("0.0");
			if (units == "sqmi" || units == "sqkm")
				return a.ToString("0.000");
			if (units == "ac" || units == "ha")
				return a.ToString("0.00");

			return a.ToString("0.0");// meters
		}

		public static double convertAreaFromSqm(double sqm, string units)
		{
			if (units == null)
				return sqm;
			units = units.ToUpper();
			// AC, HA and HEC are prefixes; the others must match the whole upper-cased string.
			// Unmatched units stay in square meters.
			if (units.StartsWith("AC"))
				return sqm / sqmPerAcre;
			if (units.StartsWith("HA") || units.StartsWith("HEC"))
				return sqm / sqmPerHec;
			if (units == "SQKM")
				return sqm / sqmPerSqkm;
			if (units == "SQMI")
				return sqm / sqmPerSqmi;
			if (units == "SQFT")
				return sqm / sqmPerSqft;
			// default, sq meters
			return sqm;
		}

		public static double getArea(ArrayList rings)
		{// area of the rings, in sq meters
			if (rings.Count == 0)
				return 0;
			// The scale latitude and ymin come from the outer ring alone, which must hold at least
			// one point.
			LatLon[] outerRing = (LatLon[])rings[0];
			double minlat = outerRing[0].lat;
			double maxlat = minlat;
			for (int i = 1; i < outerRing.Length; i++)
			{
				if (outerRing[i].lat > maxlat)
					maxlat = outerRing[i].lat;
				if (outerRing[i].lat < minlat)
					minlat = outerRing[i].lat;
			}
			double ymin = minlat;
			double avglat = (minlat + maxlat) / 2;
			double area = 0;
			// usually if has all the required areas, should be closed already so no need to add minlat pt at end
			foreach (LatLon[] ring in rings)
			{
				for (int i = 1; i < ring.Length; i++)
				{
					// Trapezoid sum: each edge's east-west run times its mean latitude above ymin.
					// For a closed ring the ymin shift cancels. The sign follows winding, so an
					// inner ring reduces the total only when it is wound opposite to the outer
					// ring.
					area += dlon2m(ring[i].lon - ring[i - 1].lon, avglat)
						* dlat2m((ring[i].lat + ring[i - 1].lat) / 2 - ymin);
				}
			}
			return Math.Abs(area);
		}
	}

	public struct WPoint
	{
		public double x;// world point
		public double y;
		public WPoint(double X, double Y) { x = X; y = Y; }
	}

	public struct LatLon
	{// lat/lon
		public double lat;
		public double lon;
		public LatLon(double Lat, double Lon) { lat = Lat; lon = Lon; }
		public bool isEmpty()
		{
			// (0,0) is the unset marker, so a real point at that position also reads as empty.
			if (lat == 0.0 && lon == 0.0)
				return true;
			return false;
		}
		public string getJson()
		{
			return "{" + "\"lat\":" + this.lat.ToString("0.0000000")
				+ "," + "\"lon\":" + this.lon.ToString("0.0000000") + "}";
		}
		public override bool Equals(object obj)
		{
			LatLon o = (LatLon)obj;
			if (o.lat == this.lat && o.lon == this.lon)
				return true;
			return false;
		}
	}
	public struct LatLonBox
	{ // bounding box, in lat/lon coordinates
		public LatLon min;
		public LatLon max;
		public double Width { get { return (max.lon - min.lon); } }
		public double Height { get { return (max.lat - min.lat); } }
		public LatLon Centroid { get { return new LatLon((min.lat + max.lat) / 2.0, (min.lon + max.lon) / 2.0); } }
		public bool IsEmpty()
		{
			if (min.lon == 0 && max.lon == 0 && min.lat == 0 && max.lat == 0)
				return true;
			return false;
		}
		public LatLonBox(LatLon Min, LatLon Max) { min = Min; max = Max; }
		public LatLonBox(double minLat, double minLon, double maxLat, double maxLon)
		{ min = new LatLon(minLat, minLon); max = new LatLon(maxLat, maxLon); }
		public LatLonBox(double minLat, double minLon, double size)
		{ min = new LatLon(minLat, minLon); max = new LatLon(minLat + size, minLon + size); }
		public LatLonBox(double lat, double lon, int zoom)
		{// approximation, center lat/lon, and zoom level
			if (zoom > 19)
				zoom = 19;
			double sq = 1.0;
			double pixels = 400;
			// Treats 400 pixels as 400 feet at zoom 19, doubling for each level below. It then
			// converts feet to miles by 5280 and miles to degrees by 69. Zoom 19 gives a half-size
			// near 0.0011 degrees, used for both lat and lon.
			double size = (sq * Math.Pow(2, (19 - zoom)) * pixels / 5280.0) / 69.0;
			min.lat = lat - size; min.lon = lon - size;
			max.lat = lat + size; max.lon = lon + size;
		}
		public void ApplyMinWidth(double width)
		{// use this so can show labels and things like that
			if (this.Width < width)
			{// insure width heigh at widths, keep centroid constant
				// Only longitude changes, and the center stays put.
				LatLon mid = this.Centroid;
				min.lon = mid.lon - width / 2;
				max.lon = mid.lon + width / 2;
			}
		}
		public void ApplyMinHeight(double height)
		{// use this so can show labels and things like that
			if (this.Height < height)
			{// insure width heigh at widths, keep centroid constant
				LatLon mid = this.Centroid;
				min.lat = mid.lat - height / 2;
				max.lat = mid.lat + height / 2;
			}
		}
		public bool Contains(LatLon pt)
		{
			return ((pt.lat >= min.lat) && (pt.lat <= max.lat) && (pt.lon >= min.lon) && (pt.lon <= max.lon));
		}
		public bool CompletelyContains(LatLonBox box)
		{// true if the border of box lies within this
			// A zero-width box never contains or overlaps anything, so an unset box never matches.
			return (Width != 0 && Contains(box.min) && Contains(box.max));
		}
		public bool Overlaps(LatLonBox box)
		{// true if any part of either box overlaps into the other

			return (Width != 0 && box.Width != 0 && box.max.lat >= min.lat && box.min.lat <= max.lat && box.max.lon >= min.lon && box.min.lon <= max.lon);
		}
		public LatLonBox Expand(double fraction)
		{
			// The fraction applies on each side, so 0.1 widens the total by 20 percent.
			double w = this.Width;
			double h = this.Height;
			double minlat = min.lat - h * fraction;
			double minlon = min.lon - (w * fraction);
			double maxlat = max.lat + h * fraction;
			double maxlon = max.lon + (w * fraction);
			return new LatLonBox(minlat, minlon, maxlat, maxlon);
		}
		public void Include(LatLon pt)
		{// enlarge this box to include this pt (as necessary)
			// The box counts as unset when both longitudes are 0, so the first point replaces it.
			// A real box whose longitudes are both exactly 0 is also reset.
			if (min.lon == 0 && max.lon == 0)
			{// initialize
				min = pt;
				max = pt;
				return;
			}
			if (pt.lat < min.lat) min.lat = pt.lat;//OK...
			if (pt.lat > max.lat) max.lat = pt.lat;//OK...
			if (pt.lon < min.lon) min.lon = pt.lon;//OK...
			if (pt.lon > max.lon) max.lon = pt.lon;//OK...
		}
		public void Include(double lat, double lon)
		{// enlarge this box to include this pt (as necessary)
			if (min.lon == 0 && max.lon == 0)
			{// initialize
				min = new LatLon(lat, lon);
				max = new LatLon(lat, lon);
				return;
			}
			if (lat < min.lat) min.lat = lat;//OK...
			if (lat > max.lat) max.lat = lat;//OK...
			if (lon < min.lon) min.lon = lon;//OK...
			if (lon > max.lon) max.lon = lon;//OK...
		}
		public void Include(LatLonBox box)
		{// enlarge this box to include this box (as necessary)
			if (min.lon == 0 && max.lon == 0)
			{// initialize
				min = box.min;
				max = box.max;
				return;
			}
			if (box.min.lat < min.lat) min.lat = box.min.lat;//OK...
			if (box.max.lat > max.lat) max.lat = box.max.lat;//OK...
			if (box.min.lon < min.lon) min.lon = box.min.lon;//OK...
			if (box.max.lon > max.lon) max.lon = box.max.lon;//OK...
		}
		public string getJson()
		{
			return "{"
				+ "\"min\":" + this.min.getJson()
				+ ",\"max\":" + this.max.getJson()
				+ "}";
		}
	}
	public class SPoint
	{// a (x,y) pair representing one map pixel position, typically up to 4000 away from something else
		public int x;
		public int y;
		public SPoint(int X, int Y) { x = X; y = Y; }
	}
}
