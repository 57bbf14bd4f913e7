using SkiaSharp;
using System.Collections;
using System.Globalization;

namespace NorvoRo
{
    /// <summary>
    /// A polyline ('P'). Binary record: 'P', length 9 + 8 per vertex, fid, then x = lon * 1e7,
    /// y = lat * 1e7 per vertex. String form: "P&lt;fid&gt;:lat lon,lat lon,...".
    /// </summary>
    public class PolyEnt : Ent
    {
        private LatLon[] m_pts;

        public PolyEnt(ArrayList pts, int fid)
        {
            SetPoints(pts);
            ftrId = fid;
        }

        public PolyEnt(LatLon[] pts, int fid)
        {
            m_pts = pts;
            ftrId = fid;
        }

        public PolyEnt(BinaryReader r)
        {
            char type;
            int fid;
            m_pts = readRecord(r, out type, out fid);
            ftrId = fid;
        }

        public PolyEnt(string stringForm)
        {
            int i = stringForm.IndexOf(':');
            ftrId = Tools.atoi(stringForm.Substring(1, i - 1));
            m_pts = parsePoints(stringForm.Substring(i + 1));
        }

        /// <summary>
        /// Length in metres.
        /// </summary>
        public double GetLength()
        {
            return Geom.getDistance(m_pts);
        }

        /// <summary>
        /// Replaces the vertices with a copy of the LatLon list.
        /// </summary>
        public void SetPoints(ArrayList pts)
        {
            m_pts = (LatLon[])pts.ToArray(typeof(LatLon));
        }

        public char entType { get { return 'P'; } }

        public int ftrId { get; set; }

        public LatLonBox getExtents()
        {
            LatLonBox box = new LatLonBox();
            foreach (LatLon pt in m_pts)
                box.Include(pt);
            return box;
        }

        public string getJson()
        {
            return pointsJson(m_pts);
        }

        public string getStringForm()
        {
            return "P" + ftrId.ToString() + ":" + formatPoints(m_pts);
        }

        public byte[] getBinaryForm()
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            writeRecord(w, 'P', ftrId, m_pts);
            w.Close();
            return m.ToArray();
        }

        public LatLon getRepresentativePoint()
        {
            return getExtents().Centroid;
        }

        public bool overlaps(LatLonBox rect)
        {
            return extentsOverlap(getExtents(), rect);
        }

        public void highlight(MapView? view, SKCanvas? canvas)
        {
            if (view == null || canvas == null)
                return;
            SKPath path = new SKPath();
            addToPath(path, view, m_pts);
            canvas.DrawPath(path, view.getPathHightlighter());
        }

        //
        // The vertex lists lines and area rings share
        //

        /// <summary>
        /// Reads the vertices of the record at the reader's position, with its type and fid.
        /// </summary>
        internal static LatLon[] readRecord(BinaryReader r, out char type, out int fid)
        {
            type = (char)r.ReadByte();
            int k = (r.ReadInt32() - 9) / 8;
            fid = r.ReadInt32();
            LatLon[] pts = new LatLon[k];
            for (int i = 0; i < k; ++i)
            {
                int x = r.ReadInt32();
                pts[i] = new LatLon(r.ReadInt32() / 1e7, x / 1e7);
            }
            return pts;
        }

        internal static void writeRecord(BinaryWriter w, char type, int fid, LatLon[] pts)
        {
            w.Write((byte)type);
            w.Write(9 + 8 * pts.Length);
            w.Write(fid);
            foreach (LatLon pt in pts)
            {
                w.Write(Tools.d2i(pt.lon));
                w.Write(Tools.d2i(pt.lat));
            }
        }

        /// <summary>
        /// "lat lon,lat lon,..." on the 1e-7 degree grid of the binary form, so that parsing it
        /// back gives the same record.
        /// </summary>
        internal static string formatPoints(LatLon[] pts)
        {
            string s = "";
            for (int i = 0; i < pts.Length; ++i)
            {
                if (i > 0)
                    s += ",";
                s += (Tools.d2i(pts[i].lat) / 1e7).ToString("0.0000000", CultureInfo.InvariantCulture)
                    + " " + (Tools.d2i(pts[i].lon) / 1e7).ToString("0.0000000", CultureInfo.InvariantCulture);
            }
            return s;
        }

        internal static LatLon[] parsePoints(string s)
        {
            string[] pts = s.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            LatLon[] result = new LatLon[pts.Length];
            for (int j = 0; j < pts.Length; ++j)
            {
                string[] ll = pts[j].Split(' ');
                result[j] = new LatLon(Tools.atof(ll[0]), Tools.atof(ll[1]));
            }
            return result;
        }

        internal static string pointsJson(LatLon[] pts)
        {
            string json = "[";
            for (int i = 0; i < pts.Length; ++i)
            {
                if (i > 0)
                    json += ",";
                json += pts[i].getJson();
            }
            return json + "]";
        }

        /// <summary>
        /// True when the boxes share any point; unlike LatLonBox.Overlaps, a box of no width (a
        /// north-south line) can overlap.
        /// </summary>
        internal static bool extentsOverlap(LatLonBox box, LatLonBox rect)
        {
            return box.max.lat >= rect.min.lat && box.min.lat <= rect.max.lat && box.max.lon >= rect.min.lon && box.min.lon <= rect.max.lon;
        }

        internal static void addToPath(SKPath path, MapView view, LatLon[] pts)
        {
            SKPoint p = new SKPoint();
            for (int i = 0; i < pts.Length; ++i)
            {
                view.scale(Tools.d2i(pts[i].lon), Tools.d2i(pts[i].lat), ref p);
                if (i == 0)
                    path.MoveTo(p);
                else
                    path.LineTo(p);
            }
        }
    }
}
