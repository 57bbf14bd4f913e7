/*
 * Turns GPS input from several sources (the device's own location service, a Trimble Mobile
 * Manager listener, a Bluetooth GNSS receiver, or a named MFi accessory) into one shared position
 * with accuracy, elevation, fix quality and metadata, and draws it on the map. Providers deliver
 * fixes either as NMEA text through processPacket or as platform location events, and both paths
 * end in setPosition and UpdatePosition. setPosition can move WGS84 coordinates onto NAD83 using
 * the nad83shift.dat table. UpdatePosition only raises redraw flags, and a 500 ms timer started by
 * Connect turns them into canvas invalidations. The setup and NTRIP forms edit the saved settings
 * and poll this shared state once a second to refresh their labels.
 */
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using System.Collections;
using System.Net.Sockets;

namespace NorvoRo
{
	/// <summary>
	/// One instance per MainPage holds the current fix in public fields that providers and views
	/// read and write directly. Connect must run before any fix arrives for the redraw timer to
	/// repaint, and Disconnect stops every provider and wipes the fix.
	/// </summary>
	public class GpsController
	{
		// Constants
		public const string NONE = "GPS Off";
		public const string ONBOARD = "Device's Location Services";
		public const string TMM = "Trimble Mobile Manager";
		public const string BTD = "Scan for Bluetooth Devices";

		// Exposed position fields
		public double lat = 0;
		public double lon = 0;
		/// <summary>
		/// The coordinates exactly as the provider reported them, before setPosition applies a
		/// shift; the metadata shows them when a shift was applied.
		/// </summary>
		public double rawLat = 0;
		public double rawLon = 0;
		/// <summary>
		/// For GGA fixes this value already has the pole height taken off by setElevation; RMC
		/// fixes set it to 0, and Core Location fixes convert the altitude without removing the
		/// pole height.
		/// </summary>
		public double elev = 0;           // feet
		/// <summary>
		/// Clear sets this to 999.9 and clear sets it to 0. It sizes the accuracy circle in
		/// DrawLocation and is checked by hasFix.
		/// </summary>
		public double uncertainty;         // meters
		public string hdop;
		public DateTime timeOfFix;
		public string qualityOfFix = "";
		public string metadata = "";
		public string lastError = "";

		// Following modes
		public bool following;
		/// <summary>
		/// When set, the next fix zooms the map to it, but only when following is off, because
		/// UpdatePosition returns from the following branch first.
		/// </summary>
		public bool zoomToNextFix;
		/// <summary>
		/// Tells UpdatePosition to skip the pan-into-view step for exactly one fix; that call
		/// clears it again, and so does OnViewChanged.
		/// </summary>
		public bool suppressFollow;

		// Canvas overlays
		SKCanvasView overlayCanvas;
		/// <summary>
		/// Invalidated by the redraw timer after a fix pans or zooms the view; overlayCanvas is
		/// invalidated on every fix.
		/// </summary>
		SKCanvasView mapCanvas;

		// Providers
		IGeolocation m_coreLocation;
		/// <summary>
		/// Android-only provider fetched through DependencyService; Disconnect stops it but keeps
		/// the reference, so the next Connect reuses it.
		/// </summary>
		public iLocationService m_coreLocation2;
		TmmListener m_tmm;
		MainPage m_mainPage;
		public BtGpsDevice m_btDevice;
		public iMfiBTDevice m_mfiDevice;

		/// <summary>
		/// Set by DoSetupForm. While it is visible, showGpsMessage writes there instead of raising
		/// an alert.
		/// </summary>
		Label m_statusLabel;
		private Button m_ntripSetupBtn;
		private Entry m_ntripStatusEntry;

		/// <summary>
		/// Written by UpdatePosition and read and cleared by the redraw timer, so several fixes
		/// inside one 500 ms tick cause just one invalidation per canvas.
		/// </summary>
		bool m_redrawOverlayCanvas = false;
		bool m_redrawMapCanvas = false;
		/// <summary>
		/// The counter identifies the newest timer so an older timer loop ends itself once another
		/// start has replaced it.
		/// </summary>
		bool m_redrawTimerRunning;
		int m_redrawTimerNumber;
		/// <summary>
		/// The last computed datum offset, reused while fixes stay at the same point so the shift
		/// file is not scanned again.
		/// </summary>
		datumShiftInstance m_lastShift;

		/// <summary>
		/// Full names from the last Bluetooth scan, kept so that the short names shown in the
		/// picker can be mapped back to the full stored name.
		/// </summary>
		ArrayList lastFullNameBTDeviceList;


		/// <summary>
		/// Set by each successful Connect branch and cleared by Disconnect. DoSetupForm shows NONE
		/// as the source whenever this is false.
		/// </summary>
		public bool m_isRunning = false;
		/// <summary>
		/// Chooses the Bluetooth branch of Connect over the MFi branch for device-name sources.
		/// DoSourcePicker_Callback sets it, so it reflects the last picker choice.
		/// </summary>
		public bool m_isBle = false;
		private RadioDetectionListener m_rd;
		/// <summary>
		/// Used by Disconnect. Unlike Clear, it leaves uncertainty at 0, sets lastError to
		/// "Disconnected", and does not touch the following flags.
		/// </summary>
		private void clear()
		{
			lat = 0;
			lon = 0;
			elev = 0;
			uncertainty = 0;
			hdop = "";
			this.timeOfFix = DateTime.MinValue;
			qualityOfFix = "";
			metadata = "";
			lastError = "Disconnected";
		}

		/// <summary>
		/// Subtracts the saved pole height. Example: 1000 ft reported with a 6.5 ft pole gives elev
		/// 993.5.
		/// </summary>
		public void setElevation(double feet)
		{
			elev = feet - m_mainPage.m_deviceSettings.gpsPoleHeight;
		}
		/// <summary>
		/// Stores the raw point and sets lat/lon, shifted or not. Returns true only when a datum
		/// shift was applied, and callers use that to add the raw values to the metadata.
		/// </summary>
		public bool setPosition(double Lat, double Lon, bool isRtk)
		{
			bool doDatumShift = false;

			// "PERRTK" shifts only RTK fixes; "NAD83" shifts every fix; any other datum setting
			// leaves the coordinates unchanged.
			if (m_mainPage.m_deviceSettings.gpsDatum == "PERRTK" && isRtk)
			{
				doDatumShift = true;
			}
			if (m_mainPage.m_deviceSettings.gpsDatum == "NAD83")
			{
				doDatumShift = true;
			}

			rawLat = Lat;
			rawLon = Lon;

			if (doDatumShift)
			{
				// When m_lastShift.isSame accepts this point, the cached dlat/dlon offset is
				// reused and the file is not read.
				if (m_lastShift == null)
				{
					m_lastShift = new datumShiftInstance();
				}

				if (m_lastShift.isSame(Lat, Lon))
				{
					lat = Lat + m_lastShift.dlat;
					lon = Lon + m_lastShift.dlon;
					return true;
				}

				string folderPath;
				folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				folderPath = Path.Combine(folderPath, "nad83shift.dat");

				// Without the file the fix falls through and is stored unshifted, and the method
				// returns false.
				if (File.Exists(folderPath))
				{
					FileStream fileStream = new FileStream(folderPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					long length = fileStream.Length;

					double wgs84lat, wgs84lon, nad83lat, nad83lon;
					// Only table rows closer than 10 degrees (plain distance in lat/lon degrees)
					// can be picked; the nearest one wins.
					double minDist = 10;
					LatLon ans = new LatLon(0, 0);
					BinaryReader binaryReader = new BinaryReader(fileStream);
					while (true)
					{
						// Each row is four doubles, 32 bytes: WGS84 lat, lon, then NAD83 lat, lon.
						// The loop stops when fewer than 32 bytes remain, so a trailing partial
						// row is ignored.
						if (binaryReader.BaseStream.Position > (binaryReader.BaseStream.Length - 32))
						{
							break;
						}
						wgs84lat = binaryReader.ReadDouble();
						wgs84lon = binaryReader.ReadDouble();
						nad83lat = binaryReader.ReadDouble();
						nad83lon = binaryReader.ReadDouble();
						double dist = Math.Sqrt(Math.Pow(Lat - wgs84lat, 2.0) + Math.Pow(Lon - wgs84lon, 2.0));
						if (dist < minDist)
						{
							// The nearest row's NAD83-minus-WGS84 difference is added to the fix.
							// Example: Lat 40.0 with a row of 40.01 / 40.01001 gives 40.00001.
							ans.lat = Lat + nad83lat - wgs84lat;
							ans.lon = Lon + nad83lon - wgs84lon;
							minDist = dist;
						}
					}
					binaryReader.Close();
					// When no row was within 10 degrees, no shift is cached and the fix is stored
					// as received.
					if (minDist < 10)
					{
						m_lastShift = new datumShiftInstance(Lat, Lon, ans.lat, ans.lon);
						lat = Lat + m_lastShift.dlat;
						lon = Lon + m_lastShift.dlon;
						return true;
					}
				}

			}

			// Reached when no shift is wanted or none could be computed; lat/lon then equal the
			// raw values.
			lat = Lat;
			lon = Lon;

			return false;

		}
		/// <summary>
		/// False when the last fix is older than maxAgeSeconds or less accurate than
		/// maxAccuracyMeters. A maxAccuracyMeters of 0 turns off the accuracy test. After Clear,
		/// timeOfFix is DateTime.MinValue, so any reasonable age limit fails.
		/// </summary>
		public bool hasFix(double maxAgeSeconds, double maxAccuracyMeters)
		{
			TimeSpan diff = DateTime.Now - this.timeOfFix;
			if (diff.TotalSeconds > maxAgeSeconds) return false;
			if (maxAccuracyMeters != 0)
			{
				if (this.uncertainty > maxAccuracyMeters) return false;
			}
			return true;
		}

		/// <summary>
		/// Only stores references and resets state; no provider starts until Connect.
		/// </summary>
		public GpsController(MainPage mainPage, SKCanvasView overlay, SKCanvasView map)
		{
			m_mainPage = mainPage;
			overlayCanvas = overlay;
			mapCanvas = map;
			Clear();
		}

		/// <summary>
		/// Repeated calls while a timer is running are ignored. Each tick invalidates only the
		/// canvases whose flags UpdatePosition raised since the last tick.
		/// </summary>
		void startRedrawTimer()
		{
			if (m_redrawTimerRunning) return;
			m_redrawTimerRunning = true;
			// The number captured here lets a timer from an earlier connect notice a newer one and
			// stop.
			int timerNumber = ++m_redrawTimerNumber;
			Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
			{
				// Returning false ends the timer. stopRedrawTimer just clears the flag, so the
				// timer stops on its next tick, even when a later connect started another.
				if (!m_redrawTimerRunning || timerNumber != m_redrawTimerNumber) return false;
				if (m_redrawMapCanvas)
				{
					m_redrawMapCanvas = false;
					mapCanvas.InvalidateSurface();
				}
				if (m_redrawOverlayCanvas)
				{
					m_redrawOverlayCanvas = false;
					overlayCanvas.InvalidateSurface();
				}

				return true;
			});
		}

