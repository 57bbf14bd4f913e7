using SkiaSharp;

namespace NorvoRo
{
    /// <summary>
    /// No geometry ('N'): a deleted or unreadable entity. Its binary form is empty and its string
    /// form "N" parses back to a NullEnt.
    /// </summary>
    public class NullEnt : Ent
    {
        public NullEnt()
        {
        }

        public char entType { get { return 'N'; } }

        public int ftrId { get; set; }

        public LatLonBox getExtents()
        {
            return new LatLonBox();
        }

        public string getJson()
        {
            return "null";
        }

        public string getStringForm()
        {
            return "N";
        }

        public byte[] getBinaryForm()
        {
            return new byte[0];
        }

        public LatLon getRepresentativePoint()
        {
            return new LatLon();
        }

        public bool overlaps(LatLonBox rect)
        {
            return false;
        }

        public void highlight(MapView? view, SKCanvas? canvas)
        {
        }
    }
}
