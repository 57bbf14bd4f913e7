/*
 * Contract to start a location source with a GpsController, stop it, and report its status.
 */
using Microsoft.Maui.Devices;

namespace NorvoRo
{
    public interface iLocationService
    {
        bool Start(GpsController state);
        void Stop();
        bool IsRunning();
        string GetLastError();
    }
}