		/// <summary>
		/// Does not cancel the timer directly; the timer sees the cleared flag on its next tick and
		/// returns false.
		/// </summary>
		void stopRedrawTimer()
		{
			m_redrawTimerRunning = false;
		}

		/// <summary>
		/// Fetches the platform Bluetooth implementation once and keeps it for later Connect and
		/// scan calls.
		/// </summary>
		public void createBluetoothInterface()
		{
			if (m_btDevice == null)
			{
				m_btDevice = DependencyService.Get<BtGpsDevice>();

			}
		}

		/// <summary>
		/// A press with an active provider only re-centres on the next fix. Otherwise it tries the
		/// saved source, and the setup form opens if that fails.
		/// </summary>
		public async void GpsButtonClicked()
		{
			if (m_mainPage.m_deviceSettings.gpsSource == null) m_mainPage.m_deviceSettings.gpsSource = NONE;

			if (!ZoomTo())
			{
				// Connect or bring up the configuration form
				if (!await Connect())
				{
					DoSetupForm();
				}
			}
		}

		/// <summary>
		/// Checks the providers in a fixed order and, on the first active one, turns on follow and
		/// zoom for the next fix. Returns false when none is active.
		/// </summary>
		public bool ZoomTo()
		{
			// Follow and zoom to the next fix if a provider is active
			if (m_btDevice != null && m_btDevice.IsRunning())
			{
				zoomToNextFix = true;
				following = true;
				return true;
			}
			if (m_mfiDevice != null && m_mfiDevice.IsRunning())
			{
				zoomToNextFix = true;
				following = true;
				return true;
			}
			// Core Location counts as active just by being assigned, because Disconnect and the
			// failed Connect paths set it back to null.
			if (m_coreLocation != null)
			{
				zoomToNextFix = true;
				following = true;
				return true;
			}
			if (m_coreLocation2 != null && m_coreLocation2.IsRunning())
			{
				zoomToNextFix = true;
				following = true;
				return true;
			}
			if (m_tmm != null && m_tmm.IsRunning())
			{
				zoomToNextFix = true;
				following = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// With the setup form open, the message replaces the status text. Otherwise formOnly
		/// decides whether an alert appears, and true means the message is dropped.
		/// </summary>
		public void showGpsMessage(string mes, bool formOnly)
		{
			if (m_statusLabel != null && m_statusLabel.IsVisible)
			{
				m_statusLabel.Text = mes;
				return;
			}
			if (!formOnly)
			{
				m_mainPage.DisplayAlert("GPS", mes, "OK");
			}
		}

		/// <summary>
		/// Stops every provider that exists, not just the one selected, then resets the fix with
		/// clear. The NTRIP label is hidden first and the redraw timer told to stop.
		/// </summary>
		public void Disconnect()
		{
			MainPage.Current.ShowNtripLabel(false);
			stopRedrawTimer();

			// Disconnect any interfaces we have
			if (m_btDevice != null && m_btDevice.IsRunning())
			{
				m_btDevice.Stop();
			}

			if (m_mfiDevice != null && m_mfiDevice.IsRunning())
			{
				m_mfiDevice.Stop();
			}

			if (m_coreLocation != null && m_coreLocation.IsListeningForeground) { m_coreLocation.StopListeningForeground(); }
			// The handler is removed before the reference is dropped so a later Connect cannot add
			// a second subscription.
			if (m_coreLocation != null) { m_coreLocation.LocationChanged -= coreLocation_PositionChanged; m_coreLocation = null; }
			// The TMM and Android location objects are stopped but kept, and the next Connect
			// reuses them.
			if (m_coreLocation2 != null) { m_coreLocation2.Stop(); }
			if (m_tmm != null) { m_tmm.stop(); }

			if (m_statusLabel != null && m_statusLabel.IsVisible)
			{
				lastError = "Disconnected";
			}
			this.m_isRunning = false;
			clear();
		}

		public async void DoRd8100Test()
		{
		}

		/// <summary>
		/// Starts the provider named by gpsSource and returns true once it is running; on success
		/// it also turns on follow, zoom-to-next-fix and the redraw timer. Clear runs first so a
		/// stale fix from an earlier provider is not shown. Failures in the Bluetooth and MFi
		/// branches reset gpsSource to NONE in memory.
		/// </summary>
		public async Task<Boolean> Connect()
		{
			if (String.IsNullOrEmpty(m_mainPage.m_deviceSettings.gpsSource))
				m_mainPage.m_deviceSettings.gpsSource = GpsController.NONE;

			Clear();

			// If the user wants to use onboard location services
			if (m_mainPage.m_deviceSettings.gpsSource == ONBOARD)
			{
				// NTRIP correction setup only applies to Bluetooth or MFi receivers, so the button
				// is disabled for onboard and TMM sources and enabled in those receiver branches.
				if (m_ntripSetupBtn != null && m_ntripSetupBtn.IsVisible) m_ntripSetupBtn.IsEnabled = false;
				// Do we have permission for location access?
				// If the device is Android 12+ then the system will automatically ask the user for permission
				// and possibly for exact location, but for earlier versions of Android, we need to ask for permission
				// explicitly.
				PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
				// The request only runs when the check fails, so users who already granted access
				// see no prompt.
				if (status != PermissionStatus.Granted)
				{
					status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
				}
				if (status != PermissionStatus.Granted)
				{
					// This app does not have permission to access the device's location
					lastError = "This app does not have permission to access the device's location";
					showGpsMessage(lastError, false);
					Disconnect();
					return false;
				}

				// Start provider
				if (Device.RuntimePlatform == Device.Android)
				{
					// Created once and reused across connects; Start receives this controller.
					if (m_coreLocation2 == null)
					{
						m_coreLocation2 = DependencyService.Get<iLocationService>();
					}
					if (!m_coreLocation2.Start(this))
					{
						lastError = m_coreLocation2.GetLastError();
						showGpsMessage(lastError, false);
					}
					zoomToNextFix = true;
					following = true;
					startRedrawTimer();
					m_isRunning = true;
					return true;
				}
				else
				{
					// Non-Android platforms use the MAUI Geolocation service directly with
					// event-driven updates.
					m_coreLocation = Geolocation.Default;

					try
					{
						// The result is not kept; the call is there so that an unsupported,
						// disabled or forbidden location service throws one of the exceptions
						// caught below before listening starts. Any other exception is ignored,
						// and listening goes ahead.
						Location cur = await Geolocation.Default.GetLastKnownLocationAsync();
					}
					catch (FeatureNotSupportedException fnsEx)
					{
						// Handle not supported on device exception
						lastError = "Geolocation is not supported on this device.  Go to your device's permission settings.";
						showGpsMessage(lastError, false);
						m_coreLocation = null;

						return false;
					}
					catch (FeatureNotEnabledException fneEx)
					{
						// Handle not enabled on device exception
						lastError = "Geolocation is not enabled on this device";
						showGpsMessage(lastError, false);
						m_coreLocation = null;

						return false;
					}
					catch (PermissionException pEx)
					{
						// Handle permission exception
						lastError = "Geolocation is not permitted on this device.  Go to your device's permission settings.";
						showGpsMessage(lastError, false);
						m_coreLocation = null;

						return false;
					}
					catch (Exception ex)
					{
						// Unable to get location
					}

					// Add the location event handler if it isn't already there
					if (!m_coreLocation.IsListeningForeground)
					{
						// Foreground listening asks for best accuracy at a 1 second interval, and
						// each update arrives in coreLocation_PositionChanged.
						m_coreLocation.LocationChanged += coreLocation_PositionChanged;
						// Monitor foreground only; doesn't waste resources listening for background positions
						await m_coreLocation.StartListeningForegroundAsync(new GeolocationListeningRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(1)));
					}
					zoomToNextFix = true;
					following = true;
					startRedrawTimer();
					m_isRunning = true;
					return true;
				}
			}
			// TMM listener created on first use; a failed Start shows the listener's error text.
			if (m_mainPage.m_deviceSettings.gpsSource == TMM)
			{
				if (m_ntripSetupBtn != null && m_ntripSetupBtn.IsVisible) m_ntripSetupBtn.IsEnabled = false;
				// Start provider
				if (m_tmm == null)
				{
					m_tmm = new TmmListener(this);
				}
				if (!m_tmm.Start())
				{
					lastError = m_tmm.GetLastError();
					showGpsMessage(lastError, false);
				}
				zoomToNextFix = true;
				following = true;
				startRedrawTimer();
				m_isRunning = true;
				return true;
			}

			// Bluetooth branch: gpsSource holds the device's full name from the scan, including
			// any "||" suffix, and it is passed straight to Start.
			if (this.m_isBle && m_mainPage.m_deviceSettings.gpsSource != TMM && m_mainPage.m_deviceSettings.gpsSource != ONBOARD && m_mainPage.m_deviceSettings.gpsSource != NONE)
			{
				if (m_ntripSetupBtn != null && m_ntripSetupBtn.IsVisible) m_ntripSetupBtn.IsEnabled = true;
				createBluetoothInterface();

				if (await m_btDevice.Start(m_mainPage.m_deviceSettings.gpsSource, this))
				{
					zoomToNextFix = true;
					following = true;
					startRedrawTimer();
					m_isRunning = true;
					return true;
				}
				else
				{
					lastError = m_btDevice.GetLastError();
					// The reset is not saved here; it persists only if something later calls
					// SaveToFile.
					m_mainPage.m_deviceSettings.gpsSource = GpsController.NONE;
					showGpsMessage(lastError, false);
					return false;
				}
			}

			// Any remaining non-NONE source is taken as an MFi accessory name.
			if (m_mainPage.m_deviceSettings.gpsSource != NONE)
			{
				if (m_ntripSetupBtn != null && m_ntripSetupBtn.IsVisible) m_ntripSetupBtn.IsEnabled = true;
				// must be a named MFi connection from type .external
				if (m_mfiDevice == null)
				{
					m_mfiDevice = DependencyService.Get<iMfiBTDevice>();
				}
				if (await m_mfiDevice.Start(m_mainPage.m_deviceSettings.gpsSource, this))
				{
					zoomToNextFix = true;
					following = true;
					startRedrawTimer();
					m_isRunning = true;
					return true;
				}
				else
				{
					lastError = m_mfiDevice.GetLastError();
					m_mainPage.m_deviceSettings.gpsSource = GpsController.NONE;
					showGpsMessage(lastError, false);
					return false;
				}
			}

			// Reached only when gpsSource is NONE.
			if (m_ntripSetupBtn != null && m_ntripSetupBtn.IsVisible) m_ntripSetupBtn.IsEnabled = false;
			return false;

		}

		/// <summary>
		/// Builds the choice list from the four fixed sources plus any paired MFi accessory names,
		/// then hands the choice to DoSourcePicker_Callback. The callback's task is discarded, so
		/// its errors are not observed here.
		/// </summary>
		public async void DoSourcePicker(Entry gpsSource)
		{
			ArrayList sourceOptions = new ArrayList();
			sourceOptions.Add(NONE);
			sourceOptions.Add(ONBOARD);
			sourceOptions.Add(TMM);
			sourceOptions.Add(BTD);

			ArrayList devices = await getMFiPairedDevices();
			if (devices != null && devices.Count > 0)
			{
				foreach (string deviceName in devices)
				{
					sourceOptions.Add(deviceName);
				}
			}

			m_mainPage.showPickList("GPS Source", sourceOptions, delegate (string selected)
			{
				_ = DoSourcePicker_Callback(selected, gpsSource);
			});
		}

		/// <summary>
		/// Picking Bluetooth scans for devices and opens a second picker. Any other choice is saved
		/// as gpsSource, connected, and the setup form is shown again.
		/// </summary>
		private async Task DoSourcePicker_Callback(string selected, Entry gpsSource)
		{
			// Disconnect runs first so the old provider is stopped before another one starts.
			Disconnect();
			if (selected == BTD)
			{
				// m_isBle decides in Connect whether a device name goes to the Bluetooth or the
				// MFi branch.
				this.m_isBle = true;
                m_mainPage.CloseMenuForm();
                m_mainPage.showProcessingMessage("Select Bluetooth Device", "Scanning for Bluetooth Devices...");

				var pairedDevices = await getBTPairedDevices();
				this.lastFullNameBTDeviceList = pairedDevices;
				m_mainPage.CloseMenuForm();
				ArrayList devicelist = new ArrayList();
				if (lastFullNameBTDeviceList != null)
				{
					foreach (string devFull in lastFullNameBTDeviceList)
					{
						// Only the part before "||" is shown. Example: "Rover||x" is listed as
						// "Rover", and the full string stays in lastFullNameBTDeviceList.
						string shortName = devFull;
						if (devFull.Contains("||"))
						{
							//strip off the || portion
							int pos = devFull.IndexOf("||");
							if (pos >= 0) shortName = devFull.Substring(0, pos);
						}
						devicelist.Add(shortName);
					}
					m_mainPage.showPickList("Select Bluetooth Device", devicelist, delegate (string selected2)
					{
						_ = DoSourcePicker_BT_Callback(selected2, gpsSource);
					});
				}
			}
			else
			{
				this.m_isBle = false;
				m_mainPage.CloseMenuForm();
				gpsSource.Text = selected;
				m_mainPage.m_deviceSettings.gpsSource = selected;
				m_mainPage.m_deviceSettings.SaveToFile();
				await Connect();
				DoSetupForm();
			}
		}
		/// <summary>
		/// A null choice saves NONE. Otherwise the short name is mapped back to the first stored
		/// full name that contains it, that name is saved and connected, and the setup form reopens
		/// either way.
		/// </summary>
		private async Task DoSourcePicker_BT_Callback(string selected2, Entry gpsSource)
		{
			m_mainPage.CloseMenuForm();
			if (selected2 == null)
			{
				gpsSource.Text = NONE;
				m_mainPage.m_deviceSettings.gpsSource = NONE;
				m_mainPage.m_deviceSettings.SaveToFile();
			}
			else
			{
				gpsSource.Text = selected2;
				string fullName = selected2;
				foreach (string name in lastFullNameBTDeviceList)
				{
					if (name.Contains(fullName))
					{
						fullName = name;
						break;
					}
				}
				m_mainPage.m_deviceSettings.gpsSource = fullName;
				m_mainPage.m_deviceSettings.SaveToFile();
				await Connect();
			}
			DoSetupForm();
		}
		// this should be a master interrogator for any bluetooth device that is GPS related
		public async Task<ArrayList> getBTPairedDevices()
		{
			// Returns an empty list when the interface is missing or the scan throws; lastError
			// keeps the exception message. The location permission is asked for first, and the
			// scan runs whatever the answer is.
			ArrayList pairedDevices = new ArrayList();
			try
			{
				// this should search for ALL bluetooth devices, not just MFi devices
				createBluetoothInterface();
				if (m_btDevice != null)
				{

					// make sure we have permission to get location
					PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
					if (status != PermissionStatus.Granted)
					{
						status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
					}

					pairedDevices = await m_btDevice.GetPairedDevices();
				}
			}
			catch (Exception ex)
			{
				// Unable to get paired devices; the setup form shows the reason
				lastError = ex.Message;
			}
			return pairedDevices;
		}

		/// <summary>
		/// Same pattern as getBTPairedDevices for MFi accessories, but the exception text is not
		/// kept and the result is an empty list.
		/// </summary>
		public async Task<ArrayList> getMFiPairedDevices()
		{
			ArrayList pairedDevices = new ArrayList();
			try
			{
				if (m_mfiDevice == null)
				{
					m_mfiDevice = DependencyService.Get<iMfiBTDevice>();
				}
				if (m_mfiDevice != null)
				{
					
					// make sure we have permission to get location
					PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
					if (status != PermissionStatus.Granted)
					{
						status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
					}
					
					pairedDevices = m_mfiDevice.GetPairedDevices();
				}
			}
			catch (Exception ex)
			{
				// Unable to get paired devices
				string msg = ex.Message;
			}
			return pairedDevices;
		}

		/// <summary>
		/// Edits the first saved NTRIP server, or a blank one when none is saved; the form's values
		/// go to m_btDevice.StartNtrip and are not written back to the settings here. Starting and
		/// stopping need a Bluetooth device, and a 1 second timer keeps the Start/Stop label and
		/// field locks in step with the stream's state.
		/// </summary>
		public async void DoNtripSetupForm()
		{
			DeviceSettings ds = MainPage.Current.m_deviceSettings;

			NtripServerSettings ntripSettings = null;
			// The list is created if missing so the recall list below can loop over it without a
			// null check.
			if (ds.ntripServers == null)
			{
				ds.ntripServers = new List<NtripServerSettings>();
			}
			if (ds.ntripServers.Count > 0)
			{
				ntripSettings = ds.ntripServers[0];
			}
			else
			{
				ntripSettings = new NtripServerSettings();
			}

			StackLayout form = new StackLayout();
			form.Orientation = StackOrientation.Vertical;
			form.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.VerticalOptions = LayoutOptions.FillAndExpand;
			form.Spacing = 8;
			form.Padding = new Thickness(8);
			form.BackgroundColor = Color.FromArgb("BFA68F");

			Label label = new Label();
			label.Text = "Address";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			StackLayout stack = new StackLayout();
			stack.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Orientation = StackOrientation.Horizontal;
			Entry addr = new Entry();
			addr.BackgroundColor = Colors.White;
			addr.TextColor = Colors.Black;
			addr.Text = ntripSettings.address;
			addr.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Children.Add(addr);

			// Declared before the handlers that use them, because the "..." closure needs the
			// variables even though they are assigned further down; they are all set before the
			// form is shown.
			ScrollView recallBox = null;
			StackLayout recallList = null;
			Entry port = null;
			Entry user = null;
			Entry pwd = null;
			Entry mp = null;
			Entry description = null;

			Button addrBtn = new Button();
			addrBtn.Text = "...";
			addrBtn.HorizontalOptions = LayoutOptions.End;
			addrBtn.Padding = new Thickness(10);
			// Opens the recall list: one tappable row per saved server plus "- Close -". Tapping a
			// row copies every field of the server whose ToString text matches.
			addrBtn.Clicked += delegate (object? s, EventArgs e)
			{
				recallBox.IsVisible = true;
				addrBtn.IsVisible = false;
				recallList.Children.Clear();
				recallBox.VerticalScrollBarVisibility = ScrollBarVisibility.Always;

				foreach (NtripServerSettings nss in ds.ntripServers)
				{
					MR.Gestures.Label item = new MR.Gestures.Label();
					item.Text = nss.ToString();
					item.TextColor = Colors.Black;
					item.HorizontalOptions = LayoutOptions.FillAndExpand;
					item.Tapped += (object sender, MR.Gestures.TapEventArgs eventargs) =>
					{
						// The sender is read back because item is reassigned on each pass of the
						// loop, so the closure cannot rely on it.
						item = (MR.Gestures.Label)sender;
						foreach (NtripServerSettings nss2 in ds.ntripServers)
						{
							string selText = nss2.ToString();
							if (selText == item.Text)
							{
								addr.Text = nss2.address;
								port.Text = nss2.port.ToString();
								user.Text = nss2.user;
								pwd.Text = nss2.pwd;
								mp.Text = nss2.mountPoint;
								description.Text = nss2.description;
							}
						}
						recallBox.IsVisible = false;
						addrBtn.IsVisible = true;
					};

					recallList.Children.Add(item);
				}
				MR.Gestures.Label closeItem = new MR.Gestures.Label();
				closeItem.Text = "- Close -";
				closeItem.TextColor = Colors.Black;
				closeItem.HorizontalOptions = LayoutOptions.FillAndExpand;
				closeItem.Tapped += (object sender, MR.Gestures.TapEventArgs eventargs) =>
				{
					recallBox.IsVisible = false;
					addrBtn.IsVisible = true;
				};
				recallList.Children.Add(closeItem);

			};

			stack.Children.Add(addrBtn);
			form.Children.Add(stack);

			// Hidden until "..." is pressed; the fixed 150 height keeps a long list scrolling
			// inside the form.
			recallBox = new ScrollView();
			recallBox.IsVisible = false;
			recallBox.BackgroundColor = Colors.White;
			recallBox.HorizontalOptions = LayoutOptions.FillAndExpand;
			recallBox.VerticalOptions = LayoutOptions.FillAndExpand;
			recallBox.HeightRequest = 150;
			recallList = new StackLayout();
			recallBox.Content = recallList;
			form.Children.Add(recallBox);

			label = new Label();
			label.Text = "Port";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			port = new Entry();
			port.BackgroundColor = Colors.White;
			port.TextColor = Colors.Black;
			// An unsaved blank server shows its default port value here.
			port.Text = ntripSettings.port.ToString();
			form.Children.Add(port);

			label = new Label();
			label.Text = "User Name";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			user = new Entry();
			user.BackgroundColor = Colors.White;
			user.TextColor = Colors.Black;
			user.Text = ntripSettings.user;
			form.Children.Add(user);

			label = new Label();
			label.Text = "Password";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			pwd = new Entry();
			pwd.BackgroundColor = Colors.White;
			pwd.TextColor = Colors.Black;
			pwd.Text = ntripSettings.pwd;
			form.Children.Add(pwd);

			Label mpLabel = new Label();
			mpLabel.Text = "Mount Point";
			mpLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(mpLabel);

			stack = new StackLayout();
			stack.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Orientation = StackOrientation.Horizontal;
			mp = new Entry();
			mp.BackgroundColor = Colors.White;
			mp.TextColor = Colors.Black;
			mp.Text = ntripSettings.mountPoint;
			// Read-only so a mount point can only come from the server's list.
			mp.IsReadOnly = true;
			mp.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Children.Add(mp);
			ScrollView mpBox = new ScrollView();
			mpBox.IsVisible = false;
			mpBox.BackgroundColor = Colors.White;
			mpBox.HorizontalOptions = LayoutOptions.FillAndExpand;
			mpBox.VerticalOptions = LayoutOptions.FillAndExpand;
			mpBox.HeightRequest = 150;
			StackLayout mpList = new StackLayout();
			mpBox.Content = mpList;
			stack.Children.Add(mpBox);
			Button mpBtn = new Button();
			mpBtn.Text = "Select";
			mpBtn.HorizontalOptions = LayoutOptions.End;
			mpBtn.Padding = new Thickness(10);

			// Fetches the caster's mount point list with the typed address, port and login, and
			// swaps the entry for a scrollable list. A null result means failure, and rejectReason
			// is shown. The fetch runs on the calling thread, so the form waits for it.
			mpBtn.Clicked += delegate (object? s, EventArgs e)
			{
				mpLabel.Text = "Mount Point - requesting list...";
				string rejectReason;
				ArrayList mountPoints = NtripClient.GetMountPoints(addr.Text, Tools.atoi(port.Text), user.Text, pwd.Text, out rejectReason);
				if (mountPoints == null)
				{

					m_mainPage.DisplayAlert("Connection Error", rejectReason, "OK");
					mpLabel.Text = "Mount Point";
					return;
				}

				mp.IsVisible = false;
				mpBtn.IsVisible = false;
				mpBox.IsVisible = true;
				mpList.Children.Clear();
				mpBox.VerticalScrollBarVisibility = ScrollBarVisibility.Always;
				mpLabel.Text = "Mount Point - select from list";

				// "- Close -" is added as the last row; tapping it restores the entry without
				// changing the mount point.
				mountPoints.Add("- Close -");
				foreach (string mountPoint in mountPoints)
				{
					MR.Gestures.Label item = new MR.Gestures.Label();
					item.Text = mountPoint;
					item.TextColor = Colors.Black;
					item.HorizontalOptions = LayoutOptions.FillAndExpand;
					item.Tapped += (object sender, MR.Gestures.TapEventArgs eventargs) =>
					{
						item = (MR.Gestures.Label)sender;
						if (item.Text != "- Close -")
						{
							mp.Text = item.Text;
						}
						mpBox.IsVisible = false;
						mp.IsVisible = true;
						mpBtn.IsVisible = true;
						mpLabel.Text = "Mount Point";
					};
					mpList.Children.Add(item);
				}
			};

			stack.Children.Add(mpBtn);
			form.Children.Add(stack);

			label = new Label();
			label.Text = "Send GGA";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			// Starts from the saved interval, so a saved value other than 10, 20, 30 or 60 leaves
			// the picker blank and that saved value is sent as-is on Start.
			int sendGgaInterval = ntripSettings.sendGGAInterval;
			Picker sendGgaPicker = new Picker();
			sendGgaPicker.Background = Colors.White;
			sendGgaPicker.TextColor = Colors.Black;
			sendGgaPicker.Items.Add("Every 10 Seconds");
			sendGgaPicker.Items.Add("Every 20 Seconds");
			sendGgaPicker.Items.Add("Every 30 Seconds");
			sendGgaPicker.Items.Add("Every 60 Seconds");
			if (ntripSettings.sendGGAInterval == 10) sendGgaPicker.SelectedIndex = 0;
			else if (ntripSettings.sendGGAInterval == 20) sendGgaPicker.SelectedIndex = 1;
			else if (ntripSettings.sendGGAInterval == 30) sendGgaPicker.SelectedIndex = 2;
			else if (ntripSettings.sendGGAInterval == 60) sendGgaPicker.SelectedIndex = 3;
			form.Children.Add(sendGgaPicker);

			label = new Label();
			label.Text = "Descriptive Name (optional)";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			description = new Entry();
			description.BackgroundColor = Colors.White;
			description.TextColor = Colors.Black;
			description.Text = ntripSettings.description;
			form.Children.Add(description);

			Label statusLbl = new Label();
			statusLbl.HorizontalTextAlignment = TextAlignment.Center;
			statusLbl.HorizontalOptions = LayoutOptions.FillAndExpand;
			statusLbl.BackgroundColor = Colors.LightGray;
			statusLbl.TextColor = Colors.Black;
			form.Children.Add(statusLbl);

			Button applyBtn = new Button();
			applyBtn.Text = "Start";
			applyBtn.HorizontalOptions = LayoutOptions.Center;
			applyBtn.Padding = new Thickness(10);
			// The button's text is the state. The status timer sets it to "Stop" while the stream
			// runs, and a press then stops it.
			applyBtn.Clicked += (object? s, EventArgs e) =>
			{
				if (applyBtn.Text == "Start")
				{
					if (m_btDevice != null)
					{
						// mp.IsVisible is false while the mount point list is open, which blocks
						// Start until a choice is made or the list is closed.
						if (addr.Text == "" || port.Text == "" || mp.Text == "" || mp.IsVisible == false)
						{
							m_mainPage.DisplayAlert("Cannot Connect", "The address, port, and mount point parameters cannot be blank", "OK");
							return;
						}
						// Picker index to seconds: 0→10, 1→20, 2→30, 3→60.
						if (sendGgaPicker.SelectedIndex == 0) sendGgaInterval = 10;
						else if (sendGgaPicker.SelectedIndex == 1) sendGgaInterval = 20;
						else if (sendGgaPicker.SelectedIndex == 2) sendGgaInterval = 30;
						else if (sendGgaPicker.SelectedIndex == 3) sendGgaInterval = 60;
						m_btDevice.StartNtrip(addr.Text, Tools.atoi(port.Text), user.Text, pwd.Text, mp.Text, description.Text, sendGgaInterval);
					}
				}
				else
				{
					if (m_btDevice != null)
					{
						m_btDevice.StopNtrip();
					}
				}
			};
			form.Children.Add(applyBtn);

			// Listed under FormNames.Gps, while the main setup form uses FormNames.None.
			m_mainPage.ShowFullScreenForm("NTRIP Setup", null, form, FormNames.Gps);

			// This polls once a second only while the form's status label is on the screen. Editing
			// stays locked while the stream runs, and the timer ends once the form is closed.
			Device.StartTimer(TimeSpan.FromSeconds(1), () =>
			{
				// GetNtripStatus also reports through ntripRunning whether the stream is active;
				// it stays false when there is no Bluetooth device.
				bool ntripRunning = false;
				if (statusLbl.IsVisible && statusLbl.Window != null && m_mainPage.m_menuFormIsVisible)
				{
					if (m_btDevice == null)
					{
						statusLbl.Text = "No Bluetooth connection to GNSS";
					}
					else
					{
						statusLbl.Text = m_btDevice.GetNtripStatus(out ntripRunning);
					}

					bool isEditable = !ntripRunning;
					addr.IsEnabled = isEditable;
					port.IsEnabled = isEditable;
					user.IsEnabled = isEditable;
					pwd.IsEnabled = isEditable;
					mpBtn.IsEnabled = isEditable;

					if (ntripRunning)
					{
						applyBtn.Text = "Stop";
					}
					else
					{
						applyBtn.Text = "Start";
					}

					return true;
				}
				statusLbl.Text = "";
				return false;
			});
		}

		/// <summary>
		/// Shows the source, datum, pole height and NTRIP controls and a live status readout. Its
		/// controls are stored in fields so Connect and showGpsMessage can reach the current form.
		/// </summary>
		public async void DoSetupForm()
		{
			bool ntripRunning;

			// Make sure GpsSource setting is valid
			if (m_mainPage.m_deviceSettings.gpsSource == null) m_mainPage.m_deviceSettings.gpsSource = NONE;

			// A named source with no provider object at all is reset to NONE in memory, so the
			// form cannot show a stale device name.
			if (m_mainPage.m_deviceSettings.gpsSource != NONE && m_btDevice == null && m_coreLocation == null && m_coreLocation2 == null && m_tmm == null && m_mfiDevice == null)
			{
				m_mainPage.m_deviceSettings.gpsSource = NONE;
			}

			StackLayout form = new StackLayout();
			form.Orientation = StackOrientation.Vertical;
			form.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.VerticalOptions = LayoutOptions.FillAndExpand;
			form.Spacing = 8;
			form.Padding = new Thickness(8);
			form.BackgroundColor = Color.FromArgb("BFA68F");

			Label label = new Label();
			label.Text = "Select a GPS Source";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);

			string status = "";

			StackLayout stack = new StackLayout();
			stack.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Orientation = StackOrientation.Horizontal;
			Entry gpsSource = new Entry();
			gpsSource.BackgroundColor = Colors.White;
			gpsSource.TextColor = Colors.Black;

			// Only the part before "||" is shown, matching the short names in the Bluetooth
			// picker.
			if (m_mainPage.m_deviceSettings.gpsSource.Contains("||"))
			{
				int pos = m_mainPage.m_deviceSettings.gpsSource.IndexOf("||");
				if (pos >= 0)
				{
					gpsSource.Text = m_mainPage.m_deviceSettings.gpsSource.Substring(0, pos);
				}
			}
			else
			{
				gpsSource.Text = m_mainPage.m_deviceSettings.gpsSource;
			}

			// Even with a source saved, the field reads NONE until Connect has succeeded.
			if (m_isRunning == false)
			{
				gpsSource.Text = NONE;
			}

			gpsSource.IsReadOnly = true;
			gpsSource.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Children.Add(gpsSource);
			Button button = new Button();
			button.Text = "Select";
			button.HorizontalOptions = LayoutOptions.End;
			button.Padding = new Thickness(10);

			button.Clicked += delegate (object? s, EventArgs e)
			{
				// Show external accessory picker page
				DoSourcePicker(gpsSource);
			};

			stack.Children.Add(button);
			form.Children.Add(stack);


			label = new Label();
			label.Text = "GPS Source Datum";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);

