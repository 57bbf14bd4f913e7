using System.Net.Sockets;

namespace NorvoRo
{
	/// <summary>
	/// Reads the NMEA stream Trimble Mobile Manager serves on a local TCP port and hands each
	/// sentence to the GpsController.
	/// </summary>
	public class TmmListener
	{
		public const int PORT = 21098;

		GpsController m_gps;
		TcpClient m_client;
		volatile bool m_running = false;
		string m_lastError = "";

		public TmmListener(GpsController gps)
		{
			m_gps = gps;
		}

		/// <summary>
		/// Connects to the port and starts the reading loop. Returns false when Trimble Mobile
		/// Manager is not serving the port.
		/// </summary>
		public bool Start()
		{
			stop();
			TcpClient client = new TcpClient();
			try
			{
				client.Connect("127.0.0.1", PORT);
			}
			catch (Exception ex)
			{
				m_lastError = "Unable to connect to Trimble Mobile Manager: " + ex.Message;
				client.Close();
				return false;
			}
			m_client = client;
			m_running = true;
			Task.Run(() => readLoop(client));
			return true;
		}

		/// <summary>
		/// Runs until the connection ends. A loop whose client was stopped or replaced ends
		/// silently; otherwise the reason is copied to the controller.
		/// </summary>
		void readLoop(TcpClient client)
		{
			nmeaState state = new nmeaState();
			string error = "Trimble Mobile Manager closed the connection";
			try
			{
				StreamReader reader = new StreamReader(client.GetStream(), System.Text.Encoding.ASCII);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Length > 0)
					{
						m_gps.processPacket(line, state);
					}
				}
			}
			catch (Exception ex)
			{
				error = "TMM error: " + ex.Message;
			}
			client.Close();
			if (client == m_client)
			{
				m_client = null;
				m_running = false;
				m_lastError = error;
				m_gps.lastError = error;
			}
		}

		public void stop()
		{
			TcpClient client = m_client;
			m_client = null;
			m_running = false;
			if (client != null) client.Close();
		}

		public bool IsRunning()
		{
			return m_running;
		}

		public string GetLastError()
		{
			return m_lastError;
		}
	}
}
