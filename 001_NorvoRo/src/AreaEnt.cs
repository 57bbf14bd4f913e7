using SkiaSharp;
using System.Collections;
using System.Globalization;

namespace NorvoRo
{
    /// <summary>
    /// An area ('G') of closed rings, outer ring first. Binary form: one record per ring (type,
    /// length 9 + 8 per vertex, fid, x = lon * 1e7, y = lat * 1e7 per vertex), typed 'g' for every
    /// ring but the last, which is 'G'. String form: "G&lt;fid&gt;:lat lon,lat lon,...;lat lon,...".
    /// </summary>
    public class AreaEnt : Ent
    {
        private ArrayList m_rings = new ArrayList();   // LatLon[] per ring

        /// <summary>
        /// Reads ring records from the reader's position through the closing 'G' record.
        /// </summary>
        public AreaEnt(BinaryReader r)
        {
            char type;
            do
            {
                type = (char)r.ReadByte();
                int k = (r.ReadInt32() - 9) / 8;
                ftrId = r.ReadInt32();
                LatLon[] ring = new LatLon[k];
                for (int i = 0; i < k; ++i)
                {
                    int x = r.ReadInt32();
                    ring[i] = new LatLon(r.ReadInt32() / 1e7, x / 1e7);
                }
                m_rings.Add(ring);
            } while (type != 'G');
        }

        public AreaEnt(string stringForm)
        {
            int i = stringForm.IndexOf(':');
            ftrId = Tools.atoi(stringForm.Substring(1, i - 1));
            foreach (string r in stringForm.Substring(i + 1).Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pts = r.Split(',');
                LatLon[] ring = new LatLon[pts.Length];
                for (int j = 0; j < pts.Length; ++j)
                {
                    string[] ll = pts[j].Split(' ');
                    ring[j] = new LatLon(Tools.atof(ll[0]), Tools.atof(ll[1]));
                }
                m_rings.Add(ring);
            }
        }

        /// <summary>
        /// Area in square metres.
        /// </summary>
        public double GetArea()
        {
            return Geom.getArea(m_rings);
        }

        /// <summary>
        /// Length of all rings in metres.
        /// </summary>
        public double GetPerimeter()
        {
            double l = 0;
            foreach (LatLon[] ring in m_rings)
                l += Geom.getDistance(ring);
            return l;
        }

        public char entType { get { return 'G'; } }

        public int ftrId { get; set; }

        public LatLonBox getExtents()
        {
            LatLonBox box = new LatLonBox();
            foreach (LatLon[] ring in m_rings)
                foreach (LatLon pt in ring)
                    box.Include(pt);
            return box;
        }

        public string getJson()
        {
            string json = "[";
            for (int i = 0; i < m_rings.Count; ++i)
            {
                LatLon[] ring = (LatLon[])m_rings[i];
                json += (i > 0 ? ",[" : "[");
                for (int j = 0; j < ring.Length; ++j)
                    json += (j > 0 ? "," : "") + ring[j].getJson();
                json += "]";
            }
            return json + "]";
        }

        public string getStringForm()
        {
            string s = "G" + ftrId.ToString() + ":";
            for (int i = 0; i < m_rings.Count; ++i)
            {
                LatLon[] ring = (LatLon[])m_rings[i];
                if (i > 0)
                    s += ";";
                for (int j = 0; j < ring.Length; ++j)
                {
                    if (j > 0)
                        s += ",";
                    s += (Tools.d2i(ring[j].lat) / 1e7).ToString("0.0000000", CultureInfo.InvariantCulture)
                        + " " + (Tools.d2i(ring[j].lon) / 1e7).ToString("0.0000000", CultureInfo.InvariantCulture);
                }
            }
            return s;
        }

        public byte[] getBinaryForm()
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            for (int i = 0; i < m_rings.Count; ++i)
            {
                LatLon[] ring = (LatLon[])m_rings[i];
                w.Write((byte)(i < m_rings.Count - 1 ? 'g' : 'G'));
                w.Write(9 + 8 * ring.Length);
                w.Write(ftrId);
                foreach (LatLon pt in ring)
                {
                    w.Write(Tools.d2i(pt.lon));
                    w.Write(Tools.d2i(pt.lat));
                }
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
            path.FillType = SKPathFillType.EvenOdd;
            SKPoint p = new SKPoint();
            foreach (LatLon[] ring in m_rings)
            {
                for (int i = 0; i < ring.Length; ++i)
                {
                    view.scale(Tools.d2i(ring[i].lon), Tools.d2i(ring[i].lat), ref p);
                    if (i == 0)
                        path.MoveTo(p);
                    else
                        path.LineTo(p);
                }
            }
            canvas.DrawPath(path, view.getPathHightlighter());
        }
    }
}