			Picker Datumpicker = new Picker();
			Datumpicker.HorizontalOptions = LayoutOptions.FillAndExpand;
			Datumpicker.Items.Add("WGS84 (most common)");
			Datumpicker.Items.Add("NAD83");
			Datumpicker.Items.Add("Based On RTK");
			Datumpicker.BackgroundColor = Colors.White;
			Datumpicker.TextColor = Colors.Black;
			if (m_mainPage.m_deviceSettings.gpsDatum == "NAD83")
			{
				Datumpicker.SelectedIndex = 1;
			}
			else if (m_mainPage.m_deviceSettings.gpsDatum == "PERRTK")
			{
				Datumpicker.SelectedIndex = 2;
			}
			else
			{
				Datumpicker.SelectedIndex = 0;
			}
			Datumpicker.SelectedIndexChanged += Datumpicker_SelectedIndexChanged;
			form.Children.Add(Datumpicker);

			label = new Label();
			label.Text = "Pole Height (ft)";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);
			Entry gpsPoleHeight = new Entry();
			gpsPoleHeight.BackgroundColor = Colors.White;
			gpsPoleHeight.TextColor = Colors.Black;
			gpsPoleHeight.Text = m_mainPage.m_deviceSettings.gpsPoleHeight.ToString("0.00");
			gpsPoleHeight.Completed += poleHeightCompleted;
			form.Children.Add(gpsPoleHeight);

