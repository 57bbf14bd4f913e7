/*
 * Loads a map and its layers from JSON files in the app's local data folder, and keeps a separate
 * per-map config file for the last-used time. loadFromFile reads <mid>.map and deletes it if the
 * JSON carries an error. It initializes the layers unless only the header is wanted, then reads or
 * creates the MapConfig. GetMapList uses that header-only load to list the saved maps.
 * loadFromFile guarantees a non-null layers array, which Draw, areMapEditsPending and
 * getClosestFtrsByClick rely on, and QuedPic parses queued picture entries written as path=count.
 */
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;

namespace NorvoRo
{
    public struct FidValPair
    {
        public int fid;
        public string val;
        public FidValPair(int Fid, string Val) { fid = Fid; val = Val; }
    }

    public class QuedPic
    {
        public string path;
        public int failCount;
        public bool remove;

        public QuedPic(string def)
        {
            remove = false;

            // The split is at the first '='; with no '=', or '=' as the first character, the whole
            // string is the path and failCount is zero.
            int i = def.IndexOf("=");
            if (i > 0)
            {
                path = def.Substring(0, i);
                failCount = Tools.atoi(def.Substring(i + 1));
            }
            else
            {
                path = def;
                failCount = 0;
            }
        }
    }

    /// <summary>
    /// OptIn means only the [JsonProperty] members err, map, layers and lastDownloaded are read
    /// from or written to the map JSON; mapConfig comes from its own file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Map
    {
        [JsonProperty]
        public string err;
        [JsonProperty]
        public MapProperties map;
        [JsonProperty]
        public Layer[] layers;
        [JsonProperty]
        public string lastDownloaded;

        public MapConfig mapConfig;

        /// <summary>
        /// Shared by all maps and set by loadFromFile on each failure; it is not cleared on
        /// success, so it holds the latest failure.
        /// </summary>
        public static string LastError;

        /// <summary>
        /// Full load, with every layer initialized for the given user.
        /// </summary>
        public static Map loadFromFile(int mid, string user)
        {
            return loadFromFile(mid, false, user);
        }

        /// <summary>
        /// Returns true as soon as any layer's edit file exists on disk.
        /// </summary>
        public bool areMapEditsPending()
        {
            for (int j = 0; j < layers.Length; j++)
            {
                if (File.Exists(layers[j].EditFilePath))
                    return true;
            }


            return false;
        }

        /// <summary>
        /// Linear search that returns the first matching index, or -1 when layers is null or no id
        /// matches.
        /// </summary>
        public int GetLayerIndexById(int lid)
        {
            if (layers == null)
                return -1;

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i].lid == lid)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Same search as GetLayerIndexById, but it returns the layer itself, or null.
        /// </summary>
        public Layer GetLayerById(int lid)
        {
            if (layers == null)
                return null;

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i].lid == lid)
                    return layers[i];
            }

            return null;
        }

        /// <summary>
        /// The match ignores case through String.Compare, and the first layer in array order wins.
        /// </summary>
        public Layer GetLayerByName(string name)
        {
            if (layers == null)
                return null;

            for (int i = 0; i < layers.Length; i++)
            {
                if (String.Compare(layers[i].name, name, true) == 0)
                    return layers[i];
            }

            return null;
        }

        // see if we can open every map in the local data folder
        public static ArrayList GetMapList()
        {
            string localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string[] maps = Directory.GetFiles(localPath, "*.map");

            ArrayList list = new ArrayList();
            Map m;

            foreach (string path in maps)
            {
                // The file name without its extension is the map id, so 42.map gives 42. Maps are
                // loaded header-only with no user, and files that fail to load are left out of the
                // list.
                m = Map.loadFromFile(Tools.atoi(Path.GetFileNameWithoutExtension(path)), true, null);
                if (m != null)
                    list.Add(m);
            }

            return list;
        }

        public static Map loadFromFile(int mid, bool loadMapOnly, string user)
        {
            string path = GetMapPath(mid);
            Map m;

            string pathMapConfig = GetMapConfigPath(mid);

            try
            {
                // A missing file throws and ends in the catch below, so the result is null with
                // LastError set.
                string json = File.ReadAllText(path);

                if(json == null || json.Length == 0)
                {
                    LastError = "Map file is empty";
                    return null;
                }

                JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                jsonSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
                m = (Map)JsonConvert.DeserializeObject(json, typeof(Map),jsonSettings);

                // A map file that stores a server error is deleted, so the next load of this id
                // finds no file.
                if (m.err != null)
                {
                    LastError = m.err;
                    File.Delete(path);
                    return null;
                }

                if (m.layers == null)
                {
                    // no layers, go ahead and create a blank array so we don't have to check it eveytime
                    m.layers = new Layer[0];
                }
                else
                {
                    // Header-only loads, such as those from GetMapList, skip the per-layer
                    // Initialize call.
                    if (!loadMapOnly)
                    {
                        for (int i = 0; i < m.layers.Length; i++)
                        {
                            m.layers[i].Initialize(user);
                        }
                    }
                }

                if (File.Exists(pathMapConfig))
                {
                    string json2 = File.ReadAllText(pathMapConfig);
                    m.mapConfig = (MapConfig)JsonConvert.DeserializeObject(json2, typeof(MapConfig), jsonSettings);
                }
                else
                {
                    // Without a config file the map has lastUsed set to DateTime.MinValue.
                    m.mapConfig = new MapConfig();
                    m.mapConfig.lastUsed = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading or parsing either file lands here, and a partly built
                // map is discarded.
                LastError = "Map Failed to open: " + ex.Message;
                return null;
            }

            return m;
        }

        /// <summary>
        /// Layers are drawn in array order, so later layers paint over earlier ones on the canvas.
        /// </summary>
        public void Draw(MapView view, SKCanvas canvas)
        {
            double minScale;

            for (int i = 0; i < layers.Length; i++)
            {
                Layer ll = layers[i];

                if (ll.m_ready && ll.vis != 0)
                {
                    // A positive minZoom hides the layer below that zoom. yscale is compared with
                    // CalculateScalePerZoom(minZoom), and each lower zoom halves the scale, so a
                    // smaller yscale means the view is zoomed out further.
                    if (ll.cfg.minZoom > 0)
                    {
                        minScale = MapView.CalculateScalePerZoom(ll.cfg.minZoom);

                        if (view.yscale < minScale)
                            continue;
                    }

                    ll.Draw(view, canvas);
                }
            }
        }


        public ArrayList getClosestFtrsByClick(double lon, double lat, MapView view)
        {
            // NOTE: Since we may hit multiple layers, this is tuned to
            // return quickly meaning each layer will have to vet the returned
            // nearby
            int iDist = (int)(8 / view.iyscale); // 8 meters - converted to scale of layer units

            // With iyscale 0.01, iDist above is 800 layer units and iMerge is 100000.
            int iMerge = (int)(1000 / view.iyscale);

            // The first element holds only the merge distance, so the returned list is never empty
            // even when no layer has a hit.
            ArrayList nearby = new ArrayList();

            // any time we get multiple near hits, they need to be within this distance to
            // be considered and merged.
            nearby.Add(new ClosestFtrResult(iMerge));

            for (int i = 0; i < layers.Length; i++)
            {
                // Only layers with a positive vis are searched.
                if (layers[i].vis > 0)
                    layers[i].getClosestFtrsByClick(lon, lat, iDist, nearby);
            }

            return nearby;
        }

        /// <summary>
        /// Map id 42 gives &lt;LocalApplicationData&gt;/42.map; GetMapConfigPath uses the same
        /// folder with a .mapConfig extension.
        /// </summary>
        public static string GetMapPath(int mid)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), mid.ToString() + ".map");
        }

        public static string GetMapConfigPath(int mid)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), mid.ToString() + ".mapConfig");
        }

        /// <summary>
        /// Writes only mapConfig, keyed by map.mid, and leaves the map file as it is; map and
        /// mapConfig must both be set, as they are after loadFromFile.
        /// </summary>
        public void SaveToFile()
        {
            string json = JsonConvert.SerializeObject(mapConfig);
            File.WriteAllText(GetMapConfigPath(map.mid), json);
        }
    }

    public class MapConfig
    {
        public DateTime lastUsed; // seperately maintained so that the activity
        // of the user does not change the download dates
        // so that the map is permenantly re-sorted based on activity
        // when people open maps, return from add attr, etc.
    }

    /// <summary>
    /// The map header, read from the "map" object of the map JSON; its mid also names the
    /// .mapConfig file that SaveToFile writes.
    /// </summary>
    public class MapProperties
    {
        public int mid;
        public string name;
        public int aid;
        public int sid;
        public DateTime dateCreated;
        public double lat;
        public double lon;
        public int zoom;
        public int status;
        public string startMes;
        public bool allowPublic;
        public bool incognito;
        public int[] mgrs;
    }
}
