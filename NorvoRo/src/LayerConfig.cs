/*
 * Plain data classes with no behavior, only public fields. They hold a layer's drawing settings,
 * zoom limits and extents, the value-to-color and value-to-line-style tables used for classified
 * drawing, and the error and result fields of the download and file-check responses.
 */
namespace NorvoRo
{
    public class LayerConfig
    {
        public string lineColor;
        public ColorCls lineColorCls;
        public float lineWidth;
        public string fillColor;
        public ColorCls fillCls;
        public string labelField;
        public int labelHeight;
        public string labelMinZoom;
        public string lineStyle;
        public LineStyleCls lineStyleCls;
        public string symbol;
        public int minZoom;

        public int lid;
        public string name;
        public string className;
        public bool hasLines;
        public bool hasSymbols;
        public bool hasAreas;
        public int symRadius;
        public bool hasDualLineCls;
        public int maxZoom;

        public int minzoom;
        public int maxzoom;
        public string baseurl;
        public string filename;
        public double minlon;
        public double minlat;
        public double maxlon;
        public double maxlat;
        public double xshift;
        public double yshift;
    }

    public class ColorCls
    {
        public string field;
        public string type;
        /// <summary>
        /// Each item pairs a matched value v with a color string c.
        /// </summary>
        public ColorClsItem[] items;
    }

    public class LineStyleCls
    {
        public string field;
        /// <summary>
        /// Each item pairs a matched value v with a style string s.
        /// </summary>
        public LineStyleClsItem[] items;
    }

    public class ColorClsItem
    {
        public string v;
        public string c;
    }

    public class LineStyleClsItem
    {
        public string v;
        public string s;
    }

    public class DownloadLayerResponse
    {
        public string err;
        public string zipfile;
    }

    public class FileCheckResponse
    {
        public string err;
        public string downloadUrl;
        public string timestamp;
    }
}
