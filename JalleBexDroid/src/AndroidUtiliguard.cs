/*
 * Connects as an RFCOMM client to a paired device, chosen by name, and runs one background loop
 * shared by two users: GPS (Start/Stop) and locator (StartLocator/StopLocator), tracked by doGps
 * and doLocate. The loop runs a handshake stored in m_nextStep. It sends "sGetInfo", processPacket
 * answers the reply with a SHA-256 response line, then waits for "OK", and the loop sends
 * "realTimeLogOn". After logon it requests GGA every 2 s. Each received line goes to
 * processPacket, which routes '$' lines to the GpsController and '#' lines to the "RdMes" channel.
 * SendCorrectionData writes NTRIP corrections onto the same socket as RTCM frames. Errors and
 * handshake timeouts drop the link and reconnect after a 15 s hold-off.
 */
using System.Collections;
using Android.Bluetooth;
using NorvoRo;

namespace JalleBex.Droid;

public class AndroidUtiliguard : iUtiliguard, BtGpsDevice, iLocator
{
    public string className => "Utiliguard";
    private string m_lastError = "";
    public string GetLastError()
    {
        return m_lastError;
    }
    private bool m_stopping = false;
    private bool m_running = false;
    private BluetoothDevice? m_device = null;
    private string m_deviceName = "";
    /// <summary>
    /// Collects correction bytes across calls until a whole RTCM frame is present.
    /// </summary>
    private List<byte> m_ntripBuffer = new();

    /// <summary>
    /// Given by Start. It is written only while doGps is set, to mirror status text and pass GPS
    /// lines.
    /// </summary>
    private GpsController? m_state = null;
    private nmeaState? nmeaState = null;
    public NtripClient? m_ntrip = null;
    private int m_statusState = 0;

