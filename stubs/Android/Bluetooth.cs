// Stand-in for Android.Bluetooth over 127.0.0.1: the paired devices are the lines "name=port" of
// bluetooth.txt in the app data folder (LocalApplicationData), and the adapter is off when that
// file is missing. An RFCOMM client socket is a TCP connection to 127.0.0.1:port, an RFCOMM
// listener listens there; a test, nc or the server stand-in plays the device.
using System.Net;
using System.Net.Sockets;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        static readonly BluetoothAdapter s_default = new BluetoothAdapter();

        static string PairingFile => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "bluetooth.txt");

        public static BluetoothAdapter DefaultAdapter => s_default;

        public bool IsEnabled => File.Exists(PairingFile);

        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                var devices = new List<BluetoothDevice>();
                if (!IsEnabled)
                    return devices;
                foreach (string line in File.ReadAllLines(PairingFile))
                {
                    int i = line.LastIndexOf('=');
                    if (i > 0)
                        devices.Add(new BluetoothDevice(line.Substring(0, i).Trim(), int.Parse(line.Substring(i + 1))));
                }
                return devices;
            }
        }

        /// <summary>
        /// Listens on the port of the paired device of that name.
        /// </summary>
        public BluetoothServerSocket ListenUsingInsecureRfcommWithServiceRecord(string name, Java.Util.UUID uuid)
        {
            foreach (BluetoothDevice device in BondedDevices)
                if (string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase))
                    return new BluetoothServerSocket(device.Port);
            throw new IOException("No paired device '" + name + "'");
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string name, int port)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; }

        internal int Port { get; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(Port, null);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly int m_port;
        TcpClient m_client;
        bool m_closed;

        internal BluetoothSocket(int port, TcpClient connected)
        {
            m_port = port;
            m_client = connected;
        }

        public async Task ConnectAsync()
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, m_port);
            m_client = client;
        }

        /// <summary>
        /// True from connect until this side closes, as on Android.
        /// </summary>
        public bool IsConnected => m_client != null && !m_closed;

        public Stream InputStream => m_client?.GetStream();

        public Stream OutputStream => m_client?.GetStream();

        public void Close()
        {
            m_closed = true;
            m_client?.Close();
        }
    }

    public sealed class BluetoothServerSocket : Java.Lang.Object
    {
        readonly TcpListener m_listener;

        internal BluetoothServerSocket(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
        }

        /// <summary>
        /// Waits up to timeout ms for a connection; throws when none came, as on Android.
        /// </summary>
        public BluetoothSocket Accept(int timeout)
        {
            if (!m_listener.Server.Poll(TimeSpan.FromMilliseconds(timeout), SelectMode.SelectRead))
                throw new IOException("Try again");
            return new BluetoothSocket(0, m_listener.AcceptTcpClient());
        }

        public void Close()
        {
            m_listener.Stop();
        }
    }
}

namespace System.IO
{
    public static class AndroidExtensions
    {
        /// <summary>
        /// True when bytes wait to be read without blocking.
        /// </summary>
        public static bool IsDataAvailable(this Stream stream)
        {
            return stream is System.Net.Sockets.NetworkStream network && network.DataAvailable;
        }
    }
}
