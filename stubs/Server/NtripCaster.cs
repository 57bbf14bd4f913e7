// Stand-in for an NTRIP caster (NTRIP 1): on its own TCP port it answers a request without a
// known mount point with its source table (one STR; line per ntrip/<mount>.rtcm of the data
// folder), and a request for a mount point, after Basic auth against users.txt, with "ICY 200 OK"
// and that file's corrections, sent again every second until the receiver hangs up.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServerStandIn
{
    public class NtripCaster : IDisposable
    {
        readonly TcpListener m_listener;
        readonly string m_dataDir;
        readonly CancellationTokenSource m_stop = new CancellationTokenSource();

        public int Port { get; }

        public NtripCaster(int port, string dataDir)
        {
            m_dataDir = dataDir;
            // The caster listens only on the loopback address, so only clients on the same machine
            // can reach it.
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public void Dispose()
        {
            m_stop.Cancel();
            m_listener.Stop();
        }

        async Task Accept()
        {
            while (!m_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await m_listener.AcceptTcpClientAsync(m_stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream s = client.GetStream();
                    StreamReader r = new StreamReader(s, Encoding.ASCII);
                    string mount = "", auth = "";
                    string line = await r.ReadLineAsync();
                    if (line != null && line.StartsWith("GET "))
                        mount = line.Split(' ')[1].TrimStart('/');
                    while (!string.IsNullOrEmpty(line = await r.ReadLineAsync()))
                        if (line.StartsWith("Authorization: Basic ", StringComparison.OrdinalIgnoreCase))
                            auth = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(21).Trim()));

                    string file = Path.Combine(m_dataDir, "ntrip", Path.GetFileName(mount) + ".rtcm");
                    if (mount == "" || !File.Exists(file))
                    {
                        await Send(s, SourceTable());
                        return;
                    }
                    string[] up = auth.Split(':', 2);
                    if (up.Length < 2 || ServerHost.CheckUser(m_dataDir, up[0], up[1]) < 0)
                    {
                        await Send(s, "HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"/" + mount + "\"\r\n\r\n");
                        return;
                    }
                    await Send(s, "ICY 200 OK\r\n");
                    byte[] data = File.ReadAllBytes(file);
                    // The same file's bytes go out again every second until cancellation or a
                    // write failure, where a real caster relays live corrections as they arrive.
                    while (!m_stop.IsCancellationRequested)
                    {
                        await s.WriteAsync(data, m_stop.Token);
                        await Task.Delay(1000, m_stop.Token);
                    }
                }
                catch (Exception)
                {
                    // the receiver hung up or the caster stopped
                }
            }
        }

        static Task Send(NetworkStream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            return s.WriteAsync(b, 0, b.Length);
        }

        string SourceTable()
        {
            StringBuilder body = new StringBuilder();
            foreach (string f in Directory.GetFiles(Path.Combine(m_dataDir, "ntrip"), "*.rtcm"))
            {
                string m = Path.GetFileNameWithoutExtension(f);
                body.Append("STR;" + m + ";Sample;RTCM 3.2;1005(10),1077(1),1087(1);2;GPS+GLO;SNIP;USA;40.02;-105.27;1;0;sNTRIP;none;B;N;9600;\r\n");
            }
            body.Append("ENDSOURCETABLE\r\n");
            return "SOURCETABLE 200 OK\r\nServer: NTRIP Caster stand-in/1.0\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\n\r\n" + body;
        }
    }
}
