/*
 * Device contract: list paired devices synchronously, start asynchronously by name with a
 * GpsController, stop, and report status.
 */
using System.Collections;
using System.Threading.Tasks;

namespace NorvoRo
{
    public interface iMfiBTDevice
    {
        ArrayList GetPairedDevices();
        Task<bool> Start(string deviceName, GpsController state);
        void Stop();
        bool IsRunning();
        string GetLastError();
    }
}
