/*
 * Listener contract: list paired devices, start by name, stop, report running state and last
 * error, and play a typed sound.
 */
using System.Collections;
using System.Threading.Tasks;

namespace NorvoRo
{
    public interface RadioDetectionListener
    {
        Task<ArrayList> GetPairedDevices();
        Task<bool> Start(string deviceName);

        void Stop();
        bool IsRunning();
        string GetLastError();
        void PlaySound(string type);
    }
}
