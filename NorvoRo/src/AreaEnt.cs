using SkiaSharp;
using System.Collections;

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
                int fid;
                m_rings.Add(PolyEnt.readRecord(r, out type, out fid));
                ftrId = fid;
            } while (type != 'G');
        }

        public AreaEnt(string stringForm)
        {
            int i = stringForm.IndexOf(':');
            ftrId = Tools.atoi(stringForm.Substring(1, i - 1));
            foreach (string r in stringForm.Substring(i + 1).Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                m_rings.Add(PolyEnt.parsePoints(r));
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
                json += (i > 0 ? "," : "") + PolyEnt.pointsJson((LatLon[])m_rings[i]);
            return json + "]";
        }

        public string getStringForm()
        {
            string s = "G" + ftrId.ToString() + ":";
            for (int i = 0; i < m_rings.Count; ++i)
                s += (i > 0 ? ";" : "") + PolyEnt.formatPoints((LatLon[])m_rings[i]);
            return s;
        }

        public byte[] getBinaryForm()
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            for (int i = 0; i < m_rings.Count; ++i)
                PolyEnt.writeRecord(w, i < m_rings.Count - 1 ? 'g' : 'G', ftrId, (LatLon[])m_rings[i]);
            w.Close();
            return m.ToArray();
        }

        public LatLon getRepresentativePoint()
        {
            return getExtents().Centroid;
        }

        public bool overlaps(LatLonBox rect)
        {
            return PolyEnt.extentsOverlap(getExtents(), rect);
        }

        public void highlight(MapView? view, SKCanvas? canvas)
        {
            if (view == null || canvas == null)
                return;
            SKPath path = new SKPath();
            path.FillType = SKPathFillType.EvenOdd;
            foreach (LatLon[] ring in m_rings)
                PolyEnt.addToPath(path, view, ring);
            canvas.DrawPath(path, view.getPathHightlighter());
        }
    }
}
