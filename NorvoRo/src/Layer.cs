/*
 * Loads one map layer's local files (field definitions, feature index, tile index and edit
 * journal) and uses them to draw the layer with SkiaSharp, find the features nearest a tap, and
 * record edits. Initialize must run first, because it fills the field, feature and tile lists, the
 * hidden-feature list and the in-memory new-feature tile that Draw, getClosestFtrsByClick and the
 * edit methods all read. Vector geometry lives in .vt tile files as typed records holding int32
 * coordinates in 1e-7 degree units. Attribute values live in ftrData.dat as strings whose fields
 * are separated by character 0x1f. Edits are appended to an edits.txt journal and mirrored into
 * m_newFtrsTile; its records are drawn after the disk tiles, while m_hidFtrs suppresses the
 * originals they replace. Layers whose className is TiledImageLayer instead fetch, cache and draw
 * PNG map tiles.
 */
using Newtonsoft.Json;
using SkiaSharp;
using System.Collections;
using System.Diagnostics;
using System.Text;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics.Text;
using Plugin.Connectivity;


namespace NorvoRo
{
    /// <summary>
    /// Opt-in serialization means Newtonsoft.Json reads and writes only the fields tagged
    /// JsonProperty. The m_ fields below are runtime state that Initialize rebuilds from local
    /// files.
    /// </summary>
    [Newtonsoft.Json.JsonObjectAttribute(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class Layer
    {
        [Newtonsoft.Json.JsonPropertyAttribute]
        public int mlid;                   // mapLayerId
        [Newtonsoft.Json.JsonPropertyAttribute]
        public int mid;                    // mapId
        [Newtonsoft.Json.JsonPropertyAttribute]
        public int lid;                    // layerId
        [Newtonsoft.Json.JsonPropertyAttribute]
        public double order;               // displayOrder
        [Newtonsoft.Json.JsonPropertyAttribute]
        public string name;                // name
        [Newtonsoft.Json.JsonPropertyAttribute]
        public int vis;                    // visible
        /// <summary>
        /// Both Initialize and Draw write defaults back into this object (symbol, labelMinZoom,
        /// labelHeight), so the stored configuration can change as a side effect of drawing.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute]
        public LayerConfig cfg;            // cfgJson
        [Newtonsoft.Json.JsonPropertyAttribute]
        public string className;           // className
        [Newtonsoft.Json.JsonPropertyAttribute]
        public string subClassName;        // subClassName
        [Newtonsoft.Json.JsonPropertyAttribute]
        public bool allowViewerNotes;      // allowViewerNotes
        [Newtonsoft.Json.JsonPropertyAttribute]
        public bool allowViewerDocs;       // allowViewerDocs
        [Newtonsoft.Json.JsonPropertyAttribute]
        public bool allowPoints;           // allowPoints
        [Newtonsoft.Json.JsonPropertyAttribute]
        public bool allowLines;            // allowLines
        [Newtonsoft.Json.JsonPropertyAttribute]
        public bool allowAreas;            // allowAreas
        [Newtonsoft.Json.JsonPropertyAttribute]
        public DateTime lastModDate;       // lastModDate
        [Newtonsoft.Json.JsonPropertyAttribute]
        public long size;                  // size of layer
        [Newtonsoft.Json.JsonPropertyAttribute]
        public DateTime lastAttachmentsModDate; // lastAttachmentsModDate
        [Newtonsoft.Json.JsonPropertyAttribute]
        public long attachmentsSize;       // size of attachments in layer
        /// <summary>
        /// Initialize compares this with the user name, ignoring case; only a match clears
        /// m_readOnly, and a null value keeps the layer read-only.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute]
        public string editorName;          // mobileEditor

        /// <summary>
        /// Set by Initialize once every file has loaded; getClosestFtrsByClick returns at once
        /// while it is false.
        /// </summary>
        public bool m_ready;
        public ArrayList m_fieldLayout;     // FldDef array: all fields for this layer in index order
        /// <summary>
        /// After loading, this holds only fields with displayOrder &gt;= 0, sorted by
        /// FieldDisplaySorter. addNewField appends to it without re-sorting.
        /// </summary>
        public ArrayList m_sortedFields;    // FldDef array: display fields sorted by display order
        /// <summary>
        /// The entries are ftrIndexEntry objects (fid and byte offset into ftrData.dat), kept in
        /// file order; every lookup scans the list linearly.
        /// </summary>
        public ArrayList m_ftrIndex;        // FtrRec array: index to featurRecord table
        public ArrayList m_tileIndex;       // TileEntry array
        public string m_dir;                // local dir for layer files
        /// <summary>
        /// Starts at 1, and loadFtrIndex raises it to one past the largest fid found in
        /// ftrIndex.dat.
        /// </summary>
        public int m_nextFtrId;             // monitor for added features
        /// <summary>
        /// Read from the first 4 bytes of tileIndex.dat. When that file is missing and no value is
        /// set yet, it is 0.03.
        /// </summary>
        public float m_minTileSize;         // layer specific minimum tile size (height) in degrees, where tiles are square
        /// <summary>
        /// Built lazily by buildClsData and then cached. Layout: an int32 entry count, then 8-byte
        /// entries of fid, fill class, line colour class, an unused 255 byte and line style class,
        /// where 255 means no class. It is rebuilt only when null, so a changed class configuration
        /// needs this field cleared first.
        /// </summary>
        public byte[] m_clsData;            // tileId[], clsIndex[] : Length==2 * newFeatureStart
        /// <summary>
        /// Filled on the first labelled Draw (up to 100000 pairs) and reused afterwards, so it
        /// keeps the values the label field had at that time.
        /// </summary>
        public ArrayList m_labels;          // Array of FidValPair for labels on this layer

        //
        // Form Editing state
        //
        public bool m_readOnly;

        //
        // Edit support
        //
        private MemoryStream m_newFtrsTile;     // aggregated geom from all edits
        /// <summary>
        /// Holds int fids. Draw and getClosestFtrsByClick skip disk-tile records whose fid is
        /// listed here, but never skip records from m_newFtrsTile.
        /// </summary>
        private ArrayList m_hidFtrs;        // fids hidden due to geom changes (temp. store until reload)
        /// <summary>
        /// Starts at -1. loadEdits moves it below every journaled new fid, and ApplyNewFtrEdit
        /// post-decrements it when it hands out a fid.
        /// </summary>
        private int m_nextNewFid;           // next neg fid for new feature
        private Dictionary<string, string> m_lockedFields; // fields persisting last change

        /// <summary>
        /// One HttpClient shared by all Layer instances, created lazily by openClient with a 15
        /// second timeout. DownloadFile does nothing until it exists.
        /// </summary>
        public static HttpClient webClient;

        public ArrayList m_badUrls;           // Tile failed to download so noted here and not requested again
        /// <summary>
        /// drawCustomImagery drops entries older than 15 seconds. Nothing else removes them, so a
        /// tile whose download stalls can be requested again after that interval.
        /// </summary>
        public ArrayList m_pendingUrls;       // PendingTile tiles - so they are not requested twice

        //============================================================================================
        //
        // Base Layer Functions (for opening, reading and getting number of features)
        //
        //============================================================================================
        public void Initialize(string user)
        {
            // The layer stays read-only unless editorName matches the user name, ignoring case.
            m_readOnly = true;
            if (editorName != null && string.Compare(editorName, user, true) == 0) m_readOnly = false;

            // The default vector symbol: drawVectorSymbol draws "$c6" as a circle of radius 6
            // times the view scale factor.
            if (cfg.symbol == null) cfg.symbol = "$c6";

            m_dir = GetLayerDir(lid);
            Directory.CreateDirectory(m_dir);

            // Reset before loadFtrIndex, which raises it past the existing fids.
            m_nextFtrId = 1;
            // Each load step reads one file in m_dir. A missing file leaves that list empty rather
            // than failing: no fields, no feature index, no tiles or no edits.
            loadFieldLayout();
            loadFtrIndex();
            loadTileIndex();
            loadEdits();

            //
            // other init
            //
            m_lockedFields = new Dictionary<string, string>();

            m_ready = true;

            // These lists are recreated on every Initialize, so tile URLs that failed earlier are
            // tried again after re-initialisation.
            m_badUrls = new ArrayList();
            m_pendingUrls = new ArrayList();
        }

        /// <summary>
        /// Returns the locked value stored under the exact field name (the dictionary uses its
        /// default case-sensitive comparer) and true; otherwise it returns "" and false.
        /// </summary>
        public bool getPreviousValue(string fieldName, out string value)
        {
            string v;
            if (m_lockedFields.TryGetValue(fieldName, out v))
            {
                value = v;
                return true;
            }
            else
            {
                value = "";
                return false;
            }
        }

        /// <summary>
        /// Passing null unlocks the field. Any other value, "" included, is stored and replaces the
        /// previous one.
        /// </summary>
        public void setPreviousValue(string fieldName, string value)
        {
            if (value == null)
                m_lockedFields.Remove(fieldName);
            else
                m_lockedFields[fieldName] = value;
        }

        /// <summary>
        /// Returns null when the tile file is missing or cannot be opened. FileShare.ReadWrite lets
        /// this reader coexist with writers, and the caller owns and must close the reader.
        /// </summary>
        public BinaryReader openTileReader(TileEntry t)
        {
            string fname = Path.Combine(m_dir, t.file + ".vt");
            FileStream f = null;

            if (!File.Exists(fname))
                return null;

            try
            {
                f = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
            }
            if (f == null)
                return null;

            return new BinaryReader(f);
        }

        /// <summary>
        /// Opens the attribute file shared for read and write and returns null on any failure. The
        /// caller closes the reader.
        /// </summary>
        public BinaryReader openFtrDataReader()
        {
            string fname = Path.Combine(m_dir, "ftrData.dat");
            try
            {
                return new BinaryReader(new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Reads each indexed feature's attribute string from ftrData.dat and assigns it fill, line
        /// colour and line style class indexes from the cfg class definitions, producing the table
        /// cached in m_clsData. The byte stored is the position of the matching class item; it is
        /// 255 when the class or field is absent or no item matches.
        /// </summary>
        public byte[] buildClsData(LayerConfig cls)
        {
            double[] ageFillClass = null;
            double[] ageLineColorClass = null;
            double years;
            bool isRngFill = false;
            bool isRngLine = false;
            bool ageFill = false;
            bool ageLine = false;
            // Character 0x1f separates the field values inside an attribute string.
            char gt = (char)0x1f;
            int fillFieldIndex = -1;
            int lineColorFieldIndex = -1;
            int lineStyleFieldIndex = -1;
            int j;
            int start;
            int end;
            string[] caseFillCls = null;
            string[] caseLineColorCls = null;
            string[] caseLineStyleCls = null;
            BinaryReader r;
            string[] stringVals;
            string stringVal;
            DateTime now;
            int offset;
            int fillIndex = 255;
            int lineColorIndex = 255;
            int lineStyleIndex = 255;
            byte[] clsData;
            DateTime creatDate;
            TimeSpan duration;

            // For YEARS classes the item values are parsed as numeric age thresholds. Every other
            // type, including the "R" range type, keeps the item values upper-cased for text
            // comparison.
            if (cls.fillCls != null)
            {
                fillFieldIndex = getFieldIndex(cls.fillCls.field);
                if (cls.fillCls.type == "YEARS")
                {
                    ageFill = true;
                    ageFillClass = new double[cls.fillCls.items.Length];
                    for (j = 0; j < cls.fillCls.items.Length; ++j)
                        ageFillClass[j] = Tools.atof(cls.fillCls.items[j].v);
                }
                else
                {
                    caseFillCls = new string[cls.fillCls.items.Length];
                    for (j = 0; j < cls.fillCls.items.Length; ++j)
                        caseFillCls[j] = cls.fillCls.items[j].v.ToUpper();
                }
                // Range items stay in caseFillCls as text and are split into bounds for each
                // feature below.
                if (cls.fillCls.type == "R") // RANGE class
                    isRngFill = true;
            }

            if (cls.lineColorCls != null)
            {
                lineColorFieldIndex = getFieldIndex(cls.lineColorCls.field);
                if (cls.lineColorCls.type == "YEARS")
                {
                    ageLine = true;
                    ageLineColorClass = new double[cls.lineColorCls.items.Length];
                    for (j = 0; j < cls.lineColorCls.items.Length; ++j)
                        ageLineColorClass[j] = Tools.atof(cls.lineColorCls.items[j].v);
                }
                else
                {
                    caseLineColorCls = new string[cls.lineColorCls.items.Length];
                    for (j = 0; j < cls.lineColorCls.items.Length; ++j)
                        caseLineColorCls[j] = cls.lineColorCls.items[j].v.ToUpper();
                }
                if (cls.lineColorCls.type == "R") // RANGE class
                    isRngLine = true;
            }

            // Line style classes support only exact value matching, with no age or range forms.
            if (cls.lineStyleCls != null)
            {
                lineStyleFieldIndex = getFieldIndex(cls.lineStyleCls.field);
                caseLineStyleCls = new string[cls.lineStyleCls.items.Length];
                for (j = 0; j < cls.lineStyleCls.items.Length; ++j)
                    caseLineStyleCls[j] = cls.lineStyleCls.items[j].v.ToUpper();
            }

            r = openFtrDataReader();

            // 8 bytes per feature plus the 4-byte header, with room for 100 extra entries beyond
            // the current feature count; those extra bytes stay zero.
            clsData = new byte[(m_ftrIndex.Count + 100) * 8 + 4];
            // Taken once, so every feature's age is measured against the same instant.
            now = DateTime.Now;
            offset = 0;

            // The header holds the number of entries that follow; getClsDataIndex reads it back to
            // bound its scan.
            Array.Copy(BitConverter.GetBytes(m_ftrIndex.Count), 0, clsData, offset, 4);

            offset += 4;

            foreach (ftrIndexEntry e in m_ftrIndex)
            {
                // Skipping 21 bytes passes the 17-character tile name and the 4-byte tile offset
                // that getFeature reads. That leaves the reader on the length-prefixed attribute
                // string.
                r.BaseStream.Position = e.offset + 21; // fidLen(4) + tileId(12) + tileOffset(4) + 1
                stringVals = r.ReadString().Split(gt);

                //
                // Assign fill Class
                //
                fillIndex = 255;
                if (fillFieldIndex >= 0)
                {
                    if (ageFill)
                    {
                        // A missing or unparseable date counts as 999 years, so such a feature
                        // falls into the highest threshold not above 999.
                        years = 999;
                        if (fillFieldIndex < stringVals.Length && Tools.parseDateField(stringVals[fillFieldIndex], out creatDate))
                        {
                            duration = now - creatDate;
                            years = duration.TotalDays / 365.0;
                        }
                        // Walks the items from last to first and takes the first whose threshold
                        // is at most the age. With thresholds [0,5,10] and a date 7 years ago, j=2
                        // fails (7<10) and j=1 matches, giving class 1.
                        for (j = cls.fillCls.items.Length - 1; j >= 0; --j)
                        {
                            if (years >= ageFillClass[j])
                            {
                                fillIndex = j;
                                break;
                            }
                        }
                    }
                    else if (isRngFill)
                    {
                        if (fillFieldIndex < stringVals.Length)
                            stringVal = stringVals[fillFieldIndex].ToUpper();
                        else
                            stringVal = "";
                        for (j = 0; j < cls.fillCls.items.Length; ++j)
                        {
                            // Range items take the form "start-end", with both bounds parsed as
                            // integers and inclusive. "10-20" matches 15 and 20 but not 21, and
                            // items without a '-' never match.
                            if (caseFillCls[j].Contains("-"))
                            {
                                start = Tools.atoi(caseFillCls[j].Split('-')[0]);
                                end = Tools.atoi(caseFillCls[j].Split('-')[1]);

                                int inVal = Tools.atoi(stringVal);
                                if (inVal >= start && inVal <= end)
                                {
                                    fillIndex = j;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Plain classes need an exact match after both sides are upper-cased, so
                        // "Oak" matches item "OAK". The first matching item wins.
                        if (fillFieldIndex < stringVals.Length)
                            stringVal = stringVals[fillFieldIndex].ToUpper();
                        else
                            stringVal = "";
                        for (j = 0; j < cls.fillCls.items.Length; ++j)
                        {
                            if (stringVal == caseFillCls[j])
                            {
                                fillIndex = j;
                                break;
                            }
                        }
                    }
                }
                // Each entry begins with the fid, followed by the fill class byte at entry offset
                // 4.
                Array.Copy(BitConverter.GetBytes(e.ftrId), 0, clsData, offset, 4);
                clsData[offset + 4] = (byte)fillIndex;

                //
                // Assign Line Color Class
                //
                lineColorIndex = 255;
                // The same three rules (age, range, exact text) choose the line colour class,
                // stored at entry offset 5.
                if (lineColorFieldIndex >= 0)
                {
                    if (ageLine)
                    {
                        years = 999;
                        if (lineColorFieldIndex < stringVals.Length && Tools.parseDateField(stringVals[lineColorFieldIndex], out creatDate))
                        {
                            duration = now - creatDate;
                            years = duration.TotalDays / 365.0;
                        }
                        for (j = cls.lineColorCls.items.Length - 1; j >= 0; --j)
                        {
                            if (years >= ageLineColorClass[j])
                            {
                                lineColorIndex = j;
                                break;
                            }
                        }
                    }
                    else if (isRngLine)
                    {
                        if (lineColorFieldIndex < stringVals.Length)
                            stringVal = stringVals[lineColorFieldIndex].ToUpper();
                        else
                            stringVal = "";
                        for (j = 0; j < cls.lineColorCls.items.Length; ++j)
                        {
                            if (caseLineColorCls[j].Contains("-"))
                            {
                                start = Tools.atoi(caseLineColorCls[j].Split('-')[0]);
                                end = Tools.atoi(caseLineColorCls[j].Split('-')[1]);

                                int inVal = Tools.atoi(stringVal);
                                if (inVal >= start && inVal <= end)
                                {
                                    lineColorIndex = j;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (lineColorFieldIndex < stringVals.Length)
                            stringVal = stringVals[lineColorFieldIndex].ToUpper();
                        else
                            stringVal = "";
                        for (j = 0; j < cls.lineColorCls.items.Length; ++j)
                        {
                            if (stringVal == caseLineColorCls[j])
                            {
                                lineColorIndex = j;
                                break;
                            }
                        }
                    }
                }

                //
                // Assign Line Style Class
                //
                lineStyleIndex = 255;
                // The line style class is an exact text match, stored at entry offset 7.
                if (lineStyleFieldIndex >= 0)
                {
                    if (lineStyleFieldIndex < stringVals.Length)
                        stringVal = stringVals[lineStyleFieldIndex].ToUpper();
                    else
                        stringVal = "";
                    for (j = 0; j < cls.lineStyleCls.items.Length; ++j)
                    {
                        if (stringVal == caseLineStyleCls[j])
                        {
                            lineStyleIndex = j;
                            break;
                        }
                    }
                }

                clsData[offset + 5] = (byte)lineColorIndex;
                // Entry offset 6 is always 255; nothing in this class reads it.
                clsData[offset + 6] = (byte)255;
                clsData[offset + 7] = (byte)lineStyleIndex;

                offset += 8;
                if (offset >= clsData.Length)
                    break;
            }

            r.Close();

            return clsData;
        }

        /// <summary>
        /// Maps a style name to the lineType that Draw uses: null, "Solid" and unknown names give
        /// 0, "Arrow" 1, "Double" 8 and "Invisible" 9. A value starting with '[' also gives 0 but
        /// fills dashPattern from its comma-separated numbers.
        /// </summary>
        public static void parseLineStyle(string style, int lineWidth, out int lineType, out float[] dashPattern)
        {
            string[] pat;
            double scale;

            lineType = 0;
            dashPattern = new float[0];

            if (style == null)
            {
                lineType = 0;
                return;
            }

            if (style == "Solid")
            {
                lineType = 0;
                return;
            }

            if (style == "Arrow")
            {
                lineType = 1;
                return;
            }

            if (style == "Double")
            {
                lineType = 8;
                return;
            }

            if (style == "Invisible")
            {
                lineType = 9;
                return;
            }

            lineType = 0;

            // Dash lengths are scaled by 1.5/lineWidth when the width is at least 2. "[10,5" at
            // width 3 uses scale 0.5 and gives [5, 2.5]; widths below 2 keep the numbers as
            // written. Draw applies a dash only when at least two values result.
            if (style.StartsWith("["))
            {
                scale = 1.0;
                pat = style.Substring(1).Split(",".ToCharArray());
                dashPattern = new float[pat.Length];
                if (lineWidth >= 2)
                    scale = 1.5 / lineWidth;
                for (int i = 0; i < pat.Length; ++i)
                    dashPattern[i] = (float)(Tools.atof(pat[i]) * scale);
            }
        }

        /// <summary>
        /// Negative fids are features that exist only in the edit journal, so they are read with
        /// getNewFeature, without field values. Other fids are looked up in m_ftrIndex. Their tile
        /// name, tile offset and attribute string are then read from ftrData.dat, and the geometry
        /// is loaded from that tile.
        /// </summary>
        public bool getFeature(int fid, out FeatureRec ftr, out Ent ent)
        {
            int index;
            ftrIndexEntry fe;
            BinaryReader r;
            char[] tileName;

            if (fid < 0)
                return getNewFeature(fid, out ftr, out ent, false);

            ftr = null;
            ent = null;

            fe = getFtrIndexRec(fid, out index);
            if (fe == null) return false;

            r = openFtrDataReader();
            r.BaseStream.Position = fe.offset;

            ftr = new FeatureRec();
            tileName = r.ReadChars(17);
            // A tile name starting with character 0 means the record has no geometry. The method
            // returns false, with ftr already allocated and ent still null.
            if (tileName[0] == 0)
            {
                r.Close();
                return false;
            }

            ftr.tileName = new string(tileName);
            ftr.tileOffset = r.ReadInt32();
            ftr.ftrData = r.ReadString();
            r.Close();

            // The geometry is read in a second step; getEntity yields a NullEnt instead of
            // throwing when the tile read fails.
            ent = getEntity(ftr.tileName, ftr.tileOffset);

            return true;
        }

        /// <summary>
        /// Any failure here (missing tile, bad offset or parse error) collapses to a NullEnt.
        /// </summary>
        public Ent getEntity(string tileName, int tileOffset)
        {
            try
            {
                BinaryReader r;
                Ent ent;

                r = new BinaryReader(new FileStream(Path.Combine(m_dir, tileName + ".vt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                r.BaseStream.Position = tileOffset;

                ent = readNextEnt(r);

                r.Close();

                return ent;
            }
            catch (Exception)
            {
            }
            return new NullEnt();
        }

        /// <summary>
        /// Linear search. When nothing is found, index is 0, which looks like the first entry, so
        /// callers must test the returned value for null.
        /// </summary>
        public ftrIndexEntry getFtrIndexRec(int ftrn, out int index)
        {
            ftrIndexEntry fe;

            for (int i = 0; i < m_ftrIndex.Count; ++i)
            {
                fe = (ftrIndexEntry)m_ftrIndex[i];
                if (fe.ftrId == ftrn)
                {
                    index = i;
                    return fe;
                }
            }
            index = 0;
            return null;
        }

        /// <summary>
        /// Peeks at the type character without consuming it, so the entity constructors read their
        /// whole record. 'G' and 'g' give areas, 'P' polylines and 'S' points. Any other type,
        /// including records marked '*' by removeEntFromNewFtrTile, is skipped and returned as a
        /// NullEnt.
        /// </summary>
        public Ent readNextEnt(BinaryReader r)
        {
            Ent e;
            char t = (char)r.PeekChar();

            switch (t)
            {
                case 'G':
                case 'g':
                    e = new AreaEnt(r);
                    break;
                case 'P':
                    e = new PolyEnt(r);
                    break;
                case 'S':
                    e = new PointEnt(r);
                    break;
                default:
                    // must be a deleted poly, need to skip it
                    e = new NullEnt();
                    // The skip consumes the type character and the int32 length, which counts
                    // those 5 header bytes, then the rest; a length of 25 skips 20 more bytes.
                    t = r.ReadChar();
                    int len = r.ReadInt32();
                    len -= 5;
                    r.ReadBytes(len);
                    break;
            }
            return e;
        }

        /// <summary>
        /// Reads attribute strings in index order and pairs each fid with the value at fieldIndex.
        /// Features with too few fields are left out, and reading stops once maxCount pairs exist.
        /// </summary>
        public ArrayList getFieldValues(int fieldIndex, int maxCount)
        {
            char gt = (char)0x1f;
            char[] sep = new char[1];
            string[] stringVals;
            ArrayList labels;
            BinaryReader r;

            sep[0] = gt;

            labels = new ArrayList();

            r = this.openFtrDataReader();
            foreach (ftrIndexEntry f in m_ftrIndex)
            {
                r.BaseStream.Position = f.offset + 21;
                stringVals = r.ReadString().Split(sep);
                if (stringVals.Length > fieldIndex)
                    labels.Add(new FidValPair(f.ftrId, stringVals[fieldIndex]));
                if (labels.Count >= maxCount)
                    break;
            }
            r.Close();
            return labels;
        }

        /// <summary>
        /// Renders the layer's vector features inside the view extents. Disk tiles that overlap the
        /// view are drawn first, then one extra pass covers m_newFtrsTile, which holds the
        /// journaled edits. Per-feature colours and dashes come from m_clsData, labels from
        /// m_labels, and the highlight from view.selectedFid and view.selectedLid.
        /// </summary>
        public void Draw(MapView view, SKCanvas canvas)
        {
            byte[] data;
            long length;
            int recLength;
            int ftrId;
            char recType;
            int count;
            int k;
            int ext;
            int x;
            int y;
            SKPoint p0 = new SKPoint();
            SKPoint p1;
            SKPoint p2 = new SKPoint();
            SKPoint p3 = new SKPoint();
            SKPaint fill;
            SKPaint pen;
            SKPaint tcol = null;
            SKPaint htcol = null;
            string fileName;
            SKBitmap symbol = null;
            LatLonBox extents = view.GetExtents();
            bool symbolTriedAndFailed = false;
            int symbolSize = 0;
            int lineType, ftrLineType;
            int i;
            float[] dashPattern;
            float[] ftrDashPattern;
            bool cSym = false;
            bool lClr = false;
            bool lSty = false;
            bool lbl = false;
            int fieldIndex;
            int labelHeight = 14;
            string label;
            SKPath path = null;
            float lineWidth;
            bool filterByColor;
            int minX, maxX, minY, maxY;
            double width, scalePerZoom;
            bool hideDemolished = false;
            double dist, rot;

            // Imagery layers are drawn tile by tile and skip all of the vector setup.
            if (className == "TiledImageLayer")
            {
                drawCustomImagery(view, canvas);
                return;
            }
            // Widths from cfg are scaled by view.scaleFactor: lineWidth 2 at scale 1.5 becomes 3
            // px.
            lineWidth = (float)(cfg.lineWidth * view.scaleFactor);
            SKColor lineColor = Tools.htmlToSKColor(cfg.lineColor);
            SKColor fillColor = Tools.htmlToSKColor(cfg.fillColor);

            // This is the layer-wide style; per-feature style classes may override it below and
            // revert to it.
            parseLineStyle(cfg.lineStyle, (int)lineWidth, out lineType, out dashPattern);

            filterByColor = false;
            // Converts the view extents to the same 1e-7 degree integers the tile records use, for
            // culling points: lon 12.3456789 becomes 123456789.
            minX = (int)(extents.min.lon * 10000000);
            maxX = (int)(extents.max.lon * 10000000);
            minY = (int)(extents.min.lat * 10000000);
            maxY = (int)(extents.max.lat * 10000000);

            fill = new SKPaint();
            fill.Style = SKPaintStyle.Fill;
            fill.Color = fillColor;

            pen = new SKPaint();
            pen.Style = SKPaintStyle.Stroke;
            pen.StrokeWidth = lineWidth;
            pen.StrokeCap = SKStrokeCap.Round;
            pen.Color = lineColor;
            if (dashPattern.Length > 1)
                pen.PathEffect = SKPathEffect.CreateDash(dashPattern, 0);

            // The class table is built once and shared with getClosestFtrsByClick; it stays null
            // when no class is configured.
            if (cfg.lineColorCls != null || cfg.fillCls != null || cfg.lineStyleCls != null)
            {
                if (m_clsData == null)
                    m_clsData = buildClsData(cfg);
            }

            // A class changes colours or styles only when it names a field; a class with an empty
            // field still causes the table to be built.
            if (cfg.fillCls != null && !string.IsNullOrEmpty(cfg.fillCls.field))
                cSym = true;
            if (cfg.lineColorCls != null && !string.IsNullOrEmpty(cfg.lineColorCls.field))
                lClr = true;
            if (cfg.lineStyleCls != null && !string.IsNullOrEmpty(cfg.lineStyleCls.field))
                lSty = true;

            hideDemolished = false;
            // For WorkOrder2 layers with at least two fill classes, point features in the last
            // fill class are neither drawn nor found by getClosestFtrsByClick.
            if (subClassName == "WorkOrder2" && cSym && cfg.fillCls.items.Length > 1)
            {
                hideDemolished = true;
            }
            // Labels appear only once view.yscale reaches the scale for labelMinZoom. A missing
            // labelMinZoom is stored back into cfg as "0".
            if (!string.IsNullOrEmpty(cfg.labelField))
            {
                if (cfg.labelMinZoom == null)
                    cfg.labelMinZoom = "0";
                scalePerZoom = MapView.CalculateScalePerZoom(Tools.atoi(cfg.labelMinZoom));
                if (view.yscale >= scalePerZoom)
                {
                    // A labelHeight of 0 is written back to cfg as 14. A negative value means 14
                    // scaled by the view, and a positive value is scaled too: 20 at scale 2 gives
                    // 40 px.
                    if (cfg.labelHeight == 0)
                        cfg.labelHeight = 14;
                    if (cfg.labelHeight < 0)
                        labelHeight = (int)(14.0 * view.scaleFactor);
                    else
                        labelHeight = (int)(cfg.labelHeight * view.scaleFactor);
                    fieldIndex = this.getFieldIndex(cfg.labelField);
                    if (fieldIndex >= 0)
                    {
                        if (m_labels == null)
                            m_labels = getFieldValues(fieldIndex, 100000);

                        tcol = new SKPaint();
                        tcol.Color = SKColors.Black;
                        tcol.TextSize = labelHeight;
                        tcol.Style = SKPaintStyle.Fill;
                        tcol.TextAlign = SKTextAlign.Center;
                        tcol.Typeface = SKTypeface.FromFamilyName("Arial");

                        // The halo paint is a clone of the text paint, drawn as a wide
                        // semi-transparent white stroke under the text by drawLabel.
                        htcol = tcol.Clone();
                        htcol.Color = SKColor.Parse("#88ffffff");
                        htcol.IsStroke = true;
                        htcol.StrokeWidth = (float)(3 * view.scaleFactor);

                        lbl = true;
                    }
                }
            }

            // m_tileIndex is null only before Initialize; in that case nothing is drawn, not even
            // the new features.
            if (m_tileIndex == null)
                return;

            // The pass where ti equals Count is the extra pass over m_newFtrsTile.
            for (int ti = 0; ti < m_tileIndex.Count + 1; ++ti)
            {
                try
                {
                    TileEntry t;
                    bool isNewFtrLayer;
                    if (ti < m_tileIndex.Count)
                    {
                        t = (TileEntry)m_tileIndex[ti];
                        // Tiles outside the view are skipped by their full extents; each remaining
                        // tile file is read into memory whole.
                        if (!t.getFullExtents().Overlaps(extents))
                            continue;
                        data = File.ReadAllBytes(Path.Combine(m_dir, t.file + ".vt"));
                        if (data == null || data.Length == 0)
                            continue;
                        length = data.Length;
                        count = 0;
                        isNewFtrLayer = false;
                    }
                    else
                    {
                        if (m_newFtrsTile == null)
                            break;
                        // GetBuffer returns the backing array, which may be longer than the
                        // written data. Records are only ever appended, so Position marks where
                        // valid data ends.
                        data = m_newFtrsTile.GetBuffer();
                        length = m_newFtrsTile.Position;
                        count = 0;
                        isNewFtrLayer = true;
                    }

                    // Every record starts with a type byte and an int32 length that covers the
                    // whole record. Polygon, polyline and point records follow these with an int32
                    // fid and coordinate pairs.
                    while (count < length)
                    {
                        recType = (char)data[count];
                        ++count;
                        switch (recType)
                        {
                            case 'G':
                            case 'g':  // polygon
                                // Vertex count is (recLength - 9) / 8, the 9 being the type,
                                // length and fid bytes: a recLength of 41 holds 4 vertices.
                                recLength = BitConverter.ToInt32(data, count);
                                count += 4;
                                ftrId = BitConverter.ToInt32(data, count);
                                count += 4;
                                // Originals replaced by a geometry edit are skipped by jumping
                                // past their vertices; their replacement is drawn in the final
                                // pass.
                                if (!isNewFtrLayer && m_hidFtrs.Contains(ftrId))
                                {
                                    count += recLength - 9;
                                    break;
                                }
                                if (filterByColor)
                                {
                                    count += recLength - 9;
                                    break;
                                }
                                k = (recLength - 9) / 8;
                                view.scale(BitConverter.ToInt32(data, count), BitConverter.ToInt32(data, count + 4), ref p0);
                                count += 8;
                                // The path persists across records. A 'g' record only adds its
                                // ring, and the next 'G' adds its own ring and draws them all
                                // together. Even-odd filling then shows nested rings as holes.
                                if (path == null)
                                {
                                    path = new SKPath();
                                    path.FillType = SKPathFillType.EvenOdd;
                                }
                                path.MoveTo(p0);
                                for (i = 1; i < k; ++i)
                                {
                                    view.scale(BitConverter.ToInt32(data, count), BitConverter.ToInt32(data, count + 4), ref p0);
                                    count += 8;
                                    path.LineTo(p0);
                                }
                                if (recType == 'G')
                                {
                                    // Polygons whose path bounds miss the canvas clip are not
                                    // drawn.
                                    if (path.Bounds.IntersectsWith(canvas.LocalClipBounds))
                                    {
                                        // The fill class byte sits at entry offset 4. A value of
                                        // 255 or one beyond the item count sets i to -1 and
                                        // triggers the fallback colour.
                                        if (cSym && m_clsData != null)
                                        {
                                            i = getClsDataIndex(ftrId, m_clsData);
                                            if (i >= 0)
                                            {
                                                i = m_clsData[i + 4];
                                                if (i >= 0 && i < cfg.fillCls.items.Length)
                                                    fill.Color = Tools.htmlToSKColor(cfg.fillCls.items[i].c);
                                                else
                                                    i = -1;
                                            }
                                            if (i < 0)
                                                fill.Color = lineColor;
                                        }

                                        canvas.DrawPath(path, fill);
                                        // The outline is skipped for the Invisible style and for
                                        // zero width.
                                        if (lineType != 9 && lineWidth > 0) canvas.DrawPath(path, pen);

                                        if (view.selectedFid == ftrId && view.selectedLid == lid)
                                            canvas.DrawPath(path, view.getPathHightlighter());

                                        if (lbl)
                                        {
                                            label = getLabelText(ftrId, m_labels);
                                            if (!string.IsNullOrEmpty(label))
                                            {
                                                SKRect r1;
                                                path.GetBounds(out r1);
                                                double w = tcol.MeasureText(label);
                                                double h = 14;
                                                // The label goes at the centre of the bounds, and
                                                // only when the text width and a fixed 14 px height
                                                // both fit inside them.
                                                if (w < r1.Width && h < r1.Height)
                                                {
                                                    drawLabel(canvas, label, tcol, htcol, (int)r1.MidX, (int)r1.MidY, 0);
                                                }
                                            }
                                        }
                                    }
                                    // Cleared only after a 'G' record, so the next ring group
                                    // starts with a fresh path.
                                    path = null;
                                }
                                break;
                            case 'P':  // polyline
                                recLength = BitConverter.ToInt32(data, count);
                                count += 4;
                                ftrId = BitConverter.ToInt32(data, count);
                                count += 4;
                                // A polyline with no vertices consumes nothing further; one with a
                                // single vertex yields a path of just one point.
                                k = (recLength - 9) / 8;
                                if (k != 0)
                                {
                                    path = new SKPath();
                                    view.scale(BitConverter.ToInt32(data, count), BitConverter.ToInt32(data, count + 4), ref p0);
                                    count += 8;
                                    path.MoveTo(p0);
                                    // No stroke is drawn for the Invisible style, zero width or a
                                    // fully transparent layer colour; in that case the remaining
                                    // vertices are skipped.
                                    if (lineType != 9 && lineWidth != 0 && lineColor.Alpha != 0)
                                    {
                                        // The line colour class byte sits at entry offset 5.
                                        if (lClr && m_clsData != null)
                                        {
                                            i = getClsDataIndex(ftrId, m_clsData);
                                            if (i >= 0)
                                            {
                                                i = m_clsData[i + 5];
                                                if (i >= 0 && i < cfg.lineColorCls.items.Length)
                                                    pen.Color = Tools.htmlToSKColor(cfg.lineColorCls.items[i].c);
                                                else
                                                    i = -1;
                                            }
                                            if (i < 0)
                                                pen.Color = lineColor;
                                        }

                                        //
                                        // New code for dynamic pen attributes
                                        //
                                        if (lSty && m_clsData != null)
                                        {
                                            // The style class byte at entry offset 7 selects an
                                            // item's style string. Only its dash pattern is used;
                                            // the line type stays the layer's. A missing class
                                            // restores the layer's own dash.
                                            i = getClsDataIndex(ftrId, m_clsData);
                                            if (i >= 0)
                                            {
                                                i = m_clsData[i + 7];
                                                if (i >= 0 && i < cfg.lineStyleCls.items.Length)
                                                {
                                                    parseLineStyle(cfg.lineStyleCls.items[i].s, (int)lineWidth, out ftrLineType, out ftrDashPattern);
                                                    pen.PathEffect = ftrDashPattern.Length > 1 ? SKPathEffect.CreateDash(ftrDashPattern, 0) : null;
                                                }
                                                else
                                                    i = -1;
                                            }

                                            if (i < 0)
                                                pen.PathEffect = dashPattern != null && dashPattern.Length > 1 ? SKPathEffect.CreateDash(dashPattern, 0) : null;
                                        }

                                        // width tracks the longest segment seen so far; the label
                                        // is placed along that segment.
                                        width = 0;
                                        for (int n = 1; n < k; ++n)
                                        {
                                            p1 = p0;
                                            view.scale(BitConverter.ToInt32(data, count), BitConverter.ToInt32(data, count + 4), ref p0);
                                            count += 8;
                                            // Arrow lines draw every segment on its own. A segment
                                            // whose half-length exceeds 15 px gets an arrow head
                                            // at its midpoint, and a shorter one is a plain line:
                                            // (0,0)-(40,0) has midpoint (20,0) and ext 20, so it
                                            // gets an arrow.
                                            if (lineType == 1 && (isNewFtrLayer || !m_hidFtrs.Contains(ftrId)))
                                            {
                                                x = (int)(p0.X + p1.X) / 2;
                                                y = (int)(p0.Y + p1.Y) / 2;
                                                ext = (int)Math.Sqrt(((double)(x - p0.X) * (double)(x - p0.X)) + ((double)(y - p0.Y) * (double)(y - p0.Y)));
                                                if (ext > 15)
                                                    drawArrow(canvas, pen, p1, p0, x, y, ext, (float)view.scaleFactor);
                                                else
                                                    canvas.DrawLine(p1, p0, pen);
                                            }
                                            path.LineTo(p0);

                                            if (lbl)
                                            {
                                                dist = Math.Sqrt(((p0.X - p1.X) * (p0.X - p1.X)) + ((p0.Y - p1.Y) * (p0.Y - p1.Y)));
                                                if (dist > width)
                                                {
                                                    p2 = p1;
                                                    p3 = p0;
                                                    width = dist;
                                                }
                                            }
                                        }
                                        // Hidden polylines still read all their vertices so that
                                        // count stays aligned. They are then abandoned before
                                        // stroking, and break leaves the switch.
                                        if (!isNewFtrLayer && m_hidFtrs.Contains(ftrId))
                                            break;

                                        // Arrow lines were already drawn segment by segment, so
                                        // the whole path is stroked only for other line types.
                                        if (lineType != 1) canvas.DrawPath(path, pen);

                                        if (view.selectedFid == ftrId && view.selectedLid == lid)
                                            canvas.DrawPath(path, view.getPathHightlighter());

                                        path = null;  // release path

                                        // The label needs a longest segment over 20 px and text
                                        // narrower than it. The rotation is folded into the range
                                        // -π/2 to π/2 so text never reads upside down: a segment
                                        // drawn right-to-left at angle π becomes 0.
                                        if (lbl && width > 20)
                                        {
                                            label = getLabelText(ftrId, m_labels);
                                            if (label.Length > 0)
                                            {
                                                double w = tcol.MeasureText(label);
                                                if (w < width)
                                                {
                                                    rot = Math.Atan2(p3.Y - p2.Y, p3.X - p2.X);
                                                    if (rot > Math.PI / 2)
                                                        rot -= Math.PI;
                                                    if (rot < -Math.PI / 2)
                                                        rot += Math.PI;
                                                    drawLabel(canvas, label, tcol, htcol, (int)(p3.X + p2.X) / 2, (int)(p3.Y + p2.Y) / 2, rot);
                                                }
                                            }
                                        }
                                    }
                                    else
                                        count += (k - 1) * 8;  // skip the undrawn vertices
                                }
                                break;
                            case 'S':  // symbol
                                // A point record holds the fid, then x and y. Exactly 12 bytes are
                                // consumed after the length, and recLength itself is not used.
                                recLength = BitConverter.ToInt32(data, count);
                                count += 4;
                                ftrId = BitConverter.ToInt32(data, count);
                                x = BitConverter.ToInt32(data, count + 4);
                                y = BitConverter.ToInt32(data, count + 8);
                                count += 12;

                                // Points are culled in raw coordinates against the view box before
                                // being projected.
                                if (x >= minX && x <= maxX && y >= minY && y <= maxY)
                                {
                                    if (isNewFtrLayer || !isNewFtrLayer && !m_hidFtrs.Contains(ftrId))
                                    {
                                        view.scale(x, y, out x, out y);

                                        symbolSize = 0;
                                        // Symbols starting with "$" are vector shapes; any other
                                        // value names an image file in the layer directory.
                                        if (cfg.symbol.StartsWith("$"))
                                        {
                                            if (cSym && m_clsData != null)
                                            {
                                                i = getClsDataIndex(ftrId, m_clsData);
                                                if (i >= 0)
                                                {
                                                    i = m_clsData[i + 4];
                                                    // break leaves the switch, so a hidden point is not
                                                    // drawn, labelled or highlighted.
                                                    if (hideDemolished && i == cfg.fillCls.items.Length - 1)
                                                        break; // Skip "Demolished" control
                                                    if (i >= 0 && i < cfg.fillCls.items.Length)
                                                        fill.Color = Tools.htmlToSKColor(cfg.fillCls.items[i].c);
                                                    else
                                                        i = -1;
                                                }
                                                // Without a usable class, the point uses the layer
                                                // fill colour.
                                                if (i < 0)
                                                    fill.Color = fillColor;
                                            }
                                            if (lClr && m_clsData != null)
                                            {
                                                i = getClsDataIndex(ftrId, m_clsData);
                                                if (i >= 0)
                                                {
                                                    i = m_clsData[i + 5];
                                                    if (i >= 0 && i < cfg.lineColorCls.items.Length)
                                                        pen.Color = Tools.htmlToSKColor(cfg.lineColorCls.items[i].c);
                                                    else
                                                        i = -1;
                                                }
                                                if (i < 0)
                                                    pen.Color = lineColor;
                                            }

                                            symbolSize = drawVectorSymbol(canvas, fill, pen, x, y, cfg.symbol, view.scaleFactor);
                                        }
                                        else if (cfg.symbol != null)
                                        {
                                            // The bitmap is loaded at most once per Draw call. A
                                            // missing file is remembered for the rest of the call,
                                            // and those points are drawn as circles of radius 5
                                            // times the scale factor.
                                            if ((symbol == null) && (symbolTriedAndFailed == false))
                                            {
                                                if (cfg.symbol != null && cfg.symbol.Length > 0) fileName = Path.Combine(m_dir, cfg.symbol); else fileName = null;
                                                if (fileName != null && File.Exists(fileName))
                                                    symbol = SKBitmap.Decode(fileName);
                                                else
                                                    symbolTriedAndFailed = true;
                                            }
                                            if (symbol != null)
                                            {
                                                float h, w;
                                                h = (float)((symbol.Height / 2.0f) * view.scaleFactor);
                                                w = (float)((symbol.Width / 2.0f) * view.scaleFactor);
                                                // The bitmap is drawn centred on the point at its
                                                // own pixel size times scaleFactor.
                                                canvas.DrawBitmap(symbol,
                                                    new SKRect(x - w, y - h,
                                                                x + w, y + h), null);
                                                symbolSize = (int)h;
                                            }
                                            else
                                            {
                                                float sz;
                                                sz = (float)(5 * view.scaleFactor);
                                                canvas.DrawCircle(x, y, sz, fill);
                                                canvas.DrawCircle(x, y, sz, pen);
                                                symbolSize = (int)(sz);
                                            }
                                        }
                                        if (lbl)
                                        {
                                            label = getLabelText(ftrId, m_labels);
                                            if (label.Length > 0)
                                            {
                                                // The label sits above the symbol, raised by the
                                                // symbol's half-size plus 2 px.
                                                drawLabel(canvas, label, tcol, htcol, x, y - symbolSize - 2, 0);
                                            }
                                        }
                                        if (view.selectedFid == ftrId && view.selectedLid == lid)
                                            canvas.DrawCircle(x, y, (float)(12 * view.scaleFactor), view.getPointHightlighter());
                                    }
                                }
                                break;
                            default:
                                //skip this one
                                recLength = BitConverter.ToInt32(data, count);
                                count += 4;
                                recLength -= 5;
                                count += recLength;
                                break;
                        }
                    }
                    // close next feature
                }
                catch (Exception me)
                {
                    // An exception while reading or drawing one tile abandons the rest of that
                    // tile, and drawing carries on with the next. The message is captured but not
                    // reported.
                    string a = me.Message;

                    a = me.StackTrace;

                    a = "draw error";
                }

            }
        }

        //
        // Custom Mobile Imagery Code
        //

        public async void drawCustomImagery(MapView view, SKCanvas canvas)
        {
            // Draws a raster tile layer. It chooses a zoom from view.yscale (at most 19), covers
            // the visible extents with tiles and draws cached PNGs. Missing tiles are requested
            // while online; offline, part of a cached tile from up to three zoom levels lower is
            // stretched over the gap. Downloads are not awaited, and DownloadFile queues a redraw
            // once a tile is saved.
            string tilesFolder = GetLayerDir(this.lid) + "/imagery";
            Directory.CreateDirectory(tilesFolder);
            MainPage mdc = MainPage.Current;
            int fz = MapView.CalculateZoomPerScale(view.yscale);
            if (fz >= 19)
                fz = 19; // can not go higher than 19 on most resources
            SKPaint errPaint = new SKPaint();
            errPaint.Color = SKColors.Blue;
            errPaint.IsStroke = true;
            errPaint.StrokeWidth = (float)4;

            SKPaint errTextPaint = new SKPaint();
            errTextPaint.Color = SKColors.Yellow;
            errTextPaint.IsStroke = true;
            errTextPaint.StrokeWidth = (float)2;
            errTextPaint.TextSize = (float)(40);

            LatLonBox tileExtents = view.GetExtents();

            int minTileX, minTileY, maxTileX, maxTileY;
            SPoint ptOut;
            LatLon ll;
            ll = new LatLon(tileExtents.max.lat, tileExtents.min.lon);
            // The first tile comes from (max lat, min lon) and the last from (min lat, max lon),
            // so tile rows increase southward through the loop below.
            Geom.WToZtp(Geom.LLToW(ll), fz, out minTileX, out minTileY, out ptOut);
            ll = new LatLon(tileExtents.min.lat, tileExtents.max.lon);
            Geom.WToZtp(Geom.LLToW(ll), fz, out maxTileX, out maxTileY, out ptOut);

            // Connectivity is checked once per call, not per tile.
            bool isOn = CrossConnectivity.Current.IsConnected;

            for (int tileX = minTileX; tileX <= maxTileX; ++tileX)
            {
                for (int tileY = minTileY; tileY <= maxTileY; ++tileY)
                {

                    // Tile Location determination of upper left
                    ll = Geom.WToLL(Geom.ZtpToW(fz, tileX, tileY, 0, 0));
                    int xpIndex, ypIndex;
                    // The screen rectangle runs from this tile's upper-left corner to the
                    // upper-left corner of its diagonal neighbour, which is this tile's
                    // lower-right corner.
                    view.scale(ll, out xpIndex, out ypIndex);

                    // Tile Location determination of lower right
                    ll = Geom.WToLL(Geom.ZtpToW(fz, tileX + 1, tileY + 1, 0, 0));
                    int xpaIndex, ypaIndex;
                    view.scale(ll, out xpaIndex, out ypaIndex);

                    try
                    {
                        string fileName = this.getFileName(this.lid, tilesFolder, fz, tileX, tileY);
                        if (!File.Exists(fileName))
                        {
                            if (isOn)
                            {
                                this.openClient();
                                string url;

                                url = this.getTileUrl(this.cfg.baseurl, this.cfg.filename, fz, tileX, tileY);
                                // URLs that failed before are skipped for as long as this layer's
                                // list keeps them.
                                if (m_badUrls.Contains(url))
                                    continue;
                                bool alreadyPending = false;
                                lock (m_pendingUrls) // this syncroizes interthread updates
                                {
                                    DateTime old = DateTime.Now.AddSeconds(-15);
                                    PendingTile pt;
                                    // Scans backwards so that RemoveAt on an expired entry does
                                    // not shift entries still to be visited; entries older than 15
                                    // seconds are purged as the scan meets them.
                                    for (int i = m_pendingUrls.Count - 1; i >= 0; --i)
                                    {
                                        pt = (PendingTile)m_pendingUrls[i];
                                        if (pt.timeRequested < old)
                                        {
                                            m_pendingUrls.RemoveAt(i);
                                            continue;
                                        }
                                        if (pt.url == url)
                                        {
                                            alreadyPending = true;
                                            break;
                                        }
                                    }
                                    if (!alreadyPending)
                                        m_pendingUrls.Add(new PendingTile(url));
                                }
                                if (alreadyPending)
                                    continue; // already pending
                                // The download is started and not awaited; the tile appears in a
                                // later redraw.
                                this.DownloadFile(url, fileName, mdc);
                            }
                            else
                            {
                                // offline: draw part of a lower zoom tile instead
                                int offx, offy;
                                SKRect a, b;
                                SKImage tileImage;
                                // The parent tile at fz-1 covers 2x2 tiles, and (tileX%2)*128
                                // selects a 128-px quadrant of a 256-px image: tile (5,3) uses
                                // parent (2,1) with source rectangle (128,128)-(256,256). The fz-2
                                // and fz-3 fallbacks use 64-px and 32-px squares.
                                fileName = this.getFileName(this.lid, tilesFolder, fz - 1, tileX / 2, tileY / 2);
                                if (File.Exists(fileName))
                                {
                                    offx = (tileX % 2) * 128;
                                    offy = (tileY % 2) * 128;
                                    a = new SKRect(offx, offy, offx + 128, offy + 128);
                                    tileImage = SKImage.FromEncodedData(File.ReadAllBytes(fileName));
                                    b = new SKRect(xpIndex, ypIndex, xpaIndex, ypaIndex);
                                    canvas.DrawImage(tileImage, a, b);
                                }
                                else
                                {
                                    fileName = this.getFileName(this.lid, tilesFolder, fz - 2, tileX / 4, tileY / 4);
                                    if (File.Exists(fileName))
                                    {
                                        offx = (tileX % 4) * 64;
                                        offy = (tileY % 4) * 64;
                                        a = new SKRect(offx, offy, offx + 64, offy + 64);
                                        tileImage = SKImage.FromEncodedData(File.ReadAllBytes(fileName));
                                        b = new SKRect(xpIndex, ypIndex, xpaIndex, ypaIndex);
                                        canvas.DrawImage(tileImage, a, b);
                                    }
                                    else
                                    {
                                        fileName = this.getFileName(this.lid, tilesFolder, fz - 3, tileX / 8, tileY / 8);
                                        if (File.Exists(fileName))
                                        {
                                            offx = (tileX % 8) * 32;
                                            offy = (tileY % 8) * 32;
                                            a = new SKRect(offx, offy, offx + 32, offy + 32);
                                            tileImage = SKImage.FromEncodedData(File.ReadAllBytes(fileName));
                                            b = new SKRect(xpIndex, ypIndex, xpaIndex, ypaIndex);
                                            canvas.DrawImage(tileImage, a, b);
                                        }
                                    }
                                }
                            }
                            // When no lower-zoom tile is cached either, the tile area is left
                            // empty.
                            continue;
                        }
                        else
                        {
                            SKImage tileImage = SKImage.FromEncodedData(File.ReadAllBytes(fileName));

                            SKRect destRect = new SKRect(xpIndex, ypIndex, xpaIndex, ypaIndex);
                            canvas.DrawImage(tileImage, destRect);
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        // A failure for one tile draws a blue box and the text "Err" in that
                        // tile's rectangle.
                        canvas.DrawRect(xpIndex, ypIndex, xpaIndex - xpIndex, ypaIndex - ypIndex, errPaint);
                        canvas.DrawText("Err", (xpIndex + xpaIndex) / 2, (ypIndex + ypaIndex) / 2, errTextPaint);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes only the files directly in the imagery folder. m_badUrls is not touched, so
        /// previously failed URLs are still skipped.
        /// </summary>
        public void ClearCache()
        {
            string dirPath = GetLayerDir(this.lid) + "/imagery";
            if (Directory.Exists(dirPath))
            {
                string[] files = Directory.GetFiles(dirPath);
                foreach (string file in files)
                    File.Delete(file);
            }
        }

        /// <summary>
        /// Returns the total byte length of the cached tiles, creating the folder if needed; on any
        /// error it logs the message and returns 0.
        /// </summary>
        public long getCacheStorageSize()
        {
            try
            {
                string tilesFolder = GetLayerDir(this.lid) + "/imagery";
                Directory.CreateDirectory(tilesFolder);

                string[] files = Directory.GetFiles(tilesFolder);
                long byteCount = 0;
                FileInfo fi;
                foreach (string filePath in files)
                {
                    fi = new FileInfo(filePath);
                    byteCount += fi.Length;
                }
                return byteCount;
            }
            catch(Exception ex)
            {
                MainPage.log(ex.Message);
                return 0;
            }
        }

        public string getTileUrl(string baseUrl, string format, int zoom, int tileX, int tileY)
        {
            // {-y} is the row counted from the other edge: at zoom 3, tileY 2 gives 8 - 2 - 1 = 5.
            int invY = (int)(Math.Pow(2, zoom) - tileY - 1);

            string url = format.Replace("{z}", zoom.ToString())
                                .Replace("{x}", tileX.ToString())
                                .Replace("{y}", tileY.ToString())
                                .Replace("{-y}", invY.ToString());

            return baseUrl + "/" + url;
        }

        public void openClient()
        {
            // The client is created only once and shared; later calls leave it unchanged.
            if (webClient == null)
            {
                webClient = new HttpClient();
                webClient.Timeout = TimeSpan.FromSeconds(15);
            }
        }

        public string getFileName(int lid, string dir, int zoom, int tileX, int tileY)
        {
            // Zoom is padded to two digits: lid 42, zoom 7, tile (10,20) gives "4207_10_20.png".
            return Path.Combine(dir, lid.ToString() + zoom.ToString("00") + "_" + tileX.ToString() + "_" + tileY.ToString() + ".png");
        }

        /// <summary>
        /// Returns true once the tile is saved. Request failures, non-success statuses and bodies
        /// under 1000 bytes add the URL to m_badUrls so it is not requested again, and return
        /// false.
        /// </summary>
        public async Task<bool> DownloadFile(string url, string filePath, MainPage mainPage)
        {
            if (webClient == null)
                return false;
            HttpResponseMessage response;
            int minSize = 1000;

            try
            {
                response = await webClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                if (!m_badUrls.Contains(url))
                    m_badUrls.Add(url);
                MainPage.log("Tile failed to download:" + url);
                return false;
            }

            byte[] data = await response.Content.ReadAsByteArrayAsync();

            if (data.Length >= minSize)
            {
                // FileMode.Create overwrites any file already at the path.
                FileStream f = new FileStream(filePath, FileMode.Create);
                f.Write(data, 0, data.Length);
                f.Flush();
                f.Close();
                // Asks for a redraw so the newly saved tile gets drawn.
                if (mainPage != null)
                    mainPage.queDelayedRedraw();
                return true;
            }else{
                if (!m_badUrls.Contains(url))
                {
                    m_badUrls.Add(url);
                    MainPage.log("Tile download error:" + url);
                }
            }
            return false;
        }

        public void drawArrow(SKCanvas canvas, SKPaint stroke, SKPoint p1, SKPoint p2, int xm, int ym, int d, float scaleFactor)
        {
            // Draws p1 to the midpoint, an arrow head there, then the midpoint to p2.
            canvas.DrawLine(p1.X, p1.Y, xm, ym, stroke);
            float xa;
            float ya;
            float wa, ha;
            float xb, yb;
            float ar;
            float ah;

	        // ar and ah give the direction from p1 to the midpoint, scaled by scaleFactor/d. The
	        // head's base is 12 units back along it and 4 units to each side. For p1 (0,0),
	        // midpoint (20,0), d 20 and scale 1: ar=1, ah=0, base (8,0), corners (8,4) and (8,-4).
	        ar = (xm - p1.X)*scaleFactor/d;
	        ah = (ym - p1.Y)*scaleFactor/d;
	        wa = xm - 12*ar;
	        ha = ym - 12*ah;
	        xa = wa - 4*ah;
	        ya = ha + 4*ar;
            canvas.DrawLine(xm, ym, xa, ya, stroke);
            xb = wa + 4*ah;
	        yb = ha - 4*ar;
            canvas.DrawLine(xa, ya, xb, yb, stroke);
            canvas.DrawLine(xb, yb, xm, ym, stroke);

            canvas.DrawLine(xm, ym, p2.X, p2.Y, stroke);
        }

        public static void drawLabel(SKCanvas canvas, string text, SKPaint fill, SKPaint stroke, int x, int y, double angle)
        {
            // Splits on newlines and draws each line twice, halo stroke first and fill on top.
            // Lines step down by 1.15 times the text size: 16 px at size 14.
            string[] lines = text.Split("\n".ToCharArray());
            if (angle == 0)
            {
                for (int k = 0; k < lines.Length; ++k)
                {
                    canvas.DrawText(lines[k], x, y, stroke);
                    canvas.DrawText(lines[k], x, y, fill);
                    y += (int)(fill.TextSize * 1.15);
                }
            }
            else
            {
                // Translating before rotating turns the text about the anchor point; Save and
                // Restore undo both for later drawing.
                canvas.Save();
                canvas.Translate(x, y);
                canvas.RotateRadians((float)angle);
                x = 0;
                y = 0;
                for (int k = 0; k < lines.Length; ++k)
                {
                    canvas.DrawText(lines[k], x, y, stroke);
                    canvas.DrawText(lines[k], x, y, fill);
                    y += (int)(fill.TextSize * 1.15);
                }
                canvas.Restore();
            }
        }

        public static int drawVectorSymbol(SKCanvas canvas, SKPaint fill, SKPaint stroke, int x, int y, string sym, double scaleFactor)
        {
            int sz;
            SKPoint[] shape;
            SKPath path;

            // sym is "$", then a shape letter, then size digits; null or fewer than 3 characters
            // falls back to "$c8". The size is the digits times scaleFactor, so "$c6" at scale 2
            // gives 12. Unknown letters draw a circle.
            if (sym == null || sym.Length < 3)
                sym = "$c8";

            sz = (int)(Tools.atoi(sym.Substring(2)) * scaleFactor);
            switch (sym[1])
            {
                case 's':  // ${s}quare
                    // Drawing the stroke before the fill lets the fill cover the inner half of the
                    // outline; 'p', 'x' and 'f' draw the fill first instead.
                    canvas.DrawRect(x - sz, y - sz, sz * 2, sz * 2, stroke);
                    canvas.DrawRect(x - sz, y - sz, sz * 2, sz * 2, fill);
                    break;

                case 'd':  // ${d}iamond
                    shape = new SKPoint[5];
                    shape[0] = new SKPoint(x, y - sz);
                    shape[1] = new SKPoint(x + sz, y);
                    shape[2] = new SKPoint(x, y + sz);
                    shape[3] = new SKPoint(x - sz, y);
                    shape[4] = shape[0];
                    path = new SKPath();
                    path.AddPoly(shape, true);
                    canvas.DrawPath(path, stroke);
                    canvas.DrawPath(path, fill);
                    break;

                case 't':  // ${t}riangle
                    shape = new SKPoint[4];
                    shape[0] = new SKPoint(x, y - sz);
                    shape[1] = new SKPoint(x + sz, y + sz);
                    shape[2] = new SKPoint(x - sz, y + sz);
                    shape[3] = shape[0];
                    path = new SKPath();
                    path.AddPoly(shape, true);
                    canvas.DrawPath(path, stroke);
                    canvas.DrawPath(path, fill);
                    break;

                // An eleven-point closed outline of a five-pointed star: outer points at distance
                // sz from the centre, inner points at about 0.39 sz.
                case 'r': // start${r}
                    shape = new SKPoint[11];
                    shape[0] = new SKPoint(x, y - sz);
                    shape[1] = new SKPoint((int)(x + sz * 0.231), (int)(y - sz * 0.317));
                    shape[2] = new SKPoint((int)(x + sz * 0.944), (int)(y - sz * 0.317));
                    shape[3] = new SKPoint((int)(x + sz * 0.362), (int)(y + sz * 0.119));
                    shape[4] = new SKPoint((int)(x + sz * 0.586), (int)(y + sz * 0.798));
                    shape[5] = new SKPoint(x, (int)(y + sz * 0.384));
                    shape[6] = new SKPoint((int)(x - sz * 0.586), (int)(y + sz * 0.798));
                    shape[7] = new SKPoint((int)(x - sz * 0.362), (int)(y + sz * 0.119));
                    shape[8] = new SKPoint((int)(x - sz * 0.944), (int)(y - sz * 0.317));
                    shape[9] = new SKPoint((int)(x - sz * 0.231), (int)(y - sz * 0.317));
                    shape[10] = new SKPoint(x, y - sz);
                    path = new SKPath();
                    path.AddPoly(shape, true);
                    canvas.DrawPath(path, stroke);
                    canvas.DrawPath(path, fill);
                    break;

                // A twelve-corner outline of a diagonal cross whose arm ends reach the corners of
                // the square of half-size sz.
                case 'z': // plus${z}
                    shape = new SKPoint[13];
                    shape[0] = new SKPoint(x, (int)(y - sz * 0.35));
                    shape[1] = new SKPoint((int)(x + sz * 0.65), y - sz);
                    shape[2] = new SKPoint(x + sz, (int)(y - sz * 0.65));
                    shape[3] = new SKPoint((int)(x + sz * 0.35), y);
                    shape[4] = new SKPoint(x + sz, (int)(y + sz * 0.65));
                    shape[5] = new SKPoint((int)(x + sz * 0.65), y + sz);
                    shape[6] = new SKPoint(x, (int)(y + sz * 0.35));
                    shape[7] = new SKPoint((int)(x - sz * 0.65), y + sz);
                    shape[8] = new SKPoint(x - sz, (int)(y + sz * 0.65));
                    shape[9] = new SKPoint((int)(x - sz * 0.35), y);
                    shape[10] = new SKPoint(x - sz, (int)(y - sz * 0.65));
                    shape[11] = new SKPoint((int)(x - sz * 0.65), y - sz);
                    shape[12] = new SKPoint(x, (int)(y - sz * 0.35));
                    path = new SKPath();
                    path.AddPoly(shape, true);
                    canvas.DrawPath(path, stroke);
                    canvas.DrawPath(path, fill);
                    break;

                default:  // ${c}ircle (and default)
                    canvas.DrawCircle(x, y, sz, stroke);
                    canvas.DrawCircle(x, y, sz, fill);
                    break;

                case 'p':  // ${p}lus

                    // A filled square with its outline and a vertical and a horizontal line
                    // through the centre.
                    canvas.DrawRect(x - sz, y - sz, sz * 2, sz * 2, fill);
                    canvas.DrawRect(x - sz, y - sz, sz * 2, sz * 2, stroke);
                    canvas.DrawLine(x, y - sz, x, y + sz, stroke);
                    canvas.DrawLine(x - sz, y, x + sz, y, stroke);
                    break;

                case 'x':  // Circle ${x}
                    canvas.DrawCircle(x, y, sz, fill);
                    canvas.DrawCircle(x, y, sz, stroke);
                    // 0.707 is about cos 45°, so both diagonals end on the circle.
                    canvas.DrawLine((int)(x - sz * 0.707), (int)(y - sz * 0.707), (int)(x + sz * 0.707), (int)(y + sz * 0.707), stroke);
                    canvas.DrawLine((int)(x + sz * 0.707), (int)(y - sz * 0.707), (int)(x - sz * 0.707), (int)(y + sz * 0.707), stroke);
                    break;

                case 'f':  // Fire hydrant ${f}
                    canvas.DrawRect(x - sz / 4, y - sz, (sz / 2), (sz * 2), fill);
                    canvas.DrawRect(x - sz / 4, y - sz, (sz / 2), (sz * 2), stroke);
                    canvas.DrawRect(x - sz, y - sz / 4, (sz * 2), (sz / 2), fill);
                    canvas.DrawRect(x - sz, y - sz / 4, (sz * 2), (sz / 2), stroke);
                    canvas.DrawCircle((float)(x - sz + 2.5), (float)(y - sz + 2.5), (float)(sz - 2.5), fill);
                    canvas.DrawCircle((float)(x - sz + 2.5), (float)(y - sz + 2.5), (float)(sz - 2.5), stroke);
                    break;
                
            }
            // Draw uses the returned size to lift the label above the symbol.
            return sz;
        }

        public string getLabelText(int fid, ArrayList labels)
        {
            // Linear search returning the first matching value; "" when there is no list or the
            // fid is absent.
            if (labels == null)
                return "";

            foreach (FidValPair e in labels)
                if (e.fid == fid)
                    return e.val;
            return "";
        }

        /// <summary>
        /// Returns the byte offset of the fid's entry (4 + 8j), so callers add 4, 5 or 7 to read
        /// its class bytes. It returns -1 when absent: a fid in the third entry returns 20. Only
        /// the count given in the header is scanned.
        /// </summary>
        public int getClsDataIndex(int fid, byte[] clsData)
        {
            int length;
            int ent;

            int j = 0;
            {
                length = BitConverter.ToInt32(clsData, 0);
                for (j = 0; j < length; ++j)
                {
                    ent = (j * 8 + 4);
                    int e = BitConverter.ToInt32(clsData, ent);
                    if (fid == e)
                        return ent;
                }
            }
            return -1;
        }

        public void getClosestFtrsByClick(double lon, double lat, int pointBias, ArrayList results)
        {
            // Precondition: results already holds at least one ClosestFtrResult, since results[0]
            // sets the distance to beat.
            if (!m_ready || m_tileIndex == null) return;

            int halfBias = pointBias / 2;
            ClosestFtrResult typicalBest = (ClosestFtrResult)results[0];
            // The search radius is the best iDist plus half the bias, converted from 1e-7 units to
            // degrees: iDist 1000 and bias 200 give 1100, that is 0.00011°. The box width is
            // divided by cos(lat), so at 60° it becomes 0.00022°.
            double searchDist = (typicalBest.iDist + halfBias) /1e7;
            double yextent = searchDist;  // box height in deg
            double xextent = yextent / Math.Cos(Geom.deg2rad(lat));   // box width in deg
            LatLonBox sBox = new LatLonBox(lat - yextent, lon - xextent, lat + yextent, lon + xextent);
            BinaryReader r = null;

            int length;
            int recLength;
            char recType;
            int fid;
            int vertexCount;
            int x;
            int y;
            int bestDist;
            int j;
            int recFid;
            int px, py;
            int dist;
            long ringStart;
            bool inserted;
            SPoint t0 = new SPoint(0, 0);

            int iPy = (int)(lat * 1e7);
            int iPx = (int)(lon * 1e7);
            bool hideDemolished = false;
            // Applies the same last-fill-class rule as Draw and makes sure the class table exists
            // before it is read.
            if (subClassName == "WorkOrder2" && cfg.fillCls != null && cfg.fillCls.items.Length > 1)
            {
                hideDemolished = true;
                if (m_clsData == null)
                    m_clsData = buildClsData(cfg);
            }

            // bestDist is the distance a feature must beat, in 1e-7 degree units. It shrinks as
            // closer features are found.
            bestDist = typicalBest.iDist + halfBias;
            bool isInside = false;
            // Controls whether a polygon hit gets the point-in-ring test. It is reset after every
            // record, so the record that follows a 'g' skips the test.
            bool testInside = true;

            TileEntry t;
            for (int ti = 0; ti< m_tileIndex.Count + 1; ++ti)
            {
                bool isNewFeatureLayer;
                LatLonBox lb;
                if (ti < m_tileIndex.Count)
                {
                    t = (TileEntry)m_tileIndex[ti];

                    lb = t.getFullExtents();
                    if (!lb.Overlaps(sBox)) continue;
                    r = openTileReader(t);
                    if (r == null) continue;

                    length = (int)r.BaseStream.Length;
                    isNewFeatureLayer = false;
                }
                else
                {
                    //
                    // New Feature Layer Search
                    //
                    if (m_newFtrsTile == null)
                        break;
                    // ToArray copies only the bytes written so far, so the reader's length matches
                    // the valid data.
                    byte[] data = m_newFtrsTile.ToArray();
                    r = new BinaryReader(new MemoryStream(data, false));
                    length = data.Length;
                    isNewFeatureLayer = true;
                }

                while (r.BaseStream.Position < length)
                {
                    // Every record starts with a one-byte type character and an int32 length that
                    // includes those 5 bytes.
                    recType = r.ReadChar();
                    recLength = r.ReadInt32();
                    fid = 0;
                    switch (recType)
                    {
                        case 'G':
                        case 'g':  // polygon
                            // Each polygon edge is measured against the click. The closest edge
                            // records the fid and the nearest point t0, and assumes the click is
                            // inside.
                            vertexCount = ((recLength - 9) / 8);
                            recFid = r.ReadInt32();
                            ringStart = r.BaseStream.Position;
                            x = r.ReadInt32();
                            y = r.ReadInt32();

                            for (int i = 1; i < vertexCount; ++i)
                            {
                                px = x; // sequential vertecies
                                py = y;
                                x = r.ReadInt32();
                                y = r.ReadInt32();
                                dist = Math.Abs(Geom.quickDistanceToLine(iPx, iPy, px, py, x, y, true));
                                if (dist < bestDist)
                                {
                                    fid = recFid;
                                    bestDist = dist;
                                    Geom.quickDistanceToLine(iPx, iPy, px, py, x, y, true, t0);
                                    isInside = true;
                                }
                            }
                            // When this polygon produced the best hit, its ring is re-read and
                            // tested. If the click is inside, the closest point becomes the click
                            // itself and isInside stays true; otherwise isInside becomes false.
                            if (testInside && recFid == fid)
                            {
                                SPoint[] ring = new SPoint[vertexCount];
                                r.BaseStream.Position = ringStart;
                                for (int lc = 0; lc < vertexCount; lc++)
                                {
                                    ring[lc] = new SPoint(r.ReadInt32(), r.ReadInt32());
                                }
                                if (Geom.IsPointInRing(iPx, iPy, ring))
                                {
                                    t0.x = iPx;
                                    t0.y = iPy;
                                } 
                                else isInside = false;
                            }
                            break;

                        case 'P':  // polyline
                            recFid = r.ReadInt32();
                            vertexCount = (recLength - 9) / 8;
                            if (vertexCount != 0)
                            {
                                px = r.ReadInt32();
                                py = r.ReadInt32();

                                for (int i = 1; i < vertexCount; ++i)
                                {
                                    x = px;  //sequential verticies
                                    y = py;
                                    px = r.ReadInt32();
                                    py = r.ReadInt32();
                                    // For polylines the distance is to each segment, and isInside
                                    // is always false.
                                    dist = Math.Abs(Geom.quickDistanceToLine(iPx, iPy, x, y, px, py, false));
                                    if (dist < bestDist)
                                    {
                                        fid = recFid;
                                        bestDist = dist;
                                        Geom.quickDistanceToLine(iPx, iPy, x, y, px, py, false, t0);
                                        isInside = false;
                                    }
                                }
                            }
                            break;

                        case 'S':  // symbol 
                            recFid = r.ReadInt32();
                            px = r.ReadInt32();
                            py = r.ReadInt32();
                            dist = Geom.GetDistance(iPx, iPy, px, py) - pointBias;
                            if (dist < bestDist)
                            {
                                // check for "Demolished" Ctrl

                                if (hideDemolished)
                                {
                                    // A point in the last fill class leaves the switch without
                                    // updating bestDist or fid.
                                    j = getClsDataIndex(recFid, m_clsData);
                                    if (j >= 0)
                                    {
                                        j = (int)m_clsData[j + 4];
                                        if (hideDemolished && j == cfg.fillCls.items.Length - 1)
                                            break;
                                    }
                                    //if no Demolished flag information, or if it is false, then report hit

                                }

                                bestDist = dist;
                                fid = recFid;
                                t0.x = px;
                                t0.y = py;
                                isInside = false;
                            }
                            break;

                        default:
                            // The 5 header bytes are already consumed, so recLength - 5 skips the
                            // rest of an unknown record.
                            r.ReadBytes(recLength - 5);
                            break;

                    }

                    inserted = false;
                    // A candidate exists when some record beat bestDist, unless it is an original
                    // hidden by a geometry edit.
                    if (fid != 0 && (!m_hidFtrs.Contains(fid) || isNewFeatureLayer))
                    {
                        // Insert result in ordered list of "top" candidates
                        // The first time through we can get all ftrs within pointBias of the closest feature (handled differently for line and ponts)
                        // and then keep any higher quality answers (i.e. nodes closer to click) than the best answer
                        dist = 999999999;
                        // results stays sorted by iDist, ascending, and a new entry goes before
                        // the first worse one. dist becomes the cutoff: the top entry's iDist plus
                        // half the bias. Entries beyond the cutoff are trimmed, and a candidate
                        // that fits after the last entry is appended.
                        for (int i = 0; i < results.Count; ++i)
                        {
                            typicalBest = (ClosestFtrResult)results[i];

                            if (!inserted && bestDist < typicalBest.iDist)
                            {
                                typicalBest = new ClosestFtrResult();
                                typicalBest.lid = this.lid;
                                typicalBest.fid = fid;
                                typicalBest.iDist = bestDist;
                                typicalBest.isin = isInside;
                                typicalBest.closestPt = new LatLon(t0.y / 1e7, t0.x / 1e7);
                                results.Insert(i, typicalBest);
                                inserted = true;
                            }
                            if (i == 0)
                            {
                                dist = typicalBest.iDist + halfBias;
                                //  Optimization = No need to check other candidates more than pointBias from top
                                if (bestDist > dist)
                                    break;  // absolutely no closer ents discovered - skip to next layer
                            }
                            if (typicalBest.iDist > dist)
                            {
                                //  This one and all subsequent are worse than the bestDist + half the pointBias (we include them because they are affect
                                //  which feature is displayed when all features within the pointBias area are presented for a 'choice click' and one
                                //  of them is higher on the layer priority than the current best feature
                                results.RemoveRange(i, results.Count - i);
                                break;
                            }
                            //
                            //  Check to see if this is the last feature, and then just append it, instead of duplicate logic to insert it.
                            if (!inserted && i == results.Count - 1 && bestDist < dist)
                            {
                                typicalBest = new ClosestFtrResult();
                                typicalBest.lid = this.lid;
                                typicalBest.fid = fid;
                                typicalBest.iDist = bestDist;
                                typicalBest.isin = isInside;
                                typicalBest.closestPt = new LatLon(t0.y / 1e7, t0.x / 1e7);
                                results.Add(typicalBest);
                                inserted = true;
                                break;
                            }
                        }
                        // Lowering bestDist to the cutoff means later records must come closer
                        // than it to be considered.
                        if(dist < bestDist)
                            bestDist = dist;  // if an ent was bumped off the list, decrease the bias by its column width
                    }
                    if (recType == 'g')
                        testInside = false;
                    else
                        testInside = true;
                }

                //
                // close tile
                //
                if (r!=null)
                {
                    // Each tile reader is closed before the next tile; the in-memory reader gets
                    // the same treatment.
                    r.Close();
                    r = null;
                }
            }
        }

        //============================================================================================
        //
        // Edit Layer Functions (for handling edits to an open layer)
        //
        //============================================================================================

        private void loadFtrIndex()
        {
            BinaryReader r;
            byte[] data;
            string fileName;
            ftrIndexEntry fe;

            // ftrIndex.dat holds 8-byte records: an int32 fid and an int32 offset into
            // ftrData.dat. A short tail is ignored, and a missing file leaves the index empty.
            m_ftrIndex = new ArrayList();
            fileName = Path.Combine(m_dir, "ftrIndex.dat");
            if (!File.Exists(fileName))
                return;
            r = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            while (true)
            {
                data = r.ReadBytes(8);
                if (data == null || data.Length < 8)
                    break;
                fe = new ftrIndexEntry();
                fe.ftrId = BitConverter.ToInt32(data, 0);
                // Keeps m_nextFtrId one past the largest fid seen.
                if (fe.ftrId >= m_nextFtrId)
                    m_nextFtrId = fe.ftrId + 1;
                fe.offset = BitConverter.ToInt32(data, 4);
                this.m_ftrIndex.Add(fe);
            }
            r.Close();
        }

        private void loadTileIndex()
        {
            FileStream fb;
            BinaryReader r;
            byte[] data;
            string fileName;
            TileEntry t;
            long lm;
            int minLat, minLon, size;
            char[] rc = new char[17];
            long rl;

            // A missing tile index means an empty layer; only the minimum tile size default is
            // set.
            m_tileIndex = new ArrayList();
            fileName = Path.Combine(m_dir, "tileIndex.dat");
            if (!File.Exists(fileName))
            {
                if (m_minTileSize == 0)
                    m_minTileSize = 0.03f;
                return; // This layer has nothing in it
            }
            fb = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            r = new BinaryReader(fb);
            data = r.ReadBytes(32);
            // The header is 32 bytes, of which only the first 4 (a float) are used.
            m_minTileSize = BitConverter.ToSingle(data, 0); // First 32 bytes
            while (true)
            { 
                rl = r.BaseStream.Position;
                // Each record is 25 bytes: 17 one-byte characters of file name and an int64 of
                // DateTime ticks. The record's start position is kept as fileOffset.
                data = r.ReadBytes(25);
                if (data == null || data.Length < 25)
                    break;

                t = new TileEntry();
                for (int i = 0; i < 17; ++i)
                    rc[i] = (char)data[i];

                t.file = new string(rc);
                lm = BitConverter.ToInt64(data, 17);
                t.setTime(new DateTime(lm));

                // The name's digits give the extents in hundredths of a degree: characters 1–6 min
                // lon, 7–11 min lat, 12–16 size. "012345", "04500", "00030" give lon 123.45, lat
                // 45.00 and size 0.30.
                minLon = Tools.atoi(t.file.Substring(1, 6));
                minLat = Tools.atoi(t.file.Substring(7, 5));
                size = Tools.atoi(t.file.Substring(12, 5));

                t.extents = new LatLonBox(minLat / 100.0, minLon / 100.0, size / 100.0);

                t.fileOffset = (int)rl;

                m_tileIndex.Add(t);
            }
            r.Close();
        }

        /// <summary>
        /// Matches trimmed names case-insensitively and returns the first match. Fields with a
        /// negative displayOrder are not found and give -1.
        /// </summary>
        public int getFieldIndex(string name)
        {
            FieldDef fd;
            string lname; 
            string name2 = name.Trim().ToUpper();
            for (int i = 0; i < m_fieldLayout.Count; ++i)
            {
                fd = (FieldDef)m_fieldLayout[i];
                lname = fd.name.Trim().ToUpper();
                if (name2 == lname && fd.displayOrder >= 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// With autoAddIndexes, the field takes the next physical slot and a display order one
        /// above the current maximum (at least 1). Either way it joins both lists, and
        /// m_sortedFields is not re-sorted.
        /// </summary>
        public void addNewField(FieldDef fld, bool autoAddIndexes)
        {
            if (autoAddIndexes)
            {
                fld.physicalOrder = this.m_fieldLayout.Count;
                int maxOrder = 0;
                foreach (FieldDef f in this.m_fieldLayout)
                {
                    if (f.displayOrder > maxOrder)
                        maxOrder = f.displayOrder;
                }
                fld.displayOrder = maxOrder + 1;
            }
            this.m_fieldLayout.Add(fld);
            this.m_sortedFields.Add(fld);
        }

        /// <summary>
        /// Overwrites fieldDefs.dat with "FLD:"-prefixed strings, the format loadFieldLayout reads.
        /// The in-memory lists are not changed.
        /// </summary>
        public void saveFieldDefs(ArrayList fieldDefs)
        {
            BinaryWriter w;

            w = new BinaryWriter(new FileStream(Path.Combine(m_dir, "fieldDefs.dat"), FileMode.Create, FileAccess.Write, FileShare.Read));

            foreach (FieldDef e in fieldDefs)
                w.Write("FLD:" + e.getDef());

            w.Close();
        }

        /// <summary>
        /// Appends just the path; savePicQue writes entries as "path=failCount".
        /// </summary>
        public void queNewPic(string path)
        {
            File.AppendAllText(Path.Combine(m_dir, "picQue.txt"), path + "\r\n");
        }

        /// <summary>
        /// File.OpenText throws when picQue.txt is missing; convertLegacyPics creates the file when
        /// it is absent.
        /// </summary>
        public ArrayList getPicQue()
        {
            string text;
            StreamReader r = File.OpenText(Path.Combine(GetLayerDir(this.lid), "picQue.txt"));
            ArrayList result = new ArrayList();
            while (true)
            {
                text = r.ReadLine();
                if (text == null)
                    break;
                result.Add(new QuedPic(text));
            }
            r.Close();
            return result;
        }

        public void savePicQue(ArrayList pics)
        {
            // Rewrites the whole queue file, dropping entries flagged for removal.
            string queFile = Path.Combine(GetLayerDir(this.lid), "picQue.txt");
            string text = "";
            foreach (QuedPic uf in pics)
            {
                if (!uf.remove)
                    text += uf.path + "=" + uf.failCount + "\r\n";
            }
            File.WriteAllText(queFile, text);
        }

        public void convertLegacyPics()
        {
            // Runs only when no queue file exists, seeding it from the pictures named in the edit
            // journal.
            string queFile = Path.Combine(GetLayerDir(this.lid), "picQue.txt");
            if (!File.Exists(queFile))
            {
                ArrayList newPics = GetNewDocsForUpload();
                savePicQue(newPics);
            }
        }

        private bool loadFieldLayout()
        {
            int tries;
            string src;
            string origName;

            m_fieldLayout = new ArrayList();
            m_sortedFields = new ArrayList();
            string fileName = Path.Combine(m_dir, "fieldDefs.dat");
            if (!File.Exists(fileName))
                return false;

            BinaryReader r = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));

            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                src = r.ReadString();
                if (src == null)
                    break;
                // Reading stops at the first string without the "FLD:" prefix.
                if (!src.StartsWith("FLD:"))
                    break;
                FieldDef f = new FieldDef(src.Substring(4), m_fieldLayout.Count);
                // rename duplicate names to be unique
                tries = 1;
                origName = f.name;
                // Duplicate names become "Depth", "Depth 2", "Depth 3" and so on, for up to 200
                // tries. getFieldIndex ignores fields with a negative displayOrder, so only
                // visible fields count as duplicates.
                while (getFieldIndex(f.name) >= 0)
                {
                    ++tries;
                    if (tries > 200)
                        break; // abort if too many tries
                    f.name = origName + " " + tries.ToString();
                }
                m_fieldLayout.Add(f);
                if (f.displayOrder >= 0)
                    m_sortedFields.Add(f);
            }
            r.Close();

            // Only fields with displayOrder >= 0 were added, and they are now put into display
            // order.
            m_sortedFields.Sort(new FieldDisplaySorter());

            return true;
        }

        public static string GetLayerDir(int lid)
        {
            string result;

            // Each layer's files sit in folder "L" plus the lid under LocalApplicationData; the
            // folder is created on every call.
            result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L" + lid.ToString());
            Directory.CreateDirectory(result);
            return result;
        }

        public static Ent ParseEnt(string stringForm)
        {
            // The first character of the string form picks the entity type; anything else becomes
            // a NullEnt.
            if (stringForm.StartsWith("S"))
                return new PointEnt(stringForm);

            if (stringForm.StartsWith("P"))
                return new PolyEnt(stringForm);

            if (stringForm.StartsWith("G"))
                return new AreaEnt(stringForm);

            return new NullEnt();
        }

        private void loadEdits()
        {
            string fileName;
            FileStream f;
            string line;
            char usc = (char)0x1f;
            char[] sep = new char[1];
            sep[0] = usc;
            BinaryReader r;
            string[] split;
            int fid;

            Ent e;
            byte[] buff;

            // Resets the edit state. A later call replaces the in-memory tile and the hidden list
            // instead of adding to them.
            m_nextNewFid = -1;
            if (m_newFtrsTile != null)
            {
                m_newFtrsTile.Close();
                m_newFtrsTile = null;
            }
            m_hidFtrs = new ArrayList();
            // Journal entries are length-prefixed ASCII strings as written by BinaryWriter. A
            // journal that is missing or cannot be opened means no edits.
            fileName = EditFilePath;

            // Open the Stream.
            try
            {
                f = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                return;
            }
            r = new BinaryReader(f, System.Text.Encoding.ASCII);

            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                line = r.ReadString();
                if (line.StartsWith("NEW_FTR="))
                {
                    split = line.Split(sep);
                    // New fids are negative, and m_nextNewFid is kept below the smallest one:
                    // entries -1 and -3 leave it at -4.
                    fid = Tools.atoi(split[0].Substring(8));
                    if (fid <= m_nextNewFid)
                        m_nextNewFid = fid - 1;
                    // Geometry is the second field, tagged "_geom_:"; entities that parse to
                    // NullEnt are not added to the tile.
                    if (split.Length >= 2 && split[1].StartsWith("_geom_:"))
                    {
                        e = ParseEnt(split[1].Substring(7));
                        if (e.entType != 'N')
                        {
                            if (m_newFtrsTile == null)
                                m_newFtrsTile = new MemoryStream();
                            buff = e.getBinaryForm();
                            m_newFtrsTile.Write(buff, 0, buff.Length);
                        }
                    }
                }
                if (line.StartsWith("GEOMCHG="))
                {
                    split = line.Split(sep);
                    fid = Tools.atoi(split[0].Substring(8));
                    // A GEOMCHG entry hides the original fid and adds the replacement geometry to
                    // the in-memory tile.
                    m_hidFtrs.Add(fid);
                    if (split.Length >= 2 && split[1].StartsWith("_geom_:"))
                    {
                        e = ParseEnt(split[1].Substring(7));
                        if (e.entType != 'N')
                        {
                            if (m_newFtrsTile == null)
                                m_newFtrsTile = new MemoryStream();
                            buff = e.getBinaryForm();
                            m_newFtrsTile.Write(buff, 0, buff.Length);
                        }
                    }
                }
            }
            r.Close();
        }

        /// <summary>
        /// Builds a complete attribute string. Field 0 holds forcedFid, other fields start from
        /// baseFtrData or as "", and "name:value" tags separated by 0x1f override them. With fields
        /// [ID, Name, Type] and tag "Name:Oak", the result is "-2", Oak and an empty Type joined by
        /// 0x1f.
        /// </summary>
        public string ftrTagsToFtrRec(string tagString, string baseFtrData, int forcedFid)
        {
            char gt = (char)0x1f;
            char[] sep = new char[1];
            int index;
            string name;
            string value;
            string ftrRec = "";
            string[] stringVal = new string[m_fieldLayout.Count];

            sep[0] = gt;
            string[] tags;
            if (baseFtrData == null)
            {
                for (int i = 0; i < stringVal.Length; ++i)
                    stringVal[i] = "";
            }
            else
            {
                string[] bvals = baseFtrData.Split(sep);
                for (int i = 0; i < stringVal.Length && i < bvals.Length; ++i )
                {
                    // Only visible fields are copied from the base data; hidden fields become "".
                    if (((FieldDef)m_fieldLayout[i]).displayOrder >= 0)
                        stringVal[i] = bvals[i];
                    else
                        stringVal[i] = "";
                }
            }

            tags = tagString.Split(gt);
            foreach (string tag in tags)
            {
                index = tag.IndexOf(":");
                if (index > 0)
                {
                    name = tag.Substring(0, index);  // name
                    value = tag.Substring(index + 1);      // value

                    index = this.getFieldIndex(name);
                    // index > 0 keeps tags from setting field 0 and ignores unknown names (-1).
                    // AUTOINC fields keep their existing value.
                    if (index > 0)
                    {
                        if (((FieldDef)m_fieldLayout[index]).type != FieldTypes.AUTOINC.ToString())
                            stringVal[index] = value;
                    }
                }
            }

            for (int i = 0; i < stringVal.Length; ++i)
            {
                if (i == 0)
                    ftrRec = forcedFid.ToString();
                else
                    ftrRec += gt + stringVal[i];
            }
            return ftrRec;
        }

        /// <summary>
        /// Joins the values with 0x1f and pads to the field count: ["1","A"] with 4 fields gives
        /// "1", "A" and two empty fields. A null value becomes empty.
        /// </summary>
        public string buildFtrData(string[] vals)
        {
            string result;
            char gt;
            int i;

            result = "";
            gt = (char)0x1f;
            for (i = 0; i < vals.Length; ++i)
            {
                if (i > 0) result += gt;
                if (vals[i] != null)
                    result += vals[i];
            }
            for (int j = vals.Length; j < this.m_fieldLayout.Count; ++j)
                result += gt;
            return result;
        }

        public string[] expandValueArray(string[] vals)
        {
            string[] result;

            // The same array is returned when it is already long enough; otherwise a padded copy
            // is returned.
            if (vals.Length >= this.m_fieldLayout.Count)
                return vals;

            result = new string[m_fieldLayout.Count];
            for (int i = 0; i < result.Length; ++i)
            {
                if (i < vals.Length)
                    result[i] = vals[i];
                else
                    result[i] = "";
            }
            return result;
        }

        public void insertFieldValue(ref string ftrData, string val, int fieldIndex)
        {
            char[] delim = new char[1];
            delim[0] = (char)0x1f;
            string[] values;
            int size;
            char gt;
            string[] ext;

            // Splits the string, extends it with "" when needed, sets the value and rejoins:
            // "a","b" with "x" at index 3 gives "a","b","","x".
            values = ftrData.Split(delim);
            size = values.Length;

            if (fieldIndex >= size)
            {
                ext = new string[fieldIndex + 1];
                values.CopyTo(ext, 0);
                for (int i = values.Length; i < ext.Length; ++i)
                    ext[i] = "";
                values = ext;
            }
            values[fieldIndex] = val;

            ftrData = values[0];
            for (int i = 1; i < values.Length; ++i)
            {
                gt = (char)0x1f;
                ftrData += gt + values[i];
            }
        }

        public bool getNewFeature(int fid, out FeatureRec F, out Ent E, bool readVals)
        {
            // Searches the journal for a NEW_FTR line with this fid and returns the first one that
            // carries geometry. Returns false when the journal cannot be opened or no such line
            // exists.
            FileStream f = null;
            try
            {
                f = new FileStream(this.EditFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                F = null;
                E = null;
                return false;
            }
            BinaryReader r = new BinaryReader(f, System.Text.Encoding.ASCII);
            string line;
            char usc = (char)0x1f;
            char[] sep = new char[1];
            sep[0] = usc;
            string[] split;
            int gidx;
            int fpos;

            // The trailing comma stops fid -1 from matching lines for fid -12.
            string tagline = "NEW_FTR=" + fid.ToString() + ",";

            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                line = r.ReadString();
                if (line.StartsWith(tagline))
                {
                    {
                        split = line.Split(sep);
                        fid = Tools.atoi(split[0].Substring(8));
                        if (split.Length >= 2 && split[1].StartsWith("_geom_:"))
                        {
                            r.Close();
                            E = ParseEnt(split[1].Substring(7));
                            gidx = line.IndexOf("_geom_:");
                            fpos = line.IndexOf(usc, gidx);
                            F = new FeatureRec();
                            // With readVals, the tags after the geometry become an attribute
                            // string with the fid in field 0; otherwise ftrData holds just the
                            // fid.
                            if (readVals && fpos > 0)
                                F.ftrData = this.ftrTagsToFtrRec(line.Substring(fpos + 1), null, fid);
                            else
                                F.ftrData = fid.ToString();
                            return true;
                        }
                    }
                }
            }
            r.Close();
            E = null;
            F = null;

            return false;
        }

        public ArrayList GetNewDocsForUpload()
        {
            ArrayList result;
            string journalFile;
            FileStream f;
            string line;
            char usc = (char)0x1f;
            char[] sep = new char[1];
            sep[0] = usc;
            BinaryReader r;
            string[] split;
            int d;

            // Returns an empty list when the journal cannot be opened.
            result = new ArrayList();
            journalFile = System.IO.Path.Combine(GetLayerDir(this.lid), "edits.txt");
            // Open the Stream.
            try
            {
                f = new FileStream(journalFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                return result;
            }
            r = new BinaryReader(f, System.Text.Encoding.ASCII);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                line = r.ReadString();
                if (line.StartsWith("FORMCHG=") || line.StartsWith("NEW_FTR="))
                {
                    split = line.Split(sep);
                    for (int i = 1; i < split.Length; ++i)
                    {
                        // A picture tag has ":{+}" after a field name, and the text after it is
                        // the path: "Photo:{+}a.jpg" gives "a.jpg". d > 0 requires a name before
                        // the marker.
                        d = split[i].IndexOf(":{+}");
                        if (d > 0)
                            result.Add(new QuedPic(split[i].Substring(d + 4)));
                    }
                }
            }
            r.Close();
            return result;
        }

        public List<FormEdit> GetFormEdits(int fid)
        {
            // fid 0 never has journal entries, so an empty list is returned.
            if (fid == 0)
                return new List<FormEdit>();

            string journalFile;
            FileStream f;
            string line;
            string tag1;
            string tag2;
            char usc = (char)0x1f;
            char[] sep = new char[1];
            sep[0] = usc;
            BinaryReader r;
            string[] split;
            List<FormEdit> result = new List<FormEdit>();

            journalFile = EditFilePath;
            // Open the Stream.
            try
            {
                f = new FileStream(journalFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                return new List<FormEdit>();
            }
            r = new BinaryReader(f, System.Text.Encoding.ASCII);
            tag1 = "FORMCHG=" + fid.ToString() + ",";
            tag2 = "NEW_FTR=" + fid.ToString() + ",";
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                line = r.ReadString();
                // Matching lines are read in journal order, so a later value for a field follows
                // the earlier one in the result. Geometry tags are left out.
                if (line.StartsWith(tag1) || line.StartsWith(tag2))
                {
                    split = line.Split(sep);
                    for (int i = 1; i < split.Length; ++i)
                    {
                        if (!split[i].StartsWith("_geom_:"))
                            result.Add(new FormEdit(split[i]));
                    }

                }
            }
            r.Close();
            return result;
        }

        public string EditFilePath
        {
            // The path is rebuilt on each access, and GetLayerDir creates the folder if needed.
            get { return System.IO.Path.Combine(GetLayerDir(this.lid), "edits.txt"); }
        }

        public void ApplyFormEdit(int fid, List<FormEdit> fldvals)
        {
            string line;
            BinaryWriter w;
            char usc;

            // Appends a line of the form FORMCHG=fid, followed by 0x1f-separated "field:value"
            // tags; earlier entries for the fid are kept.
            usc = (char)0x1f;
            line = "FORMCHG=" + fid.ToString() + ",";
            foreach (FormEdit e in fldvals)
                line += usc + e.fieldName + ":" + e.value;

            w = new BinaryWriter(new FileStream(this.EditFilePath, FileMode.Append, FileAccess.Write, FileShare.Read), System.Text.Encoding.ASCII);
            w.Write(line);
            w.Close();
        }

        public void ApplyGeomChangeToExistingFeature(int fid, Ent E)
        {
            string fileName;
            BinaryReader r;
            BinaryWriter w;
            string line;
            char usc;
            ArrayList originalEdits;
            string tag;
            bool skipLine;
            byte[] buff;

            // Earlier GEOMCHG lines for this fid are dropped, leaving the journal one geometry
            // change per feature.
            fileName = this.EditFilePath;
            if (File.Exists(fileName))
            {
                FileStream f = new FileStream(fileName, FileMode.Open);
                r = new BinaryReader(f, System.Text.Encoding.ASCII);
                originalEdits = new ArrayList();
                tag = "GEOMCHG=" + fid.ToString() + ",";
                skipLine = false;
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    line = r.ReadString();
                    if (line.StartsWith(tag))
                        skipLine = true;
                    else
                        originalEdits.Add(line);
                }
                r.Close();
                // The journal is rewritten only when an old line was actually dropped.
                if (skipLine)
                {
                    w = new BinaryWriter(new FileStream(fileName, FileMode.Create), System.Text.Encoding.ASCII);
                    foreach (string s in originalEdits)
                        w.Write(s);
                    w.Close();
                }
            }
            // Any earlier replacement geometry in memory is marked deleted before the new one is
            // added.
            this.removeEntFromNewFtrTile(fid);

            usc = (char)0x1f;
            line = "GEOMCHG=" + fid.ToString() + ",";
            // The fid is stamped into the entity before it is serialized, so both the text and
            // binary forms carry it.
            E.ftrId = fid;
            line += usc + "_geom_:" + E.getStringForm();
            w = new BinaryWriter(new FileStream(this.EditFilePath, FileMode.Append, FileAccess.Write, FileShare.Read), System.Text.Encoding.ASCII);
            w.Write(line);
            w.Close();

            if (m_newFtrsTile == null)
                m_newFtrsTile = new MemoryStream();
            buff = E.getBinaryForm();
            m_newFtrsTile.Write(buff, 0, buff.Length);
            // The original disk geometry is hidden from Draw and getClosestFtrsByClick.
            if (!this.m_hidFtrs.Contains(fid))
                this.m_hidFtrs.Add(fid);
        }

        public void removeEntFromNewFtrTile(int fid)
        {
            int recLength;
            int recFid;
            char type;

            // Walks records by their length and overwrites the type byte of each record with this
            // fid with '*'. Draw, readNextEnt and getClosestFtrsByClick then skip it. Nothing is
            // removed, so the stream does not shrink.
            if (m_newFtrsTile == null)
                return;
            byte[] data = m_newFtrsTile.GetBuffer();
            long length = m_newFtrsTile.Position;
            int pos = 0;
            while (pos < length)
            {
                int dp = pos;
                type = (char)data[pos++];
                recLength = BitConverter.ToInt32(data, pos);
                pos += 4;
                recFid = BitConverter.ToInt32(data, pos);
                pos += 4;
                if (recFid == fid)
                    data[dp] = (byte)'*';
                recLength -= 9;
                pos += recLength;
            }
        }

        public void ApplyNewFtrReEdit(int fid, List<FormEdit> fldvals, Ent E)
        {
            string fileName;
            BinaryReader r;
            BinaryWriter w;
            string line;
            ArrayList originalEdits;
            string tag;
            bool skipLine;

            // Drops every NEW_FTR line for this fid and its in-memory geometry, then writes the
            // feature again with the same fid.
            fileName = this.EditFilePath;
            if (File.Exists(fileName))
            {
                FileStream f = new FileStream(fileName, FileMode.Open);
                r = new BinaryReader(f, System.Text.Encoding.ASCII);
                originalEdits = new ArrayList();
                tag = "NEW_FTR=" + fid.ToString() + ",";
                skipLine = false;
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    line = r.ReadString();
                    if (line.StartsWith(tag))
                        skipLine = true;
                    else
                        originalEdits.Add(line);
                }
                r.Close();
                if (skipLine)
                {
                    w = new BinaryWriter(new FileStream(fileName, FileMode.Create), System.Text.Encoding.ASCII);
                    foreach (string s in originalEdits)
                        w.Write(s);
                    w.Close();
                }
            }
            this.removeEntFromNewFtrTile(fid);
            this.ApplyNewFtrEdit(fldvals, E, fid);
        }

        public void ApplyNewFtrEdit(List<FormEdit> fldvals, Ent E)
        {
            ApplyNewFtrEdit(fldvals, E, 0);
        }

        public void ApplyNewFtrEdit(List<FormEdit> fldvals, Ent E, int forcedFid)
        {
            string line;
            BinaryWriter w;
            char usc = (char)0x1f;
            int fid;
            // A forcedFid of 0 takes the next negative fid: with m_nextNewFid at -4, the feature
            // gets -4 and the next one -5.
            if (forcedFid == 0)
                fid = this.m_nextNewFid--;
            else
                fid = forcedFid;
            // Line format: NEW_FTR=fid, then "_geom_:" plus the geometry and any "field:value"
            // tags, each preceded by 0x1f.
            line = "NEW_FTR=" + fid.ToString() + ",";
            E.ftrId = fid;
            line += usc + "_geom_:" + E.getStringForm();
            if (fldvals != null)
                foreach (FormEdit e in fldvals)
                    line += usc + e.fieldName + ":" + e.value;

            w = new BinaryWriter(new FileStream(this.EditFilePath, FileMode.Append, FileAccess.Write, FileShare.Read), System.Text.Encoding.ASCII);
            w.Write(line);
            w.Close();
            // The new geometry is mirrored into the in-memory tile so Draw shows it without
            // reloading the journal.
            if (this.m_newFtrsTile == null)
                this.m_newFtrsTile = new MemoryStream();
            byte[] buff = E.getBinaryForm();
            m_newFtrsTile.Write(buff, 0, buff.Length);
        }
    }
}
