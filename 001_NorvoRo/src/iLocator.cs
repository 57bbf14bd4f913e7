using System.Collections;
using System.Threading.Tasks;

namespace NorvoRo
{
    /// <summary>
    /// Bluetooth cable locator. Readings and status changes are sent as RadioDectionMessage under
    /// "RdMes" with iLocator as the sender type.
    /// </summary>
    public interface iLocator
    {
        string className { get; }
        string GetLastError();
        Task<ArrayList> GetPairedDevices();
        Task<bool> StartLocator(string deviceName);
        void StopLocator();
        bool IsLocatorRunning();
        void Stop(bool wait);
        void PlaySound(string type);
    }
}
