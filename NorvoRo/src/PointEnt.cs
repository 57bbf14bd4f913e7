/*
 * Holds one location and converts it between the binary record, the "S<fid>:lat lon" string and
 * JSON. The record and string use PolyEnt's vertex helpers, so a point record is a one-vertex
 * PolyEnt record with type 'S'. Extents are a box around the point, overlap is containment in the
 * given box, and highlight draws a circle scaled by the view.
 */
using SkiaSharp;

namespace NorvoRo
{
    /// <summary>
    /// A point ('S'). Binary record: 'S', length 17, fid, x = lon * 1e7, y = lat * 1e7. String
    /// form: "S&lt;fid&gt;:lat lon".
    /// </summary>
    public class PointEnt : Ent
    {
        private LatLon m_pt;

        public PointEnt(double lat, double lon)
        {
            m_pt = new LatLon(lat, lon);
        }

        /// <summary>
        /// Reads the 17-byte record at the reader's position.
        /// </summary>
        public PointEnt(BinaryReader r)
        {
            // The type byte and the length are skipped, which assumes the 17-byte record: a 9-byte
            // header of type, length and fid, then 8 bytes for the vertex.
            r.ReadByte();
            r.ReadInt32();
            ftrId = r.ReadInt32();
            int x = r.ReadInt32();
            int y = r.ReadInt32();
            // x holds longitude and y latitude, while LatLon takes latitude first; for example y =
            // 455000000 gives latitude 45.5.
            m_pt = new LatLon(y / 1e7, x / 1e7);
        }

        public PointEnt(string stringForm)
        {
            int i = stringForm.IndexOf(':');
            // For "S12:45.5000000 -122.6000000" the fid is 12, read from between the type letter
            // and the colon, and only the first parsed point is kept.
            ftrId = Tools.atoi(stringForm.Substring(1, i - 1));
            m_pt = PolyEnt.parsePoints(stringForm.Substring(i + 1))[0];
        }

        public char entType { get { return 'S'; } }

        public int ftrId { get; set; }

        public LatLonBox getExtents()
        {
            LatLonBox box = new LatLonBox();
            box.Include(m_pt);
            return box;
        }

        public string getJson()
        {
            return m_pt.getJson();
        }

        public string getStringForm()
        {
            return "S" + ftrId.ToString() + ":" + PolyEnt.formatPoints(new LatLon[] { m_pt });
        }

        public byte[] getBinaryForm()
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            PolyEnt.writeRecord(w, 'S', ftrId, new LatLon[] { m_pt });
            w.Close();
            return m.ToArray();
        }

        public LatLon getRepresentativePoint()
        {
            return m_pt;
        }

        public bool overlaps(LatLonBox rect)
        {
            return rect.Contains(m_pt);
        }

        public void highlight(MapView? view, SKCanvas? canvas)
        {
            if (view == null || canvas == null)
                return;
            int x, y;
            view.scale(Tools.d2i(m_pt.lon), Tools.d2i(m_pt.lat), out x, out y);
            // The 12-unit radius is multiplied by the view's scaleFactor.
            canvas.DrawCircle(x, y, (float)(12 * view.scaleFactor), view.getPointHightlighter());
        }
    }
}