			label = new Label();
			label.Text = "NTRIP Client";
			label.HorizontalOptions = LayoutOptions.FillAndExpand;
			form.Children.Add(label);

			stack = new StackLayout();
			stack.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Orientation = StackOrientation.Horizontal;

			Entry ntripStatusEntry = new Entry();
			ntripStatusEntry.BackgroundColor = Colors.White;
			ntripStatusEntry.TextColor = Colors.Black;
			ntripStatusEntry.Text = "";
			ntripStatusEntry.IsReadOnly = true;
			ntripStatusEntry.HorizontalOptions = LayoutOptions.FillAndExpand;
			// Kept so the status timer can write the NTRIP state.
			this.m_ntripStatusEntry = ntripStatusEntry;
			stack.Children.Add(ntripStatusEntry);

			button = new Button();
			button.Text = "Setup";
			button.HorizontalOptions = LayoutOptions.End;
			button.Padding = new Thickness(10);

			button.Clicked += delegate (object? s, EventArgs e)
			{
				DoNtripSetupForm();
			};

			// Kept so Connect can enable or disable NTRIP setup for the chosen source type.
			this.m_ntripSetupBtn = button;
			stack.Children.Add(button);
			form.Children.Add(stack);

			Label statusLabel = new Label();
			statusLabel.Text = status;
			statusLabel.LineBreakMode = LineBreakMode.WordWrap;
			statusLabel.Margin = new Thickness(30);
			statusLabel.BackgroundColor = Colors.LightGray;
			statusLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
			// Replacing the field also ends the status timer of any older setup form, because that
			// timer checks it is still the current label.
			this.m_statusLabel = statusLabel;
			form.Children.Add(statusLabel);

