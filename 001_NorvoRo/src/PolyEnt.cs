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
            r.ReadByte();
            int k = (r.ReadInt32() - 9) / 8;
            ftrId = r.ReadInt32();
            m_pts = new LatLon[k];
            for (int i = 0; i < k; ++i)
            {
                int x = r.ReadInt32();
                m_pts[i] = new LatLon(r.ReadInt32() / 1e7, x / 1e7);
            }
        }

        public PolyEnt(string stringForm)
        {
            int i = stringForm.IndexOf(':');
            ftrId = Tools.atoi(stringForm.Substring(1, i - 1));
            string[] pts = stringForm.Substring(i + 1).Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            m_pts = new LatLon[pts.Length];
            for (int j = 0; j < pts.Length; ++j)
            {
                string[] ll = pts[j].Split(' ');
                m_pts[j] = new LatLon(Tools.atof(ll[0]), Tools.atof(ll[1]));
            }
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
            string json = "[";
            for (int i = 0; i < m_pts.Length; ++i)
            {
                if (i > 0)
                    json += ",";
                json += m_pts[i].getJson();
            }
            return json + "]";
        }

        public string getStringForm()
        {
            string s = "P" + ftrId.ToString() + ":";
            for (int i = 0; i < m_pts.Length; ++i)
            {
                if (i > 0)
                    s += ",";
                s += (Tools.d2i(m_pts[i].lat) / 1e7).ToString("0.0000000", CultureInfo.InvariantCulture)
                    + " " + (Tools.d2i(m_pts[i].lon) / 1e7).ToString("0.0000000", CultureInfo.InvariantCulture);
            }
            return s;
        }

        public byte[] getBinaryForm()
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write((byte)'P');
            w.Write(9 + 8 * m_pts.Length);
            w.Write(ftrId);
            foreach (LatLon pt in m_pts)
            {
                w.Write(Tools.d2i(pt.lon));
                w.Write(Tools.d2i(pt.lat));
            }
            w.Close();
            return m.ToArray();
        }

        public LatLon getRepresentativePoint()
        {
            return getExtents().Centroid;
        }

        public bool overlaps(LatLonBox rect)
        {
            LatLonBox box = getExtents();
            return box.max.lat >= rect.min.lat && box.min.lat <= rect.max.lat && box.max.lon >= rect.min.lon && box.min.lon <= rect.max.lon;
        }

        public void highlight(MapView? view, SKCanvas? canvas)
        {
            if (view == null || canvas == null)
                return;
            SKPath path = new SKPath();
            SKPoint p = new SKPoint();
            for (int i = 0; i < m_pts.Length; ++i)
            {
                view.scale(Tools.d2i(m_pts[i].lon), Tools.d2i(m_pts[i].lat), ref p);
                if (i == 0)
                    path.MoveTo(p);
                else
                    path.LineTo(p);
            }
            canvas.DrawPath(path, view.getPathHightlighter());
        }
    }
}
