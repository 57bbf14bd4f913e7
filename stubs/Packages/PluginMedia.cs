// Stand-in for the NuGet package Xam.Plugin.Media (not served here): no camera; a photo pick
// asks for a file path on standard input and hands back a copy of that file.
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
        public bool IsCameraAvailable => false;
        public bool IsTakePhotoSupported => false;
        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
        {
            return Task.FromResult<MediaFile>(null);
        }

        public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default)
        {
            string path = (await Dialogs.Ask("PICK PHOTO: path of the photo file")).Trim();
            if (path.Length == 0)
                return null;
            // a picker hands the app its own copy, which the app may move
            string copy = Path.Combine(Path.GetTempPath(), "pick_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + Path.GetFileName(path));
            File.Copy(path, copy);
            return new MediaFile(copy);
        }
    }
}
