// Stand-in for Essentials' Permissions in the shared library (linked into NorvoRo.csproj): MAUI's
// net10.0 build throws, and Android would ask the user. Every permission is granted here, as in
// the Android stand-in. Being in the library's own sources, it takes the place of the imported
// type (CS0436); being internal, it is seen nowhere else.
namespace Microsoft.Maui.ApplicationModel
{
    internal static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public class LocationWhenInUse
        {
        }
    }
}
