using System;
using System.Collections.Generic;

using System.IO;

using SkiaSharp;

// JSON Serialier class for storing state settings
using Newtonsoft.Json;

namespace NorvoRo
{
    // HPR Settings Class.  This class stores all the configuration settings as serialized JSON.
    [JsonObject(MemberSerialization.OptIn)]
    public class DeviceSettings
    {
        /// <summary>
        /// OptIn on the class means only members marked JsonProperty are written to the file and
        /// read back.
        /// </summary>
        [JsonProperty]
        public int mid; // The map the these settings were saved with.  Not used anymore in DOP

        // Login variables
        [JsonProperty]
        public string user; // User id
        [JsonProperty]
        public string pwd; // Password
        [JsonProperty]
        public string domain; // DOP server instance to connect to.
        [JsonProperty]
        public string tileServer; // base address of the background tile server

        [JsonProperty]
        public int did; // device id, and int to identify the locator.  Only serial number is used to identify the devices on the servers.
        
        // GPS Settings

        [JsonProperty]
        public string gpsSource; // Bluetooth to connect to the external BT antenna
        [JsonProperty]
        public string gpsDatum; // WGS84 defualt
        [JsonProperty]
        public double gpsPoleHeight; // pole height to determine hAcc display and max outlier setting

        // Radio detection source.  Just a string.
        [JsonProperty]
        public string radioDetectionSource;

        // Ntrip Server(s)
        [JsonProperty]
        public List<NtripServerSettings> ntripServers;

        /// <summary>
        /// These defaults are used only when the file is missing or empty. A loaded file skips this
        /// constructor's values for fields it contains.
        /// </summary>
        public DeviceSettings()
        {
            domain = dmApi.m_defaultDomain;
            tileServer = "https://api.maptiler.com";
            ntripServers = new List<NtripServerSettings>();
            radioDetectionSource = ""; // v1.7 gps radio detection options moved to gps view.  This persists the setting via device save
        }

        /// <summary>
        /// Load the HPR Settings from a serialized file.
        /// </summary>
        /// <returns></returns>
        public static DeviceSettings LoadFromFile()
        {
            string myPhysicalPath = GetConfigPath();
            //Now create a new HPRSettings, give it default values, or deserialized ones
            DeviceSettings returnValue;

            // A missing file and an empty file both give default settings instead of an error.
            if (!File.Exists(myPhysicalPath))
            {
                return new DeviceSettings();
            } else
            {
                string content = File.ReadAllText(myPhysicalPath);

                if (content == null || content.Length == 0)
                {
                    return new DeviceSettings();
                }
                else
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings();

                    // Unknown keys in the file are ignored, so a file with extra fields still
                    // loads.
                    settings.MissingMemberHandling = MissingMemberHandling.Ignore;

                    returnValue = (DeviceSettings)JsonConvert.DeserializeObject(content, typeof(DeviceSettings), settings);

                }

                // Set default values if none
                if (string.IsNullOrEmpty(returnValue.gpsSource)) { returnValue.gpsSource = GpsController.NONE; }
                if (string.IsNullOrEmpty(returnValue.gpsDatum)) { returnValue.gpsDatum = "WGS84"; }
                if (string.IsNullOrEmpty(returnValue.domain)) { returnValue.domain = dmApi.m_defaultDomain; }
                // V1.7 add ntrip servers list
                if (returnValue.ntripServers == null) { returnValue.ntripServers = new List<NtripServerSettings>(); }

            }
            return returnValue;
        }

        /// <summary>
        /// Save HPR Settings as a serialized file
        /// </summary>
        public void SaveToFile()
        {
            // The whole object is written out each time, replacing the previous file.
            string json = JsonConvert.SerializeObject(this);

            string configPath = GetConfigPath();

            File.WriteAllText(configPath, json);
        }

        /// <summary>
        /// Get the full file path of the HPR Settings file
        /// </summary>
        /// <returns></returns>
        public static string GetConfigPath()
        {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Stored in the same local app data folder as the tile cache, as the single file
            // device.cfg.
            return Path.Combine(basePath, "device.cfg");
        }
    }

    // Ntrip Server Settings.  Part of HPR Settings.
    [JsonObject(MemberSerialization.OptIn)]
    public class NtripServerSettings
    {
        [JsonProperty]
        public string address;
        [JsonProperty]
        public int port;
        [JsonProperty]
        public string user;
        [JsonProperty]
        public string pwd;
        [JsonProperty]
        public string mountPoint;
        [JsonProperty]
        public int sendGGAInterval;

        [JsonProperty]
        public bool autoConnect; // Connect automatically in the background

        [JsonProperty]
        public string description; // My nickname for a server



        public NtripServerSettings()
        {
            address = "";
            // 2101 is the usual NTRIP caster port, and sendGGAInterval defaults to 10.
            port = 2101;
            user = "";
            pwd = "";
            mountPoint = "";
            sendGGAInterval = 10;
            description = "";
            autoConnect = false;
        }

        public override string ToString()
        {
            // Shown as the description if one is set, otherwise as address:port, for example
            // host:2101.
            if (description.Trim().Length > 0) { return description; }
            else { return address + ":" + port.ToString(); }
        }
    }
}
