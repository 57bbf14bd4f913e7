// Stand-in for the NuGet package Xam.Plugin.Media (not served here): the camera and the photo
// pick ask for a file path on standard input and hand back a copy of that file.
using PlatformStandIn;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small, Medium, Large, Full
    }

    public class StoreCameraMediaOptions
    {
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
    }

    public class PickMediaOptions
    {
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default);
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    public static class CrossMedia
    {
        public static IMedia Current { get; } = new MediaImplementation();
    }

    class MediaImplementation : IMedia
    {
        public Task<bool> Initialize() => Task.FromResult(true);
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
        {
            // the camera stores the photo under the name the app gives
            return Copy("TAKE PHOTO", options.Name);
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default)
        {
            // a picker hands the app its own copy, which the app may move
            return Copy("PICK PHOTO", null);
        }

        static async Task<MediaFile> Copy(string dialog, string name)
        {
            string path = (await Dialogs.Ask(dialog + ": path of the photo file")).Trim();
            if (path.Length == 0)
                return null;
            string copy = Path.Combine(Path.GetTempPath(), name ?? "pick_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + Path.GetFileName(path));
            File.Copy(path, copy, true);
            return new MediaFile(copy);
        }
    }
}
