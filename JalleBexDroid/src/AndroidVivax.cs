/*
 * Connects to a bonded Bluetooth device, chosen by name, over an RFCOMM socket and reads
 * newline-terminated text lines on a background loop. StartLocator checks the Bluetooth
 * permissions, resolves the device and launches listenerLoop without awaiting it. That loop
 * reconnects every 5 s while disconnected, splits the incoming bytes into lines and keeps the
 * newest LOC3 line and the newest GPS3/TLT3 line, each with its arrival time. A fresh pair is
 * joined and passed to processPacket, and a LOC3 line with no partner is passed on by itself.
 * Status changes go through SetStatus, and StopLocator ends the loop by setting m_stopping and
 * waiting on m_running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Android.Bluetooth;
using Android.OS;
using Android.Media;
using Android.Content.Res;

using Java.Net;
using Java.IO;
using Java.Util;

using NorvoRo;
namespace JalleBex.Droid;

public class AndroidVivax : iVivax, iLocator
{
	private string m_lastError = "";
	private bool m_stopping;
	private bool m_running;
	private BluetoothDevice? m_device;
	internal BluetoothSocket? socket;
	private string? m_deviceName;
	private bool m_reconnect;
	private bool m_connected;
	/// <summary>
	/// The next time the loop re-announces the Connected status. The loop sets it to now at start
	/// and then pushes it 15 s ahead after each announcement.
	/// </summary>
	private DateTime successTimeout = DateTime.MaxValue;
	public string className { get { return "Vivax"; } }
	public string GetLastError() => m_lastError;
	/// <summary>
	/// The state codes used are 1 for connected, 0 for stopped and -1 for errors and connection
	/// attempts. The message text also becomes the value GetLastError returns.
	/// </summary>
	private void SetStatus(string message, int state)
	{
		m_lastError = message;
		MainPage.Current.m_locController.m_locatorState = state;
		RadioDectionMessage lm = new RadioDectionMessage(message, state);
		MessagingCenter.Send<iLocator, RadioDectionMessage>(this, "RdMes", lm);
	}
	/// <summary>
	/// Returns null when permission is refused or the adapter is missing or disabled; otherwise it
	/// returns the names of the bonded devices, which may be an empty list.
	/// </summary>
	public async Task<System.Collections.ArrayList?> GetPairedDevices()
	{
		// On API 31 and later the runtime permissions are checked, and they are requested once if
		// they are not already granted.
		if ((int)Build.VERSION.SdkInt >= 31)
		{
			var status = await Permissions.CheckStatusAsync<BTScanPermission>();
			if (status != PermissionStatus.Granted)
			{
				status = await Permissions.RequestAsync<BTScanPermission>();
			}
			if (status != PermissionStatus.Granted)
			{
				_ = MainPage.Current.DisplayAlert("Error", "You do not have permission to scan for bluetooth devices", "OK");
				return null;
			}
		}
		BluetoothAdapter? adapter = BluetoothAdapter.DefaultAdapter;
		if (adapter == null)
		{
			SetStatus("No Bluetooth adapter found", -1);
			return null;
		}
		if (!adapter.IsEnabled)
		{
			SetStatus("Bluetooth adapter not enabled", -1);
			return null;
		}
		System.Collections.ArrayList names = new System.Collections.ArrayList();
		foreach (BluetoothDevice device in adapter.BondedDevices!)
		{
			names.Add(device.Name!);
		}
		return names;
	}
	/// <summary>
	/// Returns true once the loop is launched, not once the device is connected. It returns false
	/// on a refused permission or when no bonded device matches, in which case getDeviceByName has
	/// already set m_lastError.
	/// </summary>
	public async Task<bool> StartLocator(string deviceName)
	{
		if ((int)Build.VERSION.SdkInt >= 31)
		{
			var status = await Permissions.CheckStatusAsync<BTScanPermission>();
			if (status != PermissionStatus.Granted)
			{
				status = await Permissions.RequestAsync<BTScanPermission>();
			}
			if (status != PermissionStatus.Granted)
			{
				SetStatus("Permission to access Bluetooth was denied", -1);
				return false;
			}
		}
		m_deviceName = deviceName;
		m_device = getDeviceByName(m_deviceName);
		if (m_device == null)
		{
			return false;
		}
		Task.Run(() => listenerLoop());
		return true;
	}
	/// <summary>
	/// An empty packet string means that slot holds no line, and its timestamp is then
	/// DateTime.MaxValue. Both fields are always set and cleared together.
	/// </summary>
	string m_loc3Packet = "";
	DateTime m_loc3Timestamp = DateTime.MaxValue;
	string m_gps3Packet = "";
	DateTime m_gps3Timestamp = DateTime.MaxValue;
	/// <summary>
	/// Each pass reconnects if needed, re-announces the status, reads when data is waiting or
	/// otherwise sends a probe byte, and then emits any packets that are ready. A pass that reads
	/// nothing also waits 100 ms.
	/// </summary>
	private async void listenerLoop()
	{
		// The buffer is 4096 bytes, but unterminated data is capped at about 1000 bytes further
		// down, so a read always has room left.
		int bufSize = 4096;
		byte[] buf = new byte[bufSize];
		int offset = 0;
		int bytesLeft;
		int bytesRead;
		int index;
		string packet = "";
		bool isQuiet = false;

		successTimeout = DateTime.Now;
		string packet2 = "";
		m_loc3Packet = "";
		m_loc3Timestamp = DateTime.MaxValue;
		m_gps3Packet = "";
		m_gps3Timestamp = DateTime.MaxValue;
		bool isDataAvailable = false;

		double step = 0.0;
		m_running = true;
		m_stopping = false;
		m_reconnect = true;
		// Both timeouts are set in the past, so the first pass connects at once and the first idle
		// pass probes at once.
		m_reconnectTimeout = DateTime.Now.AddSeconds(-1);
		m_connectionTestTimeout = DateTime.Now.AddSeconds(-1);
		byte[] testBuf = new byte[1];
		while (!m_stopping)
		{
			Thread.Sleep(1);
			try
			{
				isQuiet = true;
				step = 0;
				// On failure the socket and the device are both dropped so that connectToDevice
				// looks the device up by name again. The continue skips reading until the next
				// attempt, 5 s later.
				if (m_reconnect && DateTime.Now > m_reconnectTimeout)
				{
					m_connected = await connectToDevice(step);
					if (m_connected)
					{
						m_connected = true;
						m_reconnect = false;
						m_reconnectTimeout = DateTime.MaxValue;
					}
					else
					{
						if (socket != null)
						{
							socket.Close();
							socket.Dispose();
							socket = null;
						}
						if (m_device != null)
						{
							m_device = null;
						}
						m_connected = false;
						m_reconnect = true;
						m_reconnectTimeout = DateTime.Now.AddSeconds(5);
						continue;
					}
				}
				step = 2.0;
				if (m_connected && DateTime.Now > successTimeout)
				{
					Thread.Sleep(1);
					SetStatus(" Connected Step: " + step.ToString(), 1);
					successTimeout = DateTime.Now.AddSeconds(15);
				}
				step = 3.0;


				isDataAvailable = false;
				if (socket != null && socket.InputStream != null)
				{
					isDataAvailable = socket.InputStream!.IsDataAvailable();
				}
				step = 4.0;
				if (isDataAvailable)
				{
					// New bytes land after any carried-over partial line, and bytesLeft then
					// becomes the count of valid bytes. For example, with offset 10 and 30 bytes
					// read, bytesLeft is 40.
					bytesLeft = bufSize - offset;
					bytesRead = socket!.InputStream!.Read(buf, offset, bytesLeft);
					bytesLeft = offset + bytesRead;
					if (bytesRead > 0)
					{
						isQuiet = false;
					}
					while (true)
					{   // look for EOL
						index = scanFor(buf, '\n', bytesLeft);
						if (index < 0)
						{
							break;
						}
						// Each byte becomes one char, so no multi-byte text decoding takes place.
						packet = byteArrayToString(buf, 0, index);
						if (packet.EndsWith("\r"))
						{
							packet = packet.Substring(0, packet.Length - 1);
						}
						if (packet.Contains("LOC3"))
						{
							m_loc3Packet = packet;
							m_loc3Timestamp = DateTime.Now;
						}
						if (packet.Contains("GPS3") || packet.Contains("TLT3"))
						{
							m_gps3Packet = packet;
							m_gps3Timestamp = DateTime.Now;
						}
						// remove packet from buffer
						index++;    // skip terminator
						// This shifts the remaining bytes to the front of the buffer. For example,
						// with bytesLeft 40 and '\n' at 24, index becomes 25, 15 bytes move and
						// bytesLeft becomes 15.
						for (int i = index; i < bytesLeft; i++)
						{
							buf[i - index] = buf[i];
						}
						bytesLeft -= index;
					} // end while
					offset = bytesLeft;
					// A line with no newline after more than 1000 bytes is thrown away rather than
					// kept.
					if (bytesLeft > 1000)  // avoid buffer overflow
					{
						offset = 0;
						bytesLeft = 0;
					}

				}
				else if (DateTime.Now > m_connectionTestTimeout)
				{
					// This one-byte write runs at most every 5 s, and only when no data is
					// waiting. Any exception it raises goes to the catch below, which ends the
					// loop.
					if (socket != null && socket.OutputStream != null)
					{
						socket.OutputStream.Write(testBuf, 0, testBuf.Length);
					}
					m_connectionTestTimeout = DateTime.Now.AddSeconds(5);
				}
				step = 5.0;

				// The empty-string tests must come before each AddSeconds call, because adding
				// seconds to DateTime.MaxValue throws. A pair is sent only when both lines are
				// under 1 s old, with the LOC3 line first.
				if (!String.IsNullOrEmpty(m_loc3Packet) && DateTime.Now < m_loc3Timestamp.AddSeconds(1)
					&& !String.IsNullOrEmpty(m_gps3Packet) && DateTime.Now < m_gps3Timestamp.AddSeconds(1))
				{
					packet2 = m_loc3Packet + "," + m_gps3Packet;
					MainPage.log("FullPacket= [" + packet2 + "]");
					processPacket(packet2);
					packet2 = "";
					m_loc3Packet = "";
					m_loc3Timestamp = DateTime.MaxValue;
					m_gps3Packet = "";
					m_gps3Timestamp = DateTime.MaxValue;
				}
				// A lone LOC3 line is sent after waiting 1 to 2 seconds for a partner, but only
				// when no GPS3 line under 1 second old is held.
				if (!String.IsNullOrEmpty(m_loc3Packet) && DateTime.Now > m_loc3Timestamp.AddSeconds(1)
					&& DateTime.Now < m_loc3Timestamp.AddSeconds(2) && (String.IsNullOrEmpty(m_gps3Packet) || DateTime.Now > m_gps3Timestamp.AddSeconds(1)))
				{
					MainPage.log("Loc3Packet= [" + m_loc3Packet + "]");
					processPacket(m_loc3Packet);
					packet2 = "";
					m_loc3Packet = "";
					m_loc3Timestamp = DateTime.MaxValue;
					m_gps3Packet = "";
					m_gps3Timestamp = DateTime.MaxValue;
				}
				step = 6.0;

				// isQuiet is still true when nothing was read, which includes a read that returned
				// 0 bytes.
				if (isQuiet)
				{
					await Task.Delay(100);
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the loop, without waiting here for the loop to end. The error
				// status is the one left showing.
				Stop(wait: false);
				SetStatus(" BtError: " + ex.Message + " Step: " + step.ToString(), -1);
			}

		}
		// m_running is cleared before the socket is closed, so a waiting Stop can return while
		// this cleanup is still in progress.
		m_running = false;
		if (socket != null)
		{
			socket.Close();
			socket.Dispose();
			socket = null;
		}
		if (m_device != null)
		{
			m_device = null;
		}
	}
	public void StopLocator()
	{
		// The Stopped status is sent before waiting. If the loop then fails while stopping, its
		// error status replaces this one.
		SetStatus("Stopped", 0);
		Stop(wait: true);
	}
	/// <summary>
	/// With wait set, this polls m_running every 100 ms, 50 times at most. It returns after about 5
	/// s even if the loop is still running.
	/// </summary>
	public void Stop(bool wait)
	{
		m_stopping = true;
		if (wait)
		{
			for (int i = 0; i < 50; i++)    // 5 seconds
			{
				Thread.Sleep(100);
				if (!m_running)
				{
					return;
				}
			}
		}
	}
	public bool IsLocatorRunning()
	{
		return m_running;
	}
	/// <summary>
	/// The step value appears only in the status text. When the device is unknown, it is looked up
	/// again and any old socket is dropped.
	/// </summary>
	public async Task<bool> connectToDevice(double step)
	{
		if (m_device == null)
		{
			SetStatus(" Connecting... Step: " + step.ToString(), -1);
			m_device = getDeviceByName(m_deviceName!);
			if (m_device == null)
			{
				return false;
			}
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
		}
		if (socket == null)
		{
			SetStatus(" Connecting... Step: " + step.ToString(), -1);
			socket = m_device.CreateRfcommSocketToServiceRecord(UUID.FromString("00001101-0000-1000-8000-00805f9b34fb")!);
			if (socket == null)
			{
				return false;
			}
			// A locator that is off or out of range fails this attempt; the loop retries in 5 s.
			try { await socket.ConnectAsync(); } catch (Exception) { }
		}
		if (m_device != null && socket != null && socket.IsConnected)
		{
			SetStatus(" Connected Step: " + step.ToString(), 1);
			return true;
		}
		SetStatus(" Connection failed Step: " + step.ToString(), -1);
		return false;
	}
	/// <summary>
	/// Only text starting with "LOG," is forwarded, and anything else is dropped. A joined packet
	/// therefore passes only when its LOC3 line starts that way.
	/// </summary>
	private void processPacket(string packet)
	{
		if (packet.StartsWith("LOG,"))
		{
			RadioDectionMessage lm = new RadioDectionMessage(packet);
			MessagingCenter.Send<iLocator, RadioDectionMessage>(this, "RdMes", lm);
		}
	}
	/// <summary>
	/// Returns the first index of c within the first len bytes, or -1 if there is none. The char is
	/// cast to a byte before comparing.
	/// </summary>
	private int scanFor(byte[] buf, char c, int len)
	{
		byte b = (byte)c;
		for (int i = 0; i < len; i++)
		{
			if (buf[i] == b)
			{
				return i;
			}
		}
		return -1;
	}
	/// <summary>
	/// Any position that falls past the end of buf is left as '\0'.
	/// </summary>
	private string byteArrayToString(byte[] buf, int start, int len)
	{
		char[] chars = new char[len];
		for (int i = 0; i < len; i++)
		{
			if ((start + i) < buf.Length)
			{
				chars[i] = (char)buf[start + i];
			}
		}
		return new string(chars);
	}
	/// <summary>
	/// Returns the first bonded device whose name matches without regard to case. Errors go only to
	/// m_lastError, so no status message is sent.
	/// </summary>
	private BluetoothDevice? getDeviceByName(string name)
	{
		BluetoothAdapter? adapter = BluetoothAdapter.DefaultAdapter;
		if (adapter == null)
		{
			m_lastError = "No Bluetooth adapter found";
			return null;
		}
		if (!adapter.IsEnabled)
		{
			m_lastError = "Bluetooth adapter not enabled";
			return null;
		}
		foreach (BluetoothDevice device in adapter.BondedDevices!)
		{
			if (String.Compare(device.Name, name, ignoreCase: true) == 0)
			{
				return device;
			}
		}
		m_lastError = "Device name '" + name + "' not found";
		return null;
	}
	/// <summary>
	/// Plays type + ".wav" from the app assets, or beep.wav when type is null or empty. Playback
	/// starts from the Prepared handler, and the player is released when playback completes.
	/// </summary>
	public void PlaySound(string? type)
	{
		string assetName = "beep.wav";
		if (!String.IsNullOrEmpty(type))
		{
			assetName = type + ".wav";
		}
		Android.Media.MediaPlayer player = new Android.Media.MediaPlayer();
		AssetFileDescriptor openFd = Android.App.Application.Context.Assets!.OpenFd(assetName);
		player.Prepared += (s, e) =>
		{
			player.Start();
		};
		player.SetDataSource(openFd.FileDescriptor, openFd.StartOffset, openFd.Length);
		openFd.Close();
		player.Completion += (s, e) => player.Release();
		player.Prepare();
	}
	DateTime m_packetTimeout = DateTime.MaxValue;
	/// <summary>
	/// These two timeouts gate reconnect attempts and probe writes in listenerLoop. MaxValue means
	/// not scheduled until the loop resets them.
	/// </summary>
	DateTime m_reconnectTimeout = DateTime.MaxValue;
	DateTime m_connectionTestTimeout = DateTime.MaxValue;
	public void Placeholder()
	{
	}
}
/// <summary>
/// Bluetooth scan and connect are both listed as runtime permissions, so they are checked and
/// requested together.
/// </summary>
public class BTScanPermission : Permissions.BasePlatformPermission
{
	public override (string androidPermission, bool isRuntime)[] RequiredPermissions
	{
		get
		{
			var list = new List<(string androidPermission, bool isRuntime)>
			{
				(Android.Manifest.Permission.BluetoothScan!, true),
				(Android.Manifest.Permission.BluetoothConnect!, true)
			};
			return list.ToArray();
		}
	}
}
