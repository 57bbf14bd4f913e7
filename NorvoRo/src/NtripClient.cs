using System.Collections;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace NorvoRo
{
	/// <summary>
	/// NTRIP 1 client for a GPS receiver. Nothing runs on its own: the receiver's loop calls Tick,
	/// which moves the connection on, passes the caster's correction bytes to the receiver and
	/// sends the caster our position as GGA.
	/// </summary>
	public class NtripClient
	{
		const string USER_AGENT = "NTRIP NorvoRo/1.0";
		const int TIMEOUT_MS = 10000;

		BtGpsDevice m_owner;
		string m_mountPoint, m_user, m_pwd;
		int m_sendGgaInterval;
		TcpClient m_client;
		Task m_connectTask;
		NetworkStream m_stream;
		MemoryStream m_reply;   // caster reply until its status line is complete; null once streaming
		DateTime m_nextGga;
		volatile bool m_running = false;

		public string Status = "Stopped";
		/// <summary>
		/// Correction bytes passed to the receiver since Start.
		/// </summary>
		public long m_bytesSent = 0;

		public NtripClient(BtGpsDevice owner)
		{
			m_owner = owner;
		}

		/// <summary>
		/// Lists the mount points (the STR; lines) of the caster's source table. Returns null when
		/// the caster cannot be reached or does not answer with a source table; rejectReason then
		/// says why.
		/// </summary>
		public static ArrayList GetMountPoints(string address, int port, string user, string pwd, out string rejectReason)
		{
			rejectReason = "";
			try
			{
				using (TcpClient client = new TcpClient())
				{
					if (!client.ConnectAsync(address, port).Wait(TIMEOUT_MS))
					{
						rejectReason = "No answer from " + address + ":" + port.ToString();
						return null;
					}
					client.ReceiveTimeout = TIMEOUT_MS;
					NetworkStream stream = client.GetStream();
					byte[] request = Encoding.ASCII.GetBytes(getRequest("", user, pwd));
					stream.Write(request, 0, request.Length);

					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					string line = reader.ReadLine();
					if (line == null || !line.StartsWith("SOURCETABLE 200 OK"))
					{
						rejectReason = (line == null) ? "The caster closed the connection" : line;
						return null;
					}
					ArrayList mountPoints = new ArrayList();
					while ((line = reader.ReadLine()) != null && !line.StartsWith("ENDSOURCETABLE"))
					{
						if (line.StartsWith("STR;"))
						{
							mountPoints.Add(line.Split(';')[1]);
						}
					}
					return mountPoints;
				}
			}
			catch (Exception ex)
			{
				rejectReason = ex.GetBaseException().Message;
				return null;
			}
		}

		static string getRequest(string mountPoint, string user, string pwd)
		{
			return "GET /" + mountPoint + " HTTP/1.0\r\n" +
				"User-Agent: " + USER_AGENT + "\r\n" +
				"Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pwd)) + "\r\n" +
				"\r\n";
		}

		/// <summary>
		/// Begins connecting and returns at once; Tick does the rest. The server is saved first in
		/// the settings' server list, which the setup form recalls.
		/// </summary>
		public void Start(string address, int port, string user, string pwd, string mountPoint, string description, int sendGgaInterval)
		{
			Stop();

			DeviceSettings ds = MainPage.Current.m_deviceSettings;
			NtripServerSettings nss = new NtripServerSettings();
			nss.address = address;
			nss.port = port;
			nss.user = user;
			nss.pwd = pwd;
			nss.mountPoint = mountPoint;
			nss.description = description;
			nss.sendGGAInterval = sendGgaInterval;
			ds.ntripServers.RemoveAll(s => s.ToString() == nss.ToString());
			ds.ntripServers.Insert(0, nss);
			ds.SaveToFile();

			m_mountPoint = mountPoint;
			m_user = user;
			m_pwd = pwd;
			m_sendGgaInterval = sendGgaInterval;
			m_bytesSent = 0;
			m_stream = null;
			m_reply = new MemoryStream();
			m_client = new TcpClient();
			m_connectTask = m_client.ConnectAsync(address, port);
			Status = "Connecting to " + address + ":" + port.ToString();
			m_running = true;
		}

		public void Stop()
		{
			m_running = false;
			if (m_client != null)
			{
				m_client.Close();
				m_client = null;
			}
			Status = "Stopped";
		}

		public bool IsRunning()
		{
			return m_running;
		}

		void fail(string reason)
		{
			Stop();
			Status = reason;
		}

		/// <summary>
		/// One step of the connection: send the request once connected, check the caster's status
		/// line, then pass on whatever correction bytes have arrived and send a GGA when it is
		/// due. Returns true when it did any of that.
		/// </summary>
		public async Task<bool> Tick()
		{
			TcpClient client = m_client;
			if (!m_running || client == null) return false;
			try
			{
				if (m_stream == null)
				{
					if (!m_connectTask.IsCompleted) return false;
					await m_connectTask;
					m_stream = client.GetStream();
					byte[] request = Encoding.ASCII.GetBytes(getRequest(m_mountPoint, m_user, m_pwd));
					await m_stream.WriteAsync(request, 0, request.Length);
					Status = "Waiting for caster";
					return true;
				}

				bool didWork = false;
				if (client.Client.Poll(0, SelectMode.SelectRead))
				{
					byte[] buf = new byte[4096];
					int count = m_stream.Read(buf, 0, buf.Length);
					if (count == 0)
					{
						fail("Connection closed by caster");
						return true;
					}
					didWork = true;
					if (m_reply != null)
					{
						// NTRIP 1: the caster answers "ICY 200 OK" and streams the corrections
						// right after that line.
						m_reply.Write(buf, 0, count);
						byte[] reply = m_reply.ToArray();
						int eol = Array.IndexOf(reply, (byte)'\n');
						if (eol < 0) return true;
						string statusLine = Encoding.ASCII.GetString(reply, 0, eol).Trim();
						if (!statusLine.StartsWith("ICY 200 OK"))
						{
							fail("Refused: " + statusLine);
							return true;
						}
						m_reply = null;
						Status = "Connected";
						m_nextGga = DateTime.Now;
						buf = reply.Skip(eol + 1).ToArray();
						count = buf.Length;
					}
					if (count > 0)
					{
						await m_owner.SendCorrectionData(buf.Take(count).ToArray());
						m_bytesSent += count;
					}
				}

				GpsController gps = MainPage.Current.m_gps;
				if (m_reply == null && DateTime.Now >= m_nextGga && gps.hasLocation())
				{
					byte[] gga = Encoding.ASCII.GetBytes(getGga(gps));
					await m_stream.WriteAsync(gga, 0, gga.Length);
					m_nextGga = DateTime.Now.AddSeconds(m_sendGgaInterval);
					didWork = true;
				}
				return didWork;
			}
			catch (Exception ex)
			{
				if (client == m_client)
				{
					fail("Error: " + ex.GetBaseException().Message);
				}
				return false;
			}
		}

		/// <summary>
		/// GGA sentence of the receiver's own (unshifted) position.
		/// </summary>
		static string getGga(GpsController gps)
		{
			string s = "GPGGA," + DateTime.UtcNow.ToString("HHmmss.00", CultureInfo.InvariantCulture) + "," +
				nmeaCoord(gps.rawLat, 2) + "," + (gps.rawLat < 0 ? "S" : "N") + "," +
				nmeaCoord(gps.rawLon, 3) + "," + (gps.rawLon < 0 ? "W" : "E") + "," +
				"1,08," + gps.hdop + "," + (gps.elev * Geom.metersPerFoot).ToString("0.0", CultureInfo.InvariantCulture) + ",M,0.0,M,,";
			int checksum = 0;
			foreach (char c in s)
			{
				checksum ^= c;
			}
			return "$" + s + "*" + checksum.ToString("X2") + "\r\n";
		}

		/// <summary>
		/// Degrees as NMEA (d)ddmm.mmmmm, e.g. 45.5 with 2 degree digits gives 4530.00000.
		/// </summary>
		static string nmeaCoord(double deg, int degDigits)
		{
			double minutes = Math.Round(Math.Abs(deg) * 60.0, 5);
			int d = (int)(minutes / 60.0);
			minutes -= d * 60.0;
			return d.ToString(new string('0', degDigits)) + minutes.ToString("00.00000", CultureInfo.InvariantCulture);
		}
	}
}