			Button closeBtn = new Button();
			closeBtn.Text = "Close";
			closeBtn.HorizontalOptions = LayoutOptions.Center;
			closeBtn.Padding = new Thickness(10);
			closeBtn.Clicked += (object? s, EventArgs e) =>
			{
				m_mainPage.CloseMenuForm();
			};
			form.Children.Add(closeBtn);

			m_mainPage.ShowFullScreenForm("GPS Setup", null, form, FormNames.None);

			// Refreshes the readout once a second while this form is the one open. It returns
			// false, ending itself, once the label is replaced, hidden, off-window, or the menu
			// form is closed.
			Device.StartTimer(TimeSpan.FromSeconds(1), () =>
			{
				if (m_statusLabel == statusLabel && statusLabel.IsVisible && statusLabel.Window != null && m_mainPage.m_menuFormIsVisible)
				{
					if (m_mainPage.m_deviceSettings.gpsSource == NONE)
					{
						gpsSource.Text = NONE;
					}
					// uncertainty is kept in meters; it is shown in feet here.
					double accuracyFt = uncertainty / Geom.metersPerFoot;
					m_statusLabel.Text =
						"Time: " + timeOfFix.ToString("HH:mm:ss") + "\r\n" +
						"Quality: " + this.qualityOfFix + "\r\n" +
						"Lat: " + lat.ToString("0.0000000") + "\r\n" +
						"Lon:" + lon.ToString("0.0000000") + "\r\n" +
						"Elev: " + elev.ToString("0.0") + "ft" + "\r\n" +
						"Horizontal Accuracy:" + accuracyFt.ToString("0.00") + "ft\r\n" +
						"--------\r\n" +
						metadata + "\r\n" +
						"Error:" + lastError;

					if (m_btDevice != null)
					{
						m_ntripStatusEntry.Text = m_btDevice.GetNtripStatus(out ntripRunning);
					}
					else
					{
						m_ntripStatusEntry.Text = "Stopped";
					}
					return true;
				}
				else return false;
			});
		}

		/// <summary>
		/// Saved only when editing is completed, not on each keystroke, and read by setElevation
		/// for later GGA fixes.
		/// </summary>
		void poleHeightCompleted(object sender, EventArgs e)
		{
			Entry edtPoleHeight = (Entry)sender;
			m_mainPage.m_deviceSettings.gpsPoleHeight = Tools.atof(edtPoleHeight.Text);
			m_mainPage.m_deviceSettings.SaveToFile();
		}

		/// <summary>
		/// WGS84 is saved at once. NAD83 and "Based On RTK" first need nad83shift.dat, downloaded
		/// with the saved login when missing. A failed download puts the picker back on WGS84.
		/// </summary>
		async void Datumpicker_SelectedIndexChanged(object? sender, EventArgs e)
		{
			Picker p = (Picker)sender;
			if (p.SelectedIndex == 0)
			{

				m_mainPage.m_deviceSettings.gpsDatum = "WGS84";
				m_mainPage.m_deviceSettings.SaveToFile();

			}
			else
			{

				//Make sure we have the datum shift file
				string folderPath;
				folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				folderPath = Path.Combine(folderPath, "nad83shift.dat");

				// The download is only tried when the file is missing; an existing file is not
				// refreshed here.
				if (!File.Exists(folderPath))
				{
					//Try to download it if there is a connection
					dmApi api = new dmApi();

					if (await api.Open(m_mainPage.m_deviceSettings.user, m_mainPage.m_deviceSettings.pwd, m_mainPage.m_deviceSettings.domain))
					{



						//download the current version of the datum shift file
						if (!await api.CheckForDatumShiftUpdate())
						{
							// Setting the index raises SelectedIndexChanged again, and that nested
							// call saves WGS84, so the saved datum never names a table that is not
							// there.
							p.SelectedIndex = 0;
							await m_mainPage.DisplayAlert("GPS Datum Setup", "Unable to download Datum transformation file.  Try re-syncing map.", "OK");
							return;
						}

					}
					else
					{
						p.SelectedIndex = 0;
						await m_mainPage.DisplayAlert("GPS Datum Setup", "Unable to download Datum transformation file.  Try re-syncing map.", "OK");
						return;
					}


				}
				// Only reached with the file present or freshly downloaded.
				if (p.SelectedIndex == 1)
				{

					m_mainPage.m_deviceSettings.gpsDatum = "NAD83";

				}
				if (p.SelectedIndex == 2)
				{

					m_mainPage.m_deviceSettings.gpsDatum = "PERRTK";

				}
				m_mainPage.m_deviceSettings.SaveToFile();

			}
		}


		/// <summary>
		/// Handler for MAUI location updates. It fills the shared fix, converts altitude to feet,
		/// sets the accuracy to 0 when none is given, builds the metadata, then calls
		/// UpdatePosition.
		/// </summary>
		private void coreLocation_PositionChanged(object sender, GeolocationLocationChangedEventArgs e)
		{
			qualityOfFix = "Core Location";

			// isRtk is false, so with the "PERRTK" datum these fixes are never shifted; "NAD83"
			// still shifts them.
			bool didShift = setPosition(e.Location.Latitude, e.Location.Longitude, false);
			if (e.Location.Altitude.HasValue)
			{
				// The pole height is not subtracted for these fixes; only GGA goes through
				// setElevation.
				elev = e.Location.Altitude.Value / Geom.metersPerFoot;
			}
			else
			{
				elev = 0;
			}
			if (e.Location.Accuracy.HasValue)
			{
				uncertainty = e.Location.Accuracy.Value;
			}
			else
			{
				uncertainty = 0.0;
			}

			string metadata = "";

			metadata += "provider: " + "Core Location" + "\r\n";
			metadata += "Vertical Accuracy: " + e.Location.VerticalAccuracy.ToString() + "\r\n";
			if (didShift)
			{
				metadata += "Datum shift applied" + "\r\n";
				metadata += "RawNad83Lat:" + this.rawLat.ToString() + "\r\n";
				metadata += "RawNad83Lon:" + this.rawLon.ToString() + "\r\n";
			}

			this.metadata = metadata;
			UpdatePosition();
		}


		/// <summary>
		/// Stamps the fix time and requests an overlay redraw. While following, it pans the map
		/// when the fix drifts toward the edge. Otherwise a pending zoom-to-next-fix zooms once.
		/// The canvases repaint on the redraw timer, not here.
		/// </summary>
		public void UpdatePosition()
		{
			MapView mapView = m_mainPage.m_view;
			this.timeOfFix = DateTime.Now;

			// Update the ovelay
			m_redrawOverlayCanvas = true;

			// While following, the zoom branch below never runs; a pan clears zoomToNextFix
			// instead.
			if (following)
			{
				if (!suppressFollow)
				{
					// Make sure the location is on the display
					LatLonBox extents = mapView.GetExtents().Expand(-0.10);
					LatLon loc = new LatLon(lat, lon);
					// The extents are shrunk by 10% first, so a fix near the edge also counts as
					// outside and the map re-centres before the marker leaves the screen.
					if (!extents.Contains(loc))
					{
						// Pan it into the middle of the display
						zoomToNextFix = false;
						mapView.PanTo(loc, false);  // In case we are in the middle of a zoom
						// Update the mapView
						m_redrawMapCanvas = true;
						m_redrawOverlayCanvas = true;
					}
				}
				else
				{
					// A suppressed fix only clears the flag, so the next fix follows again.
					suppressFollow = false;
				}
				return;
			}
			//Zoom for this fix only
			if (zoomToNextFix)
			{
				zoomToNextFix = false;
				// The 18 is passed to LatLonBox together with the fix.
				mapView.ZoomTo(new LatLonBox(lat, lon, 18), false);
				m_redrawMapCanvas = true;
				m_redrawOverlayCanvas = true;
				return;
			}
		}
		/// <summary>
		/// When the user moves the view and the fix is no longer inside it, following stops, so the
		/// next fix does not pull the map back.
		/// </summary>
		public void OnViewChanged(MapView view)
		{
			if (following)
			{
				if (!view.GetExtents().Contains(new LatLon(lat, lon)))
				{
					following = false;
				}
			}
			suppressFollow = false;
		}

		/// <summary>
		/// Draws the fix marker: an accuracy circle sized from uncertainty, then a dot with an
		/// outline and a crosshair. Nothing is drawn without a view or with a 0,0 location.
		/// </summary>
		public void DrawLocation(SKCanvas canvas, MapView view)
		{
			if (view == null) return;
			if (!hasLocation()) return;

			using SKPaint fillStyle = new SKPaint();
			fillStyle.IsStroke = false;
			fillStyle.Color = SKColors.Yellow;

			using SKPaint strokeStyle = new SKPaint();
			strokeStyle.IsStroke = true;
			strokeStyle.StrokeWidth = 2;
			strokeStyle.Color = SKColors.Black;

			using SKPaint fillStyle2 = new SKPaint();
			fillStyle2.IsStroke = false;
			fillStyle2.Color = SKColor.Parse("40FFFF00");

			// Draw the canvas
			int x, y;
			int dotSize = 15;
			view.scale(lon, lat, out x, out y);

			// The radius is capped at 2000 px so a poor accuracy value (999.9 m after Clear) at
			// high zoom does not draw a huge circle.
			int circleRadius = (int)view.meters2Pixels(this.uncertainty);
			if (circleRadius > 2000) circleRadius = 2000;
			canvas.DrawCircle(x, y, circleRadius, fillStyle2);
			canvas.DrawCircle(x, y, dotSize, fillStyle);
			canvas.DrawCircle(x, y, dotSize, strokeStyle);
			// The crosshair reaches 2 px beyond the 15 px dot on each side.
			canvas.DrawLine(x - dotSize - 2, y, x + dotSize + 2, y, strokeStyle);
			canvas.DrawLine(x, y - dotSize - 2, x, y + dotSize + 2, strokeStyle);


		}

		/// <summary>
		/// A fix exactly at 0,0 counts as no location, because that is the value Clear and clear
		/// leave behind.
		/// </summary>
		public bool hasLocation()
		{
			if (lat == 0 && lon == 0) return false;
			return true;
		}

		/// <summary>
		/// Resets the fix and all follow flags; Connect and the constructor use it. Unlike clear,
		/// it leaves lastError empty.
		/// </summary>
		public void Clear()
		{
			lat = 0;
			lon = 0;
			elev = 0;
			// This large value sizes the accuracy circle to its cap and fails any hasFix accuracy
			// limit until a real accuracy arrives.
			uncertainty = 999.9;
			hdop = "";
			metadata = "";
			qualityOfFix = "";
			timeOfFix = DateTime.MinValue;
			following = false;
			zoomToNextFix = false;
			suppressFollow = false;
			lastError = "";
		}

		//  Process NMEA messages

		private double nmeaToDeg(string num, string dir)
		{
			// Converts NMEA ddmm.mmmm or dddmm.mmmm text to signed decimal degrees. Text with no
			// '.' gives 0, which hasLocation treats as no fix when both coordinates are 0.
			double deg;
			double min;
			int pos1 = num.IndexOf('.');
			if (pos1 < 0) return 0;
			// With fewer than two digits before the '.', the whole value is taken as minutes.
			// Example: "5.5" gives 5.5/60.
			if (pos1 < 2)
			{
				deg = Tools.atof(num) / 60.0;
			}
			else
			{
				deg = Tools.atoi(num.Substring(0, pos1 - 2));
				min = Tools.atof(num.Substring(pos1 - 2));
				deg += min / 60.0;
			}
			// Taking Tools.atoi and Tools.atof as numeric parses, "4807.038","N" gives 48 +
			// 7.038/60 = 48.1173, and "01131.000","W" gives -(11 + 31/60) = -11.5167.
			if ((dir == "S") || (dir == "W")) deg = -deg;
			return deg;

		}

		/* 
		 *  GPS constellation codes may be GP (for US constellation), GL (Russian), GA (European), or a combination of all like GN.
		 *  The talker will vary for each sentence depending on what GNSS was active, so we must evaluate the packet begin carefully
		 *  in order to determine the talker.  
		 */
		public void processPacket(string packet, nmeaState nmeaState)
		{
			// Each fix value is claimed by the highest-ranked sentence seen recently. A sentence
			// updates a value only if its rank is at least the last stored rank, or that value has
			// been stale for more than 5 seconds. Talker codes rank $GN 7, $GP 4, $GL 1, and any
			// other talker 0.
			int talkerCode = 0;
			int accuracySentence = 0;

			int sentence = 0;
			// Short or non-'$' lines are dropped, so the fixed three-letter type slice below is
			// always in range.
			if (packet.Length < 6 || packet[0] != '$') return;

			if (packet.StartsWith("$GN"))
			{
				talkerCode = 7;
			}
			else if (packet.StartsWith("$GP"))
			{
				talkerCode = 4;
			}
			else if (packet.StartsWith("$GL"))
			{
				talkerCode = 1;
			}
			// Characters 3 to 5 hold the sentence type. Example: "$GNGGA,…" gives "GGA".
			string sType = packet.Substring(3, 3);

			// The ages of the last position, accuracy and DOP updates decide whether a
			// lower-ranked sentence may take over.
			double positionSeconds = (DateTime.Now - nmeaState.m_positionUpdate).TotalSeconds;
			double accuracySeconds = (DateTime.Now - nmeaState.m_accuracyUpdate).TotalSeconds;
			double dopSeconds = (DateTime.Now - nmeaState.m_dopUpdate).TotalSeconds;

			var packetSplitted = packet.Split(",".ToCharArray());
			if (sType == "GGA" && packetSplitted.Length >= 11)
			{
				string metadata = "";
				// GGA position rank is talker+1, one above RMC from the same talker, so GGA wins
				// while both arrive.
				sentence = talkerCode + 1;
				// Example: after a $GNGGA (rank 8), a $GPRMC (rank 4) is ignored for position
				// until the GGA data is more than 5 seconds old.
				if (positionSeconds > 5 || sentence >= nmeaState.m_positionSentence)
				{
					switch (packetSplitted[6])
					{
						case "0":
							qualityOfFix = "Fix not valid";
							break;
						case "1":
							qualityOfFix = "GPS fix";
							break;
						case "2":
							qualityOfFix = "DIF";
							break;
						case "4":
							qualityOfFix = "RTK";
							break;
						case "5":
							qualityOfFix = "Float";
							break;
						default:
							qualityOfFix = "Quality indicator " + packetSplitted[6];
							break;
					}
					// An invalid fix returns before position, hdop and accuracy are touched, so
					// the previous fix stays shown.
					if (qualityOfFix == "Fix not valid")
					{
						return;
					}

					metadata += "provider: " + packetSplitted[0] + "\r\n";
					metadata += "quality: " + qualityOfFix + "\r\n";

					// Fields 2 to 5 are latitude, hemisphere, longitude and hemisphere. Only
					// quality "RTK" counts as RTK for the "PERRTK" datum.
					bool didShift = setPosition(nmeaToDeg(packetSplitted[2], packetSplitted[3]), nmeaToDeg(packetSplitted[4], packetSplitted[5]), qualityOfFix == "RTK");

					if (didShift)
					{
						metadata += "Datum shift applied" + "\r\n";
						metadata += "RawNad83Lat:" + this.rawLat.ToString() + "\r\n";
						metadata += "RawNad83Lon:" + this.rawLon.ToString() + "\r\n";
					}

					// Field 9 is altitude in meters; it is converted to feet and the pole height
					// is removed by setElevation.
					setElevation(Tools.atof(packetSplitted[9]) / Geom.metersPerFoot);
					this.timeOfFix = DateTime.Now;
					nmeaState.m_positionUpdate = timeOfFix;
					// Recording time and rank here is what lets later lower-ranked sentences be
					// ignored.
					nmeaState.m_positionSentence = sentence;

					if (packetSplitted.Length > 7)
					{
						metadata += "satellites: " + packetSplitted[7] + "\r\n";
					}

					// The checksum is cut off field 14 so only the station ID shows in the
					// metadata.
					if (packetSplitted.Length > 14)
					{
						int pos = packetSplitted[14].IndexOf('*');
						if (pos >= 0)
						{
							packetSplitted[14] = packetSplitted[14].Substring(0, pos);
						}
						metadata += "diffID: " + packetSplitted[14] + "\r\n";
					}

					if (packetSplitted.Length > 12)
					{
						metadata += "geoid separation: " + packetSplitted[11] + packetSplitted[12] + "\r\n";
					}

					if (packetSplitted.Length > 8)
					{
						metadata += "hdop: " + packetSplitted[8] + "\r\n";
					}

					if (packetSplitted.Length > 13)
					{
						metadata += "diffAge: " + packetSplitted[13] + "sec" + "\r\n";
					}

					if (accuracySeconds <= 5.0)
					{
						metadata += "Vertical Accuracy: " + nmeaState.verticalAccuracy.ToString() + "m" + "\r\n";
					}

					if (nmeaState.estimatedAccuracy)
					{
						metadata += "Note: Horizontal Accuracy estimated" + "\r\n";
					}

					this.metadata = metadata;
					UpdatePosition();
				}
				// The hdop rank is the bare talker code, separate from the position rank.
				if (dopSeconds > 5 || talkerCode >= nmeaState.m_dopSentence)
				{
					hdop = packetSplitted[8];
					nmeaState.m_dopSentence = talkerCode;
					nmeaState.m_dopUpdate = DateTime.Now;
				}

				// GGA accuracy rank is talker+10, below any GST (talker+20), so a fresh GST's
				// measured accuracy is not replaced by this hdop estimate.
				accuracySentence = talkerCode + 10;
				if (accuracySeconds > 5.0 || (accuracySentence >= nmeaState.m_accuracySentence))
				{
					// The estimate is hdop times 4.7, in meters. Example: hdop "1.2" gives 5.64.
					uncertainty = Tools.atof(hdop) * 4.7;
					nmeaState.estimatedAccuracy = true;
					nmeaState.m_accuracySentence = accuracySentence;
					nmeaState.m_accuracyUpdate = DateTime.Now;
				}


			}

			if (sType == "RMC" && packetSplitted.Length >= 7)
			{
				// RMC position rank is the bare talker code, below GGA from the same talker.
				sentence = talkerCode;
				if (positionSeconds > 5 || sentence >= nmeaState.m_positionSentence)
				{
					switch (packetSplitted[2])
					{
						// A "V" status returns before the position is touched; only the quality
						// text changes.
						case "V":
							qualityOfFix = "Invalid";
							return;
						case "A":
							qualityOfFix = "Active";
							break;
						default:
							qualityOfFix = "Status " + packetSplitted[2];
							break;
					}
					string metadata = "provider: " + packetSplitted[0] + "\r\n";

					bool isRtk = false;
					// When field 10 is present, its one-letter code replaces the quality text.
					// Only "R" counts as RTK, and letters not listed stay as received.
					if (packetSplitted.Length >= 11)
					{
						qualityOfFix = packetSplitted[10];
						switch (qualityOfFix)
						{
							case "A":
								qualityOfFix = "Autonomous";
								break;
							case "D":
								qualityOfFix = "Differential";
								break;
							case "E":
								qualityOfFix = "Estimated";
								break;
							case "F":
								qualityOfFix = "Float";
								isRtk = false;
								break;
							case "M":
								qualityOfFix = "Manual Input";
								break;
							case "N":
								qualityOfFix = "No Fix";
								break;
							case "P":
								qualityOfFix = "Precise";
								break;
							case "R":
								qualityOfFix = "RTK";
								isRtk = true;
								break;
							case "S":
								qualityOfFix = "Simulator";
								break;
						}
					}

					bool didShift = setPosition(nmeaToDeg(packetSplitted[3], packetSplitted[4]), nmeaToDeg(packetSplitted[5], packetSplitted[6]), isRtk);
					if (didShift)
					{
						metadata += "Datum shift applied" + "\r\n";
						metadata += "RawNad83Lat:" + this.rawLat.ToString() + "\r\n";
						metadata += "RawNad83Lon:" + this.rawLon.ToString() + "\r\n";
					}

					this.metadata = metadata;
					// RMC carries no altitude, so elevation is reset to 0 rather than left from an
					// older GGA.
					elev = 0;
					this.timeOfFix = DateTime.Now;
					nmeaState.m_positionUpdate = timeOfFix;
					nmeaState.m_positionSentence = sentence;
					UpdatePosition();
				}

			}
			if (sType == "GST" && packetSplitted.Length >= 9)
			{
				// GST accuracy rank is talker+20, the highest, so it overrides GGA's estimate
				// while fresh.
				accuracySentence = talkerCode + 20;
				if (accuracySeconds > 5.0 || (accuracySentence >= nmeaState.m_accuracySentence))
				{
					double major = Tools.atof(packetSplitted[6]);
					double minor = Tools.atof(packetSplitted[7]);
					// Fields 6 and 7 are combined as a root mean square. Example: 0.03 and 0.04
					// give sqrt((0.0009+0.0016)/2) = 0.0354 m. Field 8 is kept as vertical
					// accuracy, and estimatedAccuracy is cleared so the metadata drops its
					// "estimated" note.
					uncertainty = Math.Sqrt((Math.Pow(major, 2.0) + Math.Pow(minor, 2.0)) / 2.0);
					nmeaState.verticalAccuracy = Tools.atof(packetSplitted[8]);
					nmeaState.estimatedAccuracy = false;
					nmeaState.m_accuracySentence = accuracySentence;
					nmeaState.m_accuracyUpdate = DateTime.Now;
				}
			}

		}

	}
}
