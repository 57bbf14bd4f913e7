/*
 * Declares an entity contract with a type character, a settable feature id, extents, JSON, string
 * and binary forms, a representative point, overlap testing and highlighting.
 */
using SkiaSharp;

namespace NorvoRo
{
    public interface Ent
    {
        char entType { get; }

        int ftrId { get; set; }

        LatLonBox getExtents();
        string getJson();
        string getStringForm();
        byte[] getBinaryForm();
        LatLon getRepresentativePoint();
        bool overlaps(LatLonBox rect);
        void highlight(MapView? view, SKCanvas? canvas);
    }

}
