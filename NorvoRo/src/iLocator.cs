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
        Task<ArrayList> GetPairedDevices();
        Task<bool> StartLocator(string deviceName);
        void PlaySound(string type);
    }
}
