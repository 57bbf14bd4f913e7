/*
 * Declares what a Bluetooth GPS receiver must offer: list paired devices, start by device name
 * with a GpsController, and stop, optionally waiting. It also reports state and errors, runs
 * NTRIP, and sends correction bytes.
 */
using System.Collections;
using System.Threading.Tasks;

namespace NorvoRo
{
    public interface BtGpsDevice
    {
        bool IsStopping();
        Task<ArrayList> GetPairedDevices();
        Task<bool> Start(string deviceName, GpsController state);

        void Stop(bool wait = true);
        bool IsRunning();
        string GetLastError();
        string GetNtripStatus(out bool isRunning);
        void StartNtrip(string address, int port, string user, string pwd, string mountPoint, string description, int sendGgaInterval);
        void StopNtrip();
        Task<bool> SendCorrectionData(byte[] data);
    }
}
