/*
 * Runs a Bluetooth RFCOMM server that waits for a paired device, chosen by name, to connect. It
 * reads that device's byte stream and splits it into '$'-started, newline-ended lines, each
 * broadcast as a RadioDectionMessage on the "RdMes" channel. StartLocator resolves the device,
 * signals any earlier loop to end and starts listenerLoopServer on a background task. StopLocator
 * and Stop set m_stopping, which the loop polls on each pass. Status changes go through SetStatus,
 * which records the text, sets the shared locator state on MainPage's controller and broadcasts on
 * the same channel. A static instance counter makes an older loop exit once a newer StartLocator
 * has run.
 */
using System.Collections;
using Android.Bluetooth;
using NorvoRo;

namespace JalleBex.Droid;

public class AndroidRadioDetectionListener : iRadioDetection, iLocator
{
    public string className => "RadioDetection";
    /// <summary>
    /// Holds the text of the latest SetStatus or lookup failure, which is not always an error (for
    /// example "Stopped"). GetLastError returns it.
    /// </summary>
    private string m_lastError = "";
    public void Placeholder() { }
    public string GetLastError()
    {
        return m_lastError;
    }
    /// <summary>
    /// Stop sets this flag and the loop clears it when it starts. Both the outer and the inner read
    /// loop check it on every pass.
    /// </summary>
    private bool m_stopping = false;
    /// <summary>
    /// The loop sets this when it starts and clears it as its last step. StartLocator and
    /// Stop(true) poll it to learn when a loop has ended.
    /// </summary>
    private bool m_running = false;
    private BluetoothDevice? m_device = null;
    private string m_deviceName = "";
    /// <summary>
    /// Returns the names of bonded devices. It returns null when scan permission is denied or the
    /// adapter is missing or disabled. The alert and status calls tell the user why.
    /// </summary>
    public async Task<ArrayList> GetPairedDevices()
    {
        // Get permission if needed:
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<BTScanPermission>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<BTScanPermission>();
            }
            if (status != PermissionStatus.Granted)
            {
                MainPage.Current.DisplayAlert("Error", "You do not have permission to scan for bluetooth devices", "OK");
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
        ArrayList list = new ArrayList();
        foreach (var device in adapter.BondedDevices)
        {
            list.Add(device.Name);
        }
        return list;
    }
    public bool IsLocatorRunning()
    {
        return m_running;
    }
    /// <summary>
    /// Static, so it is shared by every instance. Each loop copies the value at its start and
    /// breaks once the value has moved on, so only the newest loop keeps running.
    /// </summary>
    static private int m_latestInstance = 0;
    public async Task<bool> StartLocator(string deviceName)
    {
        m_latestInstance++;
        // Signals a previous loop, and below waits up to 6 s for it to end.
        Stop(false);
        // The check ignores case, so "None" and "NONE" are rejected too. Stop(false) has already
        // signalled any running loop, so a rejected name still ends it.
        if (string.IsNullOrEmpty(deviceName) || deviceName.ToLower() == "none")
        {
            SetStatus("No device setup yet", -1);
            return false;
        }
        // Waits at most 60 × 100 ms = 6 s for the previous loop to clear m_running before giving
        // up.
        for (int i = 0; i < 60 && m_running; i++)
        {
            await Task.Delay(100);
        }
        if (m_running)
        {
            SetStatus("Already connected to Bluetooth device", -1);
            return false;
        }
        m_deviceName = deviceName;
        m_device = getDeviceByName(m_deviceName);
        if (m_device == null)
        {
            
            SetStatus("Device name not found", -1);
            return false;
        }
        // The loop is not awaited. True means only that the device was found; no client has
        // connected yet.
        Task.Run(() => { listenerLoopServer(); });
        return true;
    }
    /// <summary>
    /// The state values used in this file are -1 for errors, 1 for waiting or connected, and 0 for
    /// an explicit stop.
    /// </summary>
    private void SetStatus(string message, int state)
    {
        m_lastError = message;
        MainPage.Current.m_locController.m_locatorState = state;
        RadioDectionMessage locMessage = new RadioDectionMessage(message, state);
        MessagingCenter.Send<iLocator, RadioDectionMessage>(this, "RdMes", locMessage);
    }
    /// <summary>
    /// As an async void method, nothing can await it or see its exceptions. Failures inside the try
    /// are reported through SetStatus, and m_running is always cleared at the end.
    /// </summary>
    private async void listenerLoopServer()
    {
        // Get permission if needed:
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<BTScanPermission>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<BTScanPermission>();
            }
            if (status != PermissionStatus.Granted)
            {
                MainPage.Current.DisplayAlert("Error", "You do not have permission to connect to a bluetooth device", "OK");
                return;
            }
        }
        BluetoothSocket? socket = null;
        int bufSize = 4096;
        byte[] buf = new byte[bufSize];
        int offset = 0;
        // Set before the try, so any StartLocator that arrives later sees a live loop and waits
        // for it.
        m_running = true;
        m_stopping = false;
        // ASCII code of '$'. A line is handed on only if the buffer starts with this byte.
        byte startByte = 36;
        BluetoothAdapter? adapter = BluetoothAdapter.DefaultAdapter;
        BluetoothServerSocket? serverSocket = null;
        String testString = "$RD8100,2,3,F03,0742,ACTIVE,65536Hz,74,---,L,L,inches,0,mA,0,dB,-60,dBuV,0,0,M_UNUSED,0,0.00,0,11,1,2020,230636,0,11,1,2020,230636.00,0.000000,0.000000,0,0,0.0,0.0,1,0.0,1,0,0,2,*79\r\n";
        bool testing = false;
        int step = 0;
        // Copies the instance number. It is compared against the shared counter at the start of
        // each outer pass and again before reading.
        int thisInstance = m_latestInstance;
        try
        {
            SetStatus("Waiting for connection...", 1);
            step = 10;
            while (!m_stopping)
            {
                Thread.Sleep(1);
                if (thisInstance != m_latestInstance) { break; }
                if (!testing)
                {
                    // The server socket is made only when there is none. It is closed as soon as
                    // one client is accepted, so just one client is served at a time. After that
                    // client drops, the next outer pass listens again.
                    if (serverSocket == null)
                    {
                        step = 20;
                        serverSocket = adapter.ListenUsingInsecureRfcommWithServiceRecord(m_deviceName, Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB"));
                        if (serverSocket == null)
                        {
                            SetStatus("RD3 ServerSocket listener failed to start", -1);
                            m_running = false;
                            return;
                        }
                    }
                    step = 30;
                    try
                    {
                        step = 32;
                        // Waits up to 5000 ms for a client. A timeout or failure lands in the
                        // catch below and counts as no client, so m_stopping and the instance
                        // number are rechecked at least every 5 s.
                        socket = serverSocket.Accept(5000);
                    }
                    catch (Exception err)
                    {
                        socket = null;
                    }
                    if (socket == null) 
                    {
                        continue;
                    }
                    step = 40;
                    SetStatus("RD3 connection received", 1);
                    serverSocket.Close();
                }
                serverSocket = null;
                int redCount = 0;
                int count, n, len;
                // If no data arrives for 5 s, the socket is closed and the outer loop goes back to
                // listening. Each successful read pushes this deadline forward.
                DateTime timeout = DateTime.Now.AddSeconds(5);
                step = 50;
                if (thisInstance != m_latestInstance) { break; }
                while (!m_stopping)
                {
                    if (testing)
                    {
                        for (int i = 0; i < testString.Length; i++)
                        {
                            buf[i] = (byte)testString[i];
                        }
                        count = testString.Length;
                    }
                    else
                    {
                        if (!socket.IsConnected)
                        {
                            SetStatus("RD3 connection closed.  Bytes read=" + redCount.ToString(), -1);
                            break;
                        }
                        // Free space after the partial line kept at offset. It is clamped to 0
                        // when the buffer is full.
                        count = bufSize - offset;
                        if (count <= 0)
                        {
                            count = 0;
                        }
                        step = 60;
                        // Polling IsDataAvailable avoids a blocking Read, so Stop is noticed
                        // within about 10 ms while the link is idle.
                        if (!socket.InputStream.IsDataAvailable())
                        {
                            if (DateTime.Now > timeout)
                            {
                                socket.Close();
                                socket = null;
                                break;
                            }
                            await Task.Delay(10);
                            continue;
                        }
                        step = 65;
                        timeout = DateTime.Now.AddSeconds(5);
                        count = socket.InputStream.Read(buf, offset, count);
                    }
                    redCount += count;
                    n = offset + count;
                    step = 68;
                    // Splits complete lines. First it drops bytes before the first '$', then it
                    // cuts out each line up to '\n'. Example with "xx$A,1\r\n$B" (n=10): '$' is at
                    // 2, so the shift leaves "$A,1\r\n$B" with n=8. '\n' is at 5, so "$A,1\r" is
                    // sent. len becomes 6 and the shift leaves "$B" with n=2. On the next pass
                    // '\n' is missing, so the loop stops and offset becomes 2.
                    while (true)
                    {
                        step = 70;
                        len = scanFor(buf, '$', n);
                        // A '$' at index 0 returns 0, and -1 means no '$' was found. In both cases
                        // nothing is dropped.
                        if (len > 0)
                        {
                            for (int j = len; j < n; j++)
                            {
                                buf[j - len] = buf[j];
                            }
                            n -= len;
                        }
                        step = 71;
                        len = scanFor(buf, '\n', n);
                        step = 72;
                        if (len <= 0 || buf[0] != startByte)
                        {
                            break;
                        }
                        step = 73;
                        // The message text covers bytes 0 to len-1. It keeps any '\r' but not the
                        // '\n'.
                        RadioDectionMessage lm = new RadioDectionMessage(byteArrayToString(buf, 0, len));
                        step = 74;
                        MessagingCenter.Send<iLocator, RadioDectionMessage>(this, "RdMes", lm);
                        step = 75;
                        // Counts the '\n' itself, so it is removed along with the line.
                        len++;
                        for (int i = len; i < n; i++)
                        {
                            buf[i - len] = buf[i];
                        }
                        n -= len;
                        step = 76;
                    }
                    step = 77;
                    // The unfinished tail stays at the front of buf, and the next Read appends
                    // after it.
                    offset = n;
                    // If 4000 bytes gather with no complete line, the whole buffer is dropped.
                    // This keeps room for reads in the 4096-byte buffer.
                    if (n > 4000)
                    {
                        String temp = byteArrayToHex(buf, 0, n);
                        offset = 0;
                        n = 0;
                    }
                    step = 78;
                    step = 80;
                    // Backs off 100 ms after a pass that produced no bytes.
                    if (count == 0)
                    {
                        await Task.Delay(100);
                    }
                    if (testing)
                    {
                        testing = false;
                        break;
                    }
                }
                step = 90;
                // Closing the client here lets the next outer pass create a new server socket.
                if (socket != null)
                {
                    socket.Close();
                    socket = null;
                }
                step = 100;
            }
            // Reached when m_stopping is set or a newer instance has started.
            SetStatus("RD3 Listener stopping...", -1);
        }
        catch (Exception err)
        {
            // The step value in the text shows the last stage reached before the exception.
            SetStatus("RD3 Listener Error at step " +step.ToString() + ":" + err.Message, -1);
            socket?.Close();
        }
        if (serverSocket != null)
        {
            serverSocket.Close();
        }
        // Cleared only after the sockets are closed, so anyone waiting on it sees a fully finished
        // loop.
        m_running = false;
    }
    /// <summary>
    /// Plays the asset named type + ".wav", or "beep.wav" when type is null or empty. Playback
    /// starts from the Prepared handler, and the player is released when it completes.
    /// </summary>
    public void PlaySound(string type)
    {
        string audioFile = "beep.wav";
        if (!string.IsNullOrEmpty(type))
        {
            audioFile = type + ".wav";
        }

        var player = new Android.Media.MediaPlayer();
        var fd = Android.App.Application.Context.Assets.OpenFd(audioFile);

        player.Prepared += (s, e) => {
            player.Start();
        };

        player.SetDataSource(fd.FileDescriptor, fd.StartOffset, fd.Length);
        fd.Close();
        player.Completion += (s, e) => player.Release();
        player.Prepare();

    }
    /// <summary>
    /// Returns the index of the first byte equal to c among the first len bytes, or -1. The char is
    /// cut to one byte, so only single-byte characters can match.
    /// </summary>
    private int scanFor(byte[] buf, char c, int len)
    {
        byte b = (byte)c;
        for (int i=0; i < len; i++)
        {
            if (buf[i] == b)
            {
                return i;
            }
        }
        return -1;
    }
    /// <summary>
    /// Maps each byte to the char with the same code. Copying stops at the end of buf, and any
    /// slots left unfilled stay '\0'.
    /// </summary>
    private string byteArrayToString(byte[] buf, int start, int len)
    {
        char[] chars = new char[len];
        for (int i = 0; i < len && start + i < buf.Length; i++)
        {
            chars[i] = (char)buf[start+i];
        }
        return new String(chars);
    }
    private string byteArrayToHex(byte[] buf, int start, int len)
    {
        string s = "";
        for (int i = 0; i < len && start + i < buf.Length; i++)
        {
            s += buf[start + i].ToString("X2") + " ";
        }
        return s;
    }
    /// <summary>
    /// Returns the first bonded device whose name matches ignoring case. Unlike SetStatus, a
    /// failure here only sets m_lastError and does not broadcast.
    /// </summary>
    private BluetoothDevice? getDeviceByName(String name)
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
        foreach (var device in adapter.BondedDevices)
        {
            if (String.Compare(device.Name, name, true) == 0)
            {
                return device;
            }
        }
        m_lastError = "Device name '" + name + "' not found";
        return null;
    }
    /// <summary>
    /// Broadcasts "Stopped" with state 0, then signals the loop and waits for it to end.
    /// </summary>
    public void StopLocator()
    {
        SetStatus("Stopped", 0);
        Stop(true);
    }
    /// <summary>
    /// With wait, it checks m_running every 100 ms, up to 50 times (5 s), and returns either way.
    /// Without wait, it only raises the flag.
    /// </summary>
    public void Stop(bool wait)
    {
        m_stopping = true;
        if (wait)
        {
            for (int i = 0; i < 50; i++)
            {
                Thread.Sleep(100);
                if (!m_running)
                {
                    return;
                }
            }
        }
    }
}
