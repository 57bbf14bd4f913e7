/*
 * Talks to a map server over HTTP for an offline field-mapping app. It logs in, lists a user's
 * maps, downloads maps, layers, basemap tiles and a datum-shift file, and uploads edited layers
 * and queued pictures. Open must run first, because it sets the domain and creates the shared
 * m_client, whose cookie handler carries the login into every later request; Close disposes that
 * client. Most calls report trouble by returning null or false and leaving a message in LastError,
 * while progress goes straight into a Label. Server replies are JSON, read with Newtonsoft into
 * the small response classes at the end.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;

namespace NorvoRo
{
public class dmApi
{
	//------------------------------------
	// Member variables
	private HttpClient m_client;
	/// <summary>
	/// Sent as the api parameter on the login URL.
	/// </summary>
	public String m_apiVersion = "x1";
	/// <summary>
	/// Message from the most recent call that set it; besides errors it can also hold "Logged in"
	/// or "truncated".
	/// </summary>
	public string LastError;

	public static Product m_product;
	/// <summary>
	/// Base URL set by Open; every later request URL is built by appending a path to it.
	/// </summary>
	private string m_instancedomain;
	public static string m_defaultDomain;

	//------------------------------------
	// For true product identification at runtime
	//
	public static string m_productName;
	public static string m_splashLogo;
	public static string m_mrgesturesLicenseKey;
	/// <summary>
	/// User id returned by a successful login and sent with GetMyMaps.
	/// </summary>
	public int m_uid;

	/// <summary>
	/// Picks the default domain, display name, splash image and gesture licence key as one matched
	/// set, according to m_product.
	/// </summary>
	public static void initProduct()
	{
		m_product = Product.Subsurface;
		if (m_product == Product.Subsurface)
		{
			m_defaultDomain = "https://fieldmaps-a.example";
			m_productName = "Subsurface Maps";
			m_splashLogo = "ssmOffline300.png";
			m_mrgesturesLicenseKey = "YOUR-MRGESTURES-LICENSE-KEY-1";
		}
		else
		{
			m_defaultDomain = "https://fieldmaps-b.example";
			m_productName = "Diamond Maps";
			m_splashLogo = "logo300Offline.png";
			m_mrgesturesLicenseKey = "YOUR-MRGESTURES-LICENSE-KEY-2";
		}
	}

	/// <summary>
	/// Holds the last ping reply body; stays empty when offline or when the request fails.
	/// </summary>
	public static String pingResponse = "";
	/// <summary>
	/// Fire-and-forget ping; since it is async void, callers can't await it and must read
	/// pingResponse afterwards. It uses its own short-lived client, not m_client, so it needs no
	/// prior Open.
	/// </summary>
	public static async void pingAsync(DeviceSettings set, MainPage mainPage)
	{
		pingResponse = "";
		if (!CrossConnectivity.Current.IsConnected)
			return;
		var handler = new HttpClientHandler()
		{
			AllowAutoRedirect = false,  // Any redirect is something wrong. iOS caught here, and goes into infinite redirect if not blocked.
			UseCookies = false
		};
		var client = new HttpClient(handler);
		client.Timeout = TimeSpan.FromSeconds(8);
		// Normalised here so the g parameter is built from a string rather than null.
		if (set.gpsSource==null) set.gpsSource = "";
		var miscInfo = DependencyService.Get<iMiscInfo>();
		string ver = miscInfo.GetVersionNumber();
		string build = miscInfo.GetBuildNumber();
		string url = set.domain + "/offlineSync.ashx?a=ping&mid=" + set.mid.ToString() + "&did=" + set.did.ToString() + "&u=" + Tools.cleanForUrl(set.user) + "&g=" + Tools.cleanForUrl(set.gpsSource) + "&b=" + build + "&v=" + ver;
		// Any failure, including the 8-second timeout or a non-success status, is swallowed and
		// leaves pingResponse empty.
		try {
			HttpResponseMessage response = await client.GetAsync(url);
	    	response.EnsureSuccessStatusCode();
	    	pingResponse = await response.Content.ReadAsStringAsync();
		} catch (Exception Ex) {
            // Nothing to do
		}
		client.Dispose();
	}

	/////////////////////////////////////////////////////////////////////////
	//  Open
	public async Task<bool> Open (string user, string pwd, string domain)
	{
		// The outer catch turns any network or parsing exception into a false return with the
		// exception text in LastError.
		try {
			if (!CrossConnectivity.Current.IsConnected) {
	        	LastError = "You are not connected to the internet";
	        	return false;
			}

			// Cookies are enabled on this handler because the client built from it is reused by
			// every later call, so any session cookie set at login goes along with them.
			var handler = new HttpClientHandler
			{
			    AllowAutoRedirect = false,  // Any redirect is something wrong. iOS caught here, and goes into infinite redirect if not blocked.
			    UseCookies = true
			};

			if (user == null || pwd == null) {
				LastError = "No user name an password provided";
				return false;
            }
			m_instancedomain = domain;
			string url = m_instancedomain + "/account.ashx?a=login";
			// The password goes through Tools.encodePwd before URL-cleaning and is sent in the
			// POST body, not the URL.
			string post = "&u=" + Tools.cleanForUrl(user) + "&p=" + Tools.cleanForUrl(Tools.encodePwd(pwd));
			string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
			url += "&time=" + Tools.cleanForUrl(now);
			url += "&api=" + m_apiVersion;

			var miscInfo = DependencyService.Get<iMiscInfo>();
			string ver = miscInfo.GetVersionNumber();
			string build = miscInfo.GetBuildNumber();
			url += "&b=" + build + "&v=" + ver;

			ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
			// Disposes any client left from an earlier Open so that repeated logins don't leak
			// clients.
			m_client?.Dispose();
			m_client = new HttpClient(handler);
			m_client.Timeout = TimeSpan.FromSeconds(60);
			HttpContent content = new StringContent(post, Encoding.UTF8, "application/x-www-form-urlencoded");
			HttpResponseMessage response = await m_client.PostAsync(url, content);
			try {
				response.EnsureSuccessStatusCode();
			} catch (Exception) {
				LastError = "Login Failed";
				return false;
			}
            string json = await response.Content.ReadAsStringAsync();
			var settings = new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore };
            StandardResponse r = JsonConvert.DeserializeObject<StandardResponse>(json, settings);
            // Success is judged only by a non-null success field; otherwise err, if present,
            // becomes the message.
            if (r.success != null) {
                LastError = "Logged in";
                m_uid = r.uid;  // Save the user id to send with others that require it
                return true;
			} else if (r.err != null) {
                LastError = r.err;
                return false;
            } else {
                LastError = "Unknown login error";
                return false;
            }
		} catch (Exception ex) {
            LastError = "Error connecting to server:" + ex.Message;
			return false;
		}
	}

		///////////////////////////////////////////////////////////////////////////
		// Get a list of the users maps
		//
		public async Task<MapRecord[]> GetMyMaps(string search)
		{
			// m_client is only created by Open, so this guard returns null before a login or after
			// Close.
			if (m_client == null) {
				LastError = "Connection has not been opened";
				return null;
			}
			string url = m_instancedomain + "/account.ashx?a=getusermaps&uid=" + m_uid.ToString() + "&maxcount=100";
			if (!String.IsNullOrEmpty(search))
				url += "&search=" + Tools.cleanForUrl(search);
			string json = await DownloadString(url);
			if (json == null)
				return null;
			var settings = new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore };
			MapListResponse r = JsonConvert.DeserializeObject<MapListResponse>(json, settings);
			if (r.err != null) {
	            LastError = r.err;
	            return null;
			}
			if (r.maps != null)
				Array.Sort(r.maps);
			// A truncated list is still returned; the "truncated" marker in LastError lets the
			// caller warn that not all maps came back.
			if (r.truncated) {
				LastError = "truncated";
			}
			return r.maps;
		}

		///////////////////////////////////////////////////////////////////////////
		//  DownloadString
		public async Task<string> DownloadString (string url)
		{
			try { 
     			HttpResponseMessage response = await m_client.GetAsync(url);
     			response.EnsureSuccessStatusCode();
     			return await response.Content.ReadAsStringAsync();
            } catch (Exception Ex) {
                LastError = "Request Timed out";
			    return null;
            }
		}

		///////////////////////////////////////////////////////////////////////////
		//  DownloadOsmTiles
		public async Task<Boolean> DownloadOsmTiles(ArrayList tiles, Label status)
		{
			int count = 0;
			// IF they make it too big, the network read/write fails and hangs
			while (tiles.Count > 16) {
				tiles.RemoveAt(tiles.Count - 1);
			}
			foreach (MissingTile mt in tiles) {
				count++;
				status.Text = "Getting basemaps " + count.ToString() + " of " + tiles.Count.ToString() + "...";
				// Each coordinate is sent with one decimal place; for example, lon -105.27 becomes
				// "-105.3".
				string url = m_instancedomain + "/offlineSync.ashx?a=getOsmTile&size=" + mt.size.ToString("0.0") + "&lon=" + mt.lon.ToString("0.0")+ "&lat=" + mt.lat.ToString("0.0");
				// The result is ignored, so a failed tile doesn't stop the loop, and a reply
				// shorter than 24 bytes is not written. The method returns true in every case that
				// gets past this loop.
				await DownloadFile(url, mt.localPath, 24);
			}
			return true;
		}

		///////////////////////////////////////////////////////////////////////////
		//  UploadLayers
		public async Task<Map> UploadLayers(int mid, Label status, int deviceId)
		{
			int fileCount = 0;
			int successCount = 0;
			int failCount = 0;
			Map map;
			try {
				var conn = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
				// Loading the local map file gives the layer list whose edit files are counted
				// here; the count is used only in the closing summary.
				map = Map.loadFromFile(mid, true, null);
				if (map == null) {
					status.Text = LastError;
					await Task.Delay(1000);
	                return null;
				}

				// Check for any edit files before doing anything else
				for (int i = 0; i < map.layers.Length; i++) {
					if (System.IO.File.Exists(map.layers[i].EditFilePath)) {
						fileCount++;
					}
				}
			} catch (Exception e) {
				status.Text = "Error while loading map";
				return null;
			}
			int timeoutCount = 0;
			var settings = new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore };
			// Records how far the current upload got, so the error message can name the step that
			// threw.
			int step = 0;
			// React to failed uploads
			string[] failChoices = new string[] { "Cancel Upload, Finish Later", "Retry This Attachment", "Delete This Attachment" };
			// Shared by the layer and picture phases, so the WiFi warning is shown at most once
			// per upload.
			Boolean networkChecked = false;
			for (int i = 0; i < map.layers.Length; i++) {
				if (System.IO.File.Exists(map.layers[i].EditFilePath)) {
					step = 113;
					try {
						step = 1;
						if (!networkChecked) {
							networkChecked = true;
							var conn = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
							// Any connection other than WiFi or Ethernet, such as cellular,
							// prompts the user, and Cancel aborts the whole upload.
							if (!conn.Contains(ConnectionProfile.WiFi) && !conn.Contains(ConnectionProfile.Ethernet)) {
								bool ans = await MainPage.Current.DisplayAlert("WARNING", "We recommend that you cancel this upload and wait until you have a WiFi connection before uploading your changes.  Do you want to continue anyway?", "Continue", "Cancel");
								if (!ans) {
				                    status.Text = "Upload aborted";
									await Task.Delay(1000);
									return null;
								}
							}
						}
						MainPage.log("Uploading layer " + map.layers[i].lid.ToString());
						status.Text = "Uploading " + map.layers[i].name + "...";
						timeoutCount = 0;

						step = 2;
						var byteContent = new ByteArrayContent(System.IO.File.ReadAllBytes(map.layers[i].EditFilePath));
						step = 3;
		        		string url = m_instancedomain + "/offlineSync.ashx?a=updatelayer&mid=" + mid.ToString() + "&lid=" + map.layers[i].lid.ToString() + "&did=" + deviceId.ToString();
						step = 4;
		        	    HttpResponseMessage response = await m_client.PostAsync(url, byteContent);
						try {
							response.EnsureSuccessStatusCode();
						} catch (Exception) {
							status.Text = "Upload timed out";
							MainPage.log("***Timed Out");
							await Task.Delay(2000);
							failCount++;
							// timeoutCount is reset to zero for each layer, so this break fires
							// only after two failures within the same pass.
							timeoutCount++;
							if (timeoutCount >= 2)
								break;
						}
						string json = await response.Content.ReadAsStringAsync();
						step = 5;
			            StandardResponse r = JsonConvert.DeserializeObject<StandardResponse>(json, settings);
			            if (r.success != null) {
							step = 6;
							successCount++;
							timeoutCount = 0;
							MainPage.log("Layer " + map.layers[i].lid.ToString() + " uploaded success.  Deleting edit file");
							// The edit file is deleted only after the server reports success, so
							// failed layers keep their edits for a later upload.
							System.IO.File.Delete(map.layers[i].EditFilePath);
			            } else if (r.err != null) {
							step = 7;
							failCount++;
							status.Text = r.err;
							MainPage.log("***" + r.err);
							await Task.Delay(3000);
						} else {
							step = 8;
			                failCount++;
			                status.Text = "Error uploading";
							MainPage.log("***Error");
							await Task.Delay(2000);
						}
						step = 9;
	        			} catch (Exception e) {
							status.Text = "Layer upload failed at step " + step.ToString() + ": " + e.Message;
							failCount++;
							MainPage.log(status.Text);
	        				await Task.Delay(4000);
						}
					}
				}

			Boolean picsAborted = false;
			// Second phase: each layer's queued pictures are uploaded one by one, with
			// per-attachment choices on failure.
			for (int i = 0; i < map.layers.Length; i++) {
				if (picsAborted)
					break;
				// Legacy versions can have a single pic named in the storyline.
				// Get it here
				map.layers[i].convertLegacyPics();

				// Queued picture entries come from the layer; files that no longer exist are
				// marked for removal and skipped.
				ArrayList pics = map.layers[i].getPicQue();
				if (pics != null && pics.Count > 0) {
					step = 101;
					if (!networkChecked) {
						networkChecked = true;
						var conn = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
						if (!conn.Contains(ConnectionProfile.WiFi) && !conn.Contains(ConnectionProfile.Ethernet)) {
							bool ans = await MainPage.Current.DisplayAlert("WARNING", "We recommend that you cancel this upload and wait until you have a WiFi connection before uploading your changes.  Do you want to continue anyway?", "Continue", "Cancel");
							if (!ans) {
			                    status.Text = "Upload aborted";
								await Task.Delay(1000);
								return null;
							}
						}
					}

					status.Text = "Uploading pics...";
					step = 102;
					int picCount = 0;
					foreach (QuedPic p in pics) {

						// Inside this loop, continue retries the same picture and break moves on
						// to the next one. Every path that ends an attempt either marks p.remove
						// or sets picsAborted.
						while (true) {  // so a retry always starts this attachment again
							string shortName = "";
							try {
								if (!System.IO.File.Exists(p.path)) {
									p.remove = true;
									break;  // To skip this p
								}
								step = 103;
								int size;
								int sum;
								// Size and a sampled byte sum are sent with the upload so the
								// server can check what it received.
								CalculateFastFileChecksum(p.path, out size, out sum);
								picCount++;
								byte[] bytes = System.IO.File.ReadAllBytes(p.path);
								step = 104;
								var byteContent = new ByteArrayContent(bytes);
								step = 105;
								shortName = Path.GetFileName(p.path);
								step = 106;
								status.Text = "Uploading " + shortName;
								step = 107;
								string url = m_instancedomain + "/vtlayer.ashx?a=uploadimgdata&format=raw&replace=1&l=" + map.layers[i].lid.ToString() + "&did=" + deviceId.ToString() + "&name=" + Tools.cleanForUrl(shortName);
								url += "&sizecheck=" + size.ToString() + "&sumcheck=" + sum.ToString();
								step = 108;

								// The body is sent raw as octet-stream, matching format=raw in the
								// URL.
								byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
						        HttpResponseMessage response = null;
								response = await m_client.PostAsync(url, byteContent);
								try {
									response.EnsureSuccessStatusCode();
								} catch (Exception Ex) { // Timeout
									string failResp = await MainPage.Current.DisplayActionSheet("'" + shortName + "' Upload Timed Out", null, null, failChoices);
									if (failResp == failChoices[0]) {
										status.Text = "Attachment Uploads canceled";
										failCount++;
										await Task.Delay(1000);
		                                picsAborted = true;
										break;
									} else if (failResp == failChoices[1]) {
										continue;  // Retry this attachment
									} else {
										// remove/delete the problem pic
										p.remove = true;
										System.IO.File.Delete(p.path);
										break;
									}
							    }
								step = 109;
					            string json = await response.Content.ReadAsStringAsync();
								step = 110;
					            StandardResponse r = JsonConvert.DeserializeObject<StandardResponse>(json, settings);
					            if (r.success != null) {
									step = 111;
									timeoutCount = 0;
									// The local file is deleted and the entry marked removed only
									// after the server confirms the upload.
									System.IO.File.Delete(p.path);
									p.remove = true;
					            } else {
					                if (r.err == null)
										r.err = "Unknown error";
									string mes = "'" + shortName + "' upload failed.  " + r.err;
									await MainPage.Current.DisplayAlert("Attachment Upload Failed", mes, "OK");
									string failResp = await MainPage.Current.DisplayActionSheet("Attachment Upload Failed", null, null, failChoices);
									if (failResp == failChoices[0]) {
										status.Text = "Attachment Uploads canceled";
										failCount++;
										await Task.Delay(1000);
			                            picsAborted = true;
										break;
									} else if (failResp == failChoices[1]) {
										continue;  // Retry this attachment
									} else {
										//  DELETE the attachment
										p.remove = true;
										System.IO.File.Delete(p.path);
										break;
									}
					            }
								step = 112;
								break;
							} catch (Exception e) {
								string mes2 = "An error occurred while uploading '" + shortName + "' at step " + step.ToString() + " : " + e.Message;
								await MainPage.Current.DisplayAlert("Attachment Upload Failed", mes2, "OK");
								string failResp = await MainPage.Current.DisplayActionSheet("Attachment Upload Failed", null, null, failChoices);
								if (failResp == failChoices[0]) {
									status.Text = "Attachment Uploads canceled";
									failCount++;
									await Task.Delay(1000);
			                        picsAborted = true;
									break;
								} else if (failResp == failChoices[1]) {
									continue;  // Retry this attachment
								} else {
									//  DELETE the attachment
									p.remove = true;
									System.IO.File.Delete(p.path);
									break;
								}
                           }
						}
						if (picsAborted)
							break;  // break out of the P loop
					}
					// Save the que file with the pic list
					map.layers[i].savePicQue(pics);
	             }
			}

			// For example, 2 successes out of 3 edit files with one failure gives "2 of 3 layers
			// updated 1 errors". failCount also counts cancelled picture uploads.
			string results = successCount.ToString() + " of " + fileCount.ToString() + " layers updated";
			if (failCount > 0)
				results += " " + failCount.ToString() + " errors";
            status.Text = results;
            MainPage.log(status.Text);
			await Task.Delay(2000);

			return null;
		}

		/// <summary>
		/// Samples rather than hashes the file. It reads up to 4 bytes at every checksumJump offset
		/// and sums them as unsigned values. For a 40,000-byte file it reads at 0, 16,000 and
		/// 32,000, so 12 bytes are summed. A missing file gives size 0, sum 0 and a false return.
		/// </summary>
		private bool CalculateFastFileChecksum(string filePath, out int size, out int checksum)
		{
			if (!System.IO.File.Exists(filePath)) {
				size = 0;
				checksum = 0;
				return false;
			}
			const int checksumJump = 16000; // must match value in server code UploadImageData()
			// FileShare.ReadWrite lets the file be opened while another handle still has it open
			// for writing.
			FileStream stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
			size = (int)stream.Length;  // Warning - supports only 2GB files
			checksum = 0;
			byte[] buf = new byte[4];
			for (int i = 0; i < size; i += checksumJump) {
				stream.Seek(i, SeekOrigin.Begin);
				int len = stream.Read(buf, 0, 4);
				for (int j = 0; j < len; j++) {
					checksum += (int)buf[j];
				}
			}

			stream.Close();
			return true;
		}

		///////////////////////////////////////////////////////////////////////////
		//  CheckForDatumShiftUpdate
		public async Task<Boolean> CheckForDatumShiftUpdate()
		{
			string fn = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			fn = Path.Combine(fn, "nad83shift.dat");
			string meta = Path.ChangeExtension(fn, "meta");
			// With no meta file yet, this default timestamp is sent, so the server sees the device
			// as having no copy.
			string time = "00000000";
			if (System.IO.File.Exists(meta)) {
				time = File.ReadAllText(meta);
			}
			string url = m_instancedomain + "/offlineSync.ashx?a=filecheck&file=nad83shift.dat&time=" + time;
			string json = await DownloadString(url);
			if (json == null) 
				return false;
			var settings = new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore };
			FileCheckResponse r = JsonConvert.DeserializeObject<FileCheckResponse>(json, settings);
			if (r.err!= null)
				return false;
			// The server sends a downloadUrl only when it wants the file fetched. After a
			// successful download the server's timestamp is saved, so the next check compares
			// against it.
			if (r.downloadUrl != null) {
				if (!await DownloadFile(r.downloadUrl, fn))
					return false;
				System.IO.File.WriteAllText(meta, r.timestamp);
				return true;
			}
			return false;
		}

		///////////////////////////////////////////////////////////////////////////
		//  DownloadMapAndLayers
		public async Task<Map> DownloadMapAndLayers(int mid, Label status)
		{
			status.Text = "Downloading Map... (0%)";
			string fn = Map.GetMapPath(mid);
			string url = m_instancedomain + "/offlineSync.ashx?a=getmap&mid=" + mid.ToString();
			if (!await DownloadFile(url, fn)) {
				status.Text = LastError;
				return null;
			}
			Map map = Map.loadFromFile(mid, true, null);
			if (map == null) {
				status.Text = LastError;
				return null;
			}

			status.Text = "Loading Layers...(9%)";
			// The map file counts as the first 10%, and the remaining 90% is split across layers.
			// With 3 layers, each is worth 30%, so the labels show 10, 40 and 70%.
			double pct = 10.0;
			double percentPerLayer;
			if (map.layers.Length != 0)
				percentPerLayer = 90.0 / (double)map.layers.Length;
			else
				percentPerLayer = 1.0;

			// Download individual layers
			int layerErrors = 0;
			for (Int32 i = 0; i < map.layers.Length; i++) {
				status.Text = "Downloading " + map.layers[i].name + "... (" + pct.ToString("0") + "%)";
				// A failed layer is counted but doesn't stop the others, and the map is returned
				// even when some layers failed.
				if (!await DownloadLayer(map.layers[i].lid, mid))
					layerErrors++;
				pct += percentPerLayer;  // Always go to 100 at the end
			}
			String message = "";
			if (map.layers.Length == 0) {  // Specifically called out, because otherwise it showed "Download Complete with 0 of 0 layer errors
				message = "Download Complete.  Map has no layers";
			} else if (layerErrors > 0) {
				message = "Error: " + layerErrors.ToString() + " of " + map.layers.Length.ToString() + " layers failed to download";
			} else {
				message = "Download Complete";
			}

			status.Text = message;
			return map;
		}

		///////////////////////////////////////////////////////////////////////////
		//  DownloadLayer
		public async Task<Boolean> DownloadLayer(int lid, int mid)
		{
		    string zipPath;
		    // The zip is saved inside the layer's own folder, and that same folder is where it is
		    // extracted.
		    string dir = Layer.GetLayerDir(lid);  // Will create it if it doesn't exit
		    zipPath = Path.Combine(dir, "download.zip");
			string url = m_instancedomain + "/offlineSync.ashx?a=getlayer&lid=" + lid.ToString() + "&mid=" + mid.ToString();
			string json = await DownloadString(url);
			if (json == null)
				return false;
			var settings = new Newtonsoft.Json.JsonSerializerSettings { MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore };
			DownloadLayerResponse r = JsonConvert.DeserializeObject<DownloadLayerResponse>(json, settings);
			// No zipfile in the reply means nothing to fetch, and the method still reports
			// success.
			if (r.zipfile != null) {
				// zipfile is a path relative to the instance domain.
				if (!await DownloadFile(m_instancedomain + "/" + r.zipfile, zipPath))
					return false;
				// Extraction is skipped and false returned if any entry would land outside the
				// layer folder.
				if (!ZipEntriesStayInside(zipPath, dir))
					return false;
				Tools.Unzip(zipPath, dir); // Writes the unzipped files, converting rN.update into rN.geojson
			}
			return true;
		}

		/// <summary>
		/// A zip that was never written, such as after an empty download, counts as passing. Any
		/// exception while reading the archive gives false.
		/// </summary>
		private static bool ZipEntriesStayInside(string zipPath, string dir)
		{
			if (!System.IO.File.Exists(zipPath))
				return true;
			try {
				string baseDir = Path.GetFullPath(dir);
				// The trailing separator stops a sibling such as "dir2" from passing the prefix
				// test for "dir".
				if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
					baseDir += Path.DirectorySeparatorChar;
				using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath)) {
					foreach (var entry in archive.Entries) {
						// An entry named "../x" resolves to the parent of the layer folder, fails
						// the StartsWith test and rejects the whole archive.
						string target = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
						if (!target.StartsWith(baseDir, StringComparison.Ordinal))
							return false;
					}
				}
				return true;
			} catch (Exception) {
				return false;
			}
		}

		///////////////////////////////////////////////////////////////////////////
		//  DownloadFile
		public async Task<Boolean> DownloadFile(string url, string filePath)
		{
			try { 
     			HttpResponseMessage response = await m_client.GetAsync(url);
     			response.EnsureSuccessStatusCode();
     			byte[] bytes = await response.Content.ReadAsByteArrayAsync();
     			// Zero length can happen because our api abandons layer downloads that are empty
				if (bytes.Length > 0)
     				File.WriteAllBytes(filePath, bytes);
				return true;
            } catch (Exception Ex) {
                LastError = "Request Timed out";
			    return false;
            }
		}

		///////////////////////////////////////////////////////////////////////////
		//  DownloadFile with a minimum size override
		public async Task<Boolean> DownloadFile(string url, string filePath, int minSize)
		{
			HttpResponseMessage response;
			try {
				response = await m_client.GetAsync(url);
     			response.EnsureSuccessStatusCode();
            } catch (Exception Ex) {
                LastError = "Request Timed out";
			    return false;
            }
     			byte[] bytes = await response.Content.ReadAsByteArrayAsync();
     			// Zero length can happen because our api abandons layer downloads that are empty
				if (bytes.Length > 0 && bytes.Length >= minSize)
     				File.WriteAllBytes(filePath, bytes);
				return true;
		}	

		///////////////////////////////////////////////////////////////////////////
		//  Close
		public void Close()
		{
			// After this, calls that need m_client fail until Open runs again; DownloadString then
			// returns null.
			if (m_client != null) {
				m_client.Dispose();
				m_client = null;
			}
		}
	}


// Object passed back as a response (one way)
public class StandardResponse
{
    /// <summary>
    /// A non-null value marks success; the text itself is not read.
    /// </summary>
    public string success;
    public string err;
    /// <summary>
    /// Filled only by the login reply and kept in m_uid.
    /// </summary>
    public int uid;
}

// Object passed back as a response (one way)
public class MapRecord : IComparable
{
    public int mid;
    public string name;
    public int aid;  // Account ID
    public int sid;  // Style ID
    public String dateCreated;
    public double lat;
    public double lon;
    public int zoom;
    public int status; // 0 - not complete, 1 - complete, 2 - corrupt
    public string startMes;  // Shorter version
	public int[] mgrs;  // Optional
	public override string ToString()
	{
		return name;
	}
    /// <summary>
    /// Casts without a type check, so sorting an array of anything other than MapRecord would
    /// throw. It compares names with string.CompareTo, which is culture-sensitive.
    /// </summary>
    public int CompareTo(object obj)
    {
    	// Used for array sorting
        MapRecord mr = (MapRecord)obj;
        return name.CompareTo(mr.name);
    }
}

class MapListResponse
{
    public string success;
    public string err;
    /// <summary>
    /// Set when the server stopped at the requested maxcount; GetMyMaps turns it into the
    /// "truncated" message.
    /// </summary>
    public Boolean truncated; // Changed to list up to 100
	public MapRecord[] maps;
}


} // end NorvoRo namespace