    /// <summary>
    /// Records the message and state, pushes the state into MainPage's controller and broadcasts it
    /// on "RdMes". The loop calls this on almost every connecting pass, so these messages can be
    /// frequent.
    /// </summary>
    private void SetStatus(string message, int state) 
    {
        m_lastError = message;
        m_statusState = state;
        MainPage.Current.m_locController.m_locatorState = state;
        RadioDectionMessage locMessage = new RadioDectionMessage(message, state);
        MessagingCenter.Send<iLocator, RadioDectionMessage>(this, "RdMes", locMessage);
    }
    /// <summary>
    /// Asks for scan permission but goes on even if it is refused. It returns null only for a
    /// missing or disabled adapter, and skips devices with no name.
    /// </summary>
    public async Task<ArrayList> GetPairedDevices()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<BTScanPermission>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<BTScanPermission>();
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
        if (adapter.BondedDevices != null)
        {
            foreach (var device in adapter.BondedDevices)
            {
                if (device.Name != null)
                {
                    list.Add(device.Name);
                }
            }
        }
        return list;
    }
    public async Task<ArrayList> GetMFiPairedDevices()
    {
        return new ArrayList();
    }
    /// <summary>
    /// Shared by the loop, processPacket and SendCorrectionData. The loop replaces it on every
    /// reconnect.
    /// </summary>
    internal BluetoothSocket? socket = null;
    /// <summary>
    /// Handshake stage. 0 means not started, 1 means sGetInfo was sent and the info line is
    /// awaited, 2 means the reply is being built, 3 means the reply was sent and "OK" is awaited, 4
    /// means "OK" was received, and 5 means logged on.
    /// </summary>
    int m_nextStep = 0;
    bool doGps = false;
    bool doLocate = false;
    /// <summary>
    /// At stage 0 it is the time before which no reconnect is tried. At stages 1 and 3 it is the
    /// deadline for the device's reply.
    /// </summary>
    private DateTime handshakeTimeout = DateTime.MaxValue;
    /// <summary>
    /// At stage 5 it is the next time "Connected" is re-announced. It starts at now, so the first
    /// pass after logon announces at once.
    /// </summary>
    private DateTime successTimeout = DateTime.MaxValue;
    /// <summary>
    /// Runs until m_stopping is set or the device cannot be found. Each pass moves the handshake
    /// forward by one stage, sends any due command, reads what is available and ticks the NTRIP
    /// client.
    /// </summary>
    private async void listenerLoop()
    {
        int bufSize = 4096;
        byte[] buf = new byte[bufSize];
        int offset = 0;
        m_running = true;
        m_stopping = false;
        bool isQuiet = false;
        m_nextStep = 0;
        // Starting at now makes the first GGA request go out on the first pass after logon.
        DateTime nextGGARequest = DateTime.Now;
        // Starting at now lets the first pass connect with no hold-off.
        handshakeTimeout = DateTime.Now;
        successTimeout = DateTime.Now;
        // A double so that the sub-stages 6.1 and 6.2 can appear in error messages.
        Double step = 0;
        while (!m_stopping)
        {
            Thread.Sleep(1);

            try
            {
                if (m_nextStep == 0)
                {
                    // During the hold-off the countdown status is re-sent about every millisecond,
                    // and nothing else is done.
                    if (DateTime.Now < handshakeTimeout)
                    {
                        Thread.Sleep(1);
                        TimeSpan ts = handshakeTimeout - DateTime.Now;
                        SetStatus(" Reconnecting in " + ts.TotalSeconds.ToString("0") + " seconds...", -1);
                        if (m_state != null && doGps)
                        {
                            m_state.lastError = m_lastError;
                        }
                        continue;
                    }
                }
                // Stays true unless a read returns bytes or NTRIP does work. When it is still
                // true, the pass ends with a 100 ms wait.
                isQuiet = true;
                step = 0;
                if (m_device == null)
                {
                    SetStatus(" Connecting... Step: " + step.ToString(), -1);
                    if (m_state != null && doGps)
                    {
                        m_state.lastError = m_lastError;
                    }
                    // If the name no longer matches a bonded device, the loop ends instead of
                    // retrying.
                    m_device = getDeviceByName(m_deviceName);
                    if (m_device == null)
                    {
                        break;
                    }
                    // A socket left from an earlier device is closed before a new one is made.
                    if (socket != null)
                    {
                        socket.Close();
                    }
                    socket = null;
                }
                step = 1;
                if (socket == null)
                {
                    SetStatus(" Connecting... Step: " + step.ToString(), -1);
                    if (m_state != null && doGps)
                    {
                        m_state.lastError = m_lastError;
                    }
                    // If ConnectAsync fails, it throws into the catch below, which schedules a
                    // retry after 15 s.
                    socket = m_device.CreateRfcommSocketToServiceRecord(Java.Util.UUID.FromString("00001101-0000-1000-8000-00805f9b34fb"));
                    await socket.ConnectAsync();
                }
                step = 2;
                if (m_nextStep == 0)
                {
                    // Step 3: Bluetooth device connected to Utiliguard, send 'GetInfo' command and wait for response
                    SetStatus(" Connecting... Step: " + step.ToString(), -1);
                    if (m_state != null && doGps)
                    {
                        m_state.lastError = m_lastError;
                    }
                    if (socket.OutputStream != null)
                    {
                        // The device gets 15 s to send its info line. Stage 3 below enforces that
                        // deadline.
                        await socket.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("sGetInfo\r\n"));
                        m_nextStep = 1;
                        handshakeTimeout = DateTime.Now.AddSeconds(15);
                    }
                }
                step = 3;
                if (m_nextStep == 1 || m_nextStep == 3)
                {
                    // No reply in time: the socket and device are dropped, and the loop returns to
                    // stage 0 with a 15 s hold-off before the next try.
                    if (DateTime.Now > handshakeTimeout)
                    {
                        // Revert to step 0, try connecting again:
                        if (socket != null)
                        {
                            socket.Close();
                            socket.Dispose();
                            socket = null;
                        }
                        m_device.Dispose();
                        m_device = null;
                        m_nextStep = 0; handshakeTimeout = DateTime.Now.AddSeconds(15);
                    }
                }
                step = 4;
                // Stage 4 is set only by processPacket after it receives "OK".
                if (m_nextStep == 4)
                {
                    // Step 5: pass password challenge, send 'realTimeLogOn' command.
                    if (socket.OutputStream != null)
                    {
                        await socket.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("realTimeLogOn\r\n"));
                        m_nextStep = 5;
                    }
                }
                step = 5;
                // Marks the link connected (state 1) on the first pass after logon, then
                // re-announces every 15 s.
                if (m_nextStep == 5 && DateTime.Now > successTimeout)
                {
                    // Step 6: Passed initialisation successfully:
                    Thread.Sleep(1);

                    SetStatus(" Connected Step: " + step.ToString(), 1);
                    if (m_state != null && doGps)
                    {
                        m_state.lastError = m_lastError;
                    }
                    successTimeout = DateTime.Now.AddSeconds(15);
                }
                // Asks for a GGA sentence every 2 s, but only once logged on.
                if (DateTime.Now > nextGGARequest && m_nextStep == 5 && socket.OutputStream != null)
                {
                    await socket.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("gpsGetGPGGA\r\n"));
                    nextGGARequest = DateTime.Now.AddSeconds(2);
                }
                step = 6;
                // Read incoming packets, pass onto parser:
                bool dataAvailable = false;
                if (socket != null)
                {
                    if (socket.InputStream != null)
                    {
                        dataAvailable = socket.InputStream.IsDataAvailable();
                    }
                }
                step = 6.1;
                if (dataAvailable)
                {
                    int len = bufSize - offset;
                    // Reads into the free space after the unfinished tail at offset.
                    int count = socket.InputStream.Read(buf, offset, len);
                    int total = offset + count;
                    if (count > 0)
                    {
                        isQuiet = false;
                    }
                    step = 6.2;
                    // Cuts out each '\n'-ended line and drops a trailing '\r'. Example with
                    // "AB\r\nC" (total 5): '\n' is at 3, so packet "AB" is processed, i becomes 4,
                    // the shift leaves "C" with total 1, no '\n' is left, and offset becomes 1.
                    while (true)
                    {
                        int i = scanFor(buf, '\n', total);
                        if (i < 0)
                        {
                            break;
                        }
                        String packet = byteArrayToString(buf, 0, i);
                        if (packet.EndsWith("\r"))
                        {
                            packet = packet.Substring(0, packet.Length - 1);
                        }
                        MainPage.log("Packet= [" + packet + "]");
                        // Awaited, so each line's change to m_nextStep takes effect before the
                        // next line is handled.
                        await processPacket(packet);
                        i++;
                        for (int j = i; j < total; j++)
                        {
                            buf[j - i] = buf[j];
                        }
                        total -= i;
                    }
                    offset = total;
                    // More than 1000 bytes with no newline: the buffered data is dropped.
                    if (total > 1000)
                    {
                        offset = 0;
                        total = 0;
                    }
                }
                step = 7;
                if (m_ntrip != null)
                {
                    // Ticking here keeps the NTRIP client on the loop's thread. True counts as
                    // activity and skips the idle wait.
                    if (await m_ntrip.Tick())
                    {
                        isQuiet = false;
                    }
                }
                if (isQuiet)
                {
                    await Task.Delay(100);
                }
            }
            catch (Exception err)
            {
                SetStatus(" BtError: " + err.Message + " Step: " + step.ToString(), -1);
                if (m_state != null && doGps)
                {
                    m_state.Clear();
                    m_state.lastError = m_lastError;
                }
                // Revert to step 0, try connecting again:
                m_nextStep = 0;
                if (socket != null)
                {
                    socket.Close();
                    socket.Dispose();
                    socket = null;
                }
                m_device?.Dispose();
                m_device = null;
                handshakeTimeout = DateTime.Now.AddSeconds(15);
            }
        }
        // After the loop ends, "realTimeLogOf" is sent if a socket remains. A failure here is only
        // reported.
        try
        {
            if (socket != null)
            {
                if (socket.OutputStream != null)
                {
                    await socket.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("realTimeLogOf\r\n"));
                }
            }
        }
        catch (Exception err)
        {
            SetStatus(" BtError: " + err.Message + " Step: " + step.ToString(), -1);
            if (m_state != null && doGps)
            {
                m_state.lastError = m_lastError;
            }
        }
        m_running = false;
        if (socket != null)
        {
            socket.Close();
            socket = null;
        }
        if (m_ntrip != null && doGps)
        {
            m_ntrip.Stop();
        }
        if (m_state != null && doGps)
        {
            m_state.Clear();
        }
        // Both roles are cleared, so IsLocatorRunning reports false and the next Start or
        // StartLocator launches a new loop.
        doGps = false;
        doLocate = false;
    }
    /// <summary>
    /// Registers GPS as a user and creates the NTRIP client and nmeaState when missing. A new loop
    /// starts only when the locator is not active and no loop is running. Otherwise the existing
    /// link is reused, deviceName is ignored, and true is returned.
    /// </summary>
    public async Task<bool> Start(string deviceName, GpsController state)
    {
        doGps = true;
        if (m_ntrip == null)
        {
            m_ntrip = new NtripClient(this);
        }
        if (nmeaState == null)
        {
            nmeaState = new nmeaState();
        }
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<BTScanPermission>();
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
        m_state = state;
        if (!doLocate && !m_running)
        {

            m_deviceName = deviceName;
            m_device = getDeviceByName(m_deviceName);
            if (m_device == null)
            {
                return false;
            }
            Task.Run(() => { listenerLoop(); });
        }
        return true;
    }
    /// <summary>
    /// Removes GPS as a user. The loop is signalled only if the locator is also inactive. With
    /// wait, it polls m_running for up to 5 s, so it waits the full 5 s when the locator keeps the
    /// loop alive.
    /// </summary>
    public void Stop(bool wait)
    {
        doGps = false;
        if (!doLocate && !doGps)
        {
            m_stopping = true;
        }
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
    public bool IsRunning()
    {
        return m_running;
    }
    public bool IsStopping()
    {
        return m_stopping;
    }
    /// <summary>
    /// Same steps as Start with the roles swapped. Here the loop starts only when GPS is not active
    /// and no loop is running.
    /// </summary>
    public async Task<bool> StartLocator(string deviceName)
    {
        doLocate = true;
        if (m_ntrip == null)
        {
            m_ntrip = new NtripClient(this);
        }
        if (nmeaState == null)
        {
            nmeaState = new nmeaState();
        }
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<BTScanPermission>();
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
        if (!doGps && !m_running)
        {
            m_deviceName = deviceName;
            m_device = getDeviceByName(m_deviceName);
            if (m_device == null)
            {
                return false;
            }
            Task.Run(() => { listenerLoop(); });
        }
        return true;
    }
    /// <summary>
    /// Broadcasts "Stopped" even when GPS keeps the loop running. The loop is stopped, with a wait,
    /// only when GPS is inactive too.
    /// </summary>
    public void StopLocator()
    {
        SetStatus("Stopped", 0);
        doLocate = false;
        if (!doLocate && !doGps)
        {
            Stop(true);
        }
    }
    /// <summary>
    /// Reports the locator request flag, not whether the link is connected or logged on.
    /// </summary>
    public bool IsLocatorRunning()
    {
        return doLocate;
    }
    /// <summary>
    /// Creates the NTRIP client if needed. It returns the client's status plus bytes sent in
    /// thousands, so 12345 bytes gives "12.3kb".
    /// </summary>
    public string GetNtripStatus(out bool ntripRunning)
    {
        if (m_ntrip == null)
        {
            m_ntrip = new NtripClient(this);
        }
        ntripRunning = m_ntrip.IsRunning();
        Double kb = m_ntrip.m_bytesSent / 1000.0;
        return m_ntrip.Status + " (" + kb.ToString("0.0") + "kb)";
    }
    public void StartNtrip(string address, int port, string user, string pwd, string mountPoint, string description, int sendGgaInterval)
    {
        MainPage.Current.ShowNtripLabel(true);
        if (m_ntrip == null)
        {
            m_ntrip = new NtripClient(this);
        }
        m_ntrip.Start(address, port, user, pwd, mountPoint, description, sendGgaInterval);
    }
    public void StopNtrip()
    {
        if (m_ntrip == null)
        {
            m_ntrip = new NtripClient(this);
        }
        m_ntrip.Stop();
    }
    /// <summary>
    /// Splits the corrections into RTCM 3 frames and drops bytes until the 0xD3 preamble is found.
    /// An incomplete frame waits for later data. Each whole frame is written as ASCII
    /// "RTCM,&lt;size&gt;," followed by the raw frame. With no open socket the frame is discarded,
    /// not queued. The method always returns true.
    /// </summary>
    public async Task<bool> SendCorrectionData(byte[] data)
    {
        m_ntripBuffer.AddRange(data);
        while (m_ntripBuffer.Count >= 3)
        {
            if (m_ntripBuffer[0] != 0xD3)
            {
                m_ntripBuffer.RemoveAt(0);
                continue;
            }
            // The low 2 bits of byte 1 and all of byte 2 form the 10-bit payload length. Adding 6
            // covers the 3 header and 3 CRC bytes. For example, D3 00 13 gives 19 + 6 = 25 bytes,
            // sent as "RTCM,25," + frame.
            int length = ((m_ntripBuffer[1] & 3) << 8) + m_ntripBuffer[2] + 6;
            if (m_ntripBuffer.Count < length)
            {
                break;
            }
            List<byte> msg = m_ntripBuffer.GetRange(0, length);
            m_ntripBuffer.RemoveRange(0, length);
            string header = "RTCM," + msg.Count.ToString() + ",";
            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
            byte[] buf = new byte[headerBytes.Length + msg.Count];
            System.Buffer.BlockCopy(headerBytes, 0, buf, 0, headerBytes.Length);
            System.Buffer.BlockCopy(msg.ToArray(), 0, buf, headerBytes.Length, msg.Count);
            if (socket != null)
            {
                if (socket.OutputStream != null)
                {
                    socket.OutputStream.Write(buf, 0, buf.Length);
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Handshake replies are consumed by step. Only after logon are '$' lines routed to the GPS
    /// controller and '#' lines to the locator. Lines that match neither are dropped. A failed
    /// write reaches the loop, which reconnects.
    /// </summary>
    private async Task processPacket(String packet)
    {
        if (m_nextStep == 1)
        {
            // Command received.  Pass password challenge and do 'realTimeLogOn'
            ArrayList fields = new ArrayList(packet.Split(','));
            // A reply with fewer than 16 comma fields is ignored, so the stage stays at 1 until
            // the handshake deadline.
            if (fields.Count >= 16)
            {
                String r = fields[3].ToString();
                String sn = fields[15].ToString();
                // The response is SHA-256 of field 3, then field 15, then a fixed suffix, written
                // as lowercase hex and sent as "iAmApp,<hex>".
                String personal = r + sn + "<HANDSHAKE_SECRET>";
                byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.ASCII.GetBytes(personal));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                personal = "iAmApp," + sb.ToString() + "\r\n";
                m_nextStep = 2;
                if (socket.OutputStream != null)
                {
                    await socket.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(personal));
                    m_nextStep = 3;
                    // Starts a fresh 15 s deadline for the "OK" reply.
                    handshakeTimeout = DateTime.Now.AddSeconds(15);
                }
            }
        }
        else if (m_nextStep == 3)
        {
            // Compared after the '\r' has been trimmed. Any other reply calls Stop(false), which
            // ends the loop unless the locator is still active.
            if (packet == "OK")
            {
                m_nextStep = 4;
            }
            else
            {
                SetStatus("Could not connect", -1);
                Stop(false);
            }
        }
        else if (packet.StartsWith("$") && doGps && m_state != null)
        {
            m_state.processPacket(packet, nmeaState);
        }
        else if (packet.StartsWith("#") && doLocate)
        {
            processLocatorPoint(packet);
        }
    }
    /// <summary>
    /// Forwards the whole line, including its leading '#', as a message on "RdMes".
    /// </summary>
    public void processLocatorPoint(string packet)
    {
        RadioDectionMessage message = new RadioDectionMessage(packet);
        MessagingCenter.Send<iLocator, RadioDectionMessage>(this, "RdMes", message);
    }
    /// <summary>
    /// Returns the first bonded device whose name matches ignoring case. Each failure is broadcast
    /// through SetStatus and, while GPS is active, mirrored into the GPS state.
    /// </summary>
    private BluetoothDevice? getDeviceByName(String name)
    {
        BluetoothAdapter? adapter = BluetoothAdapter.DefaultAdapter;
        if (adapter == null)
        {
            SetStatus("No Bluetooth adapter found", -1);
            if (m_state != null && doGps)
            {
                m_state.lastError = m_lastError;
            }
            return null;
        }
        if (!adapter.IsEnabled)
        {
            SetStatus("Bluetooth adapter not enabled", -1);
            if (m_state != null && doGps)
            {
                m_state.lastError = m_lastError;
            }
            return null;
        }
        foreach (var device in adapter.BondedDevices)
        {
            if (String.Compare(device.Name, name, true) == 0)
            {
                return device;
            }
        }
        SetStatus("Device name '" + name + "' not found", -1);
        if (m_state != null && doGps)
        {
            m_state.lastError = m_lastError;
        }
        return null;
    }
    /// <summary>
    /// Returns the index of the first byte equal to c among the first len bytes, or -1.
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
    /// Maps each byte to the char with the same code, stopping at the end of buf.
    /// </summary>
    private string byteArrayToString(byte[] buf, int start, int len)
    {
        char[] chars = new char[len];
        for (int i = 0; i < len && start + i < buf.Length; i++)
        {
            chars[i] = (char)buf[start + i];
        }
        return new String(chars);
    }
    /// <summary>
    /// Plays the asset named type + ".wav", or "beep.wav" when type is null or empty. Playback
    /// starts once prepared, and the player is released on completion.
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
    public void Placeholder() { }
}
