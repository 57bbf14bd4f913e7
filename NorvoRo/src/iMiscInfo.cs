/*
 * Contract for version and build strings, opening a local document by file name, and internal and
 * external drive space.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Networking;

namespace NorvoRo
{
    public interface iMiscInfo
    {
        string GetVersionNumber();
        string GetBuildNumber();
        void OpenLocalDoc(string fileName);
        DriveSpace GetInternalSpace();
        Task<DriveSpace> GetExternalSpace();
    }
}
