// Stand-in for Android.App, Android.Content (with .PM and .Res) and AndroidX.Core's compat calls:
// the application and activity objects, the context the head asks for its package, assets and
// services, and intents (a view intent prints what it opens, standing in for the viewer app).
// Every permission counts as granted.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";

        public Context()
        {
        }

        protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public virtual Context ApplicationContext => Android.App.Application.Context;

        /// <summary>
        /// The app's package: the assembly of the application class.
        /// </summary>
        public virtual string PackageName => Android.App.Application.Context.GetType().Assembly.GetName().Name;

        public virtual PackageManager PackageManager => new PackageManager();

        public virtual AssetManager Assets => new AssetManager();

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            // Only the "location" name gives a service here, a new LocationManager on each call.
            // Any other name gives null, unlike Android, which returns a service for each system
            // service name it defines.
            return name == LocationService ? new Android.Locations.LocationManager() : null;
        }

        public virtual void StartActivity(Intent intent)
        {
            Console.WriteLine("open " + intent.Data + " as " + intent.Type);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        /// <summary>
        /// The action is ignored and not kept, unlike Android's Intent, whose Action property
        /// returns it.
        /// </summary>
        public Intent(string action)
        {
        }

        public Android.Net.Uri Data { get; private set; }

        public string Type { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        /// <summary>
        /// The flags are ignored and the intent is returned unchanged, unlike Android, which stores
        /// them on the intent.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags) => this;
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewDocument = 0x80000,
        NewTask = 0x10000000,
    }

    public class ClipData : Java.Lang.Object
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }

        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// The version of the app's assembly: name Major.Minor.Build, code Revision.
        /// </summary>
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // The package name is ignored, so an unknown package still gets the app's assembly
            // version. Android would instead read the installed package's manifest and throw
            // NameNotFoundException.
            Version v = Android.App.Application.Context.GetType().Assembly.GetName().Version;
            return new PackageInfo { VersionName = v.ToString(3), VersionCode = v.Revision };
        }
    }
}

namespace Android.Content.Res
{
    public class AssetFileDescriptor : Java.Lang.Object
    {
        readonly Stream m_stream;

        internal AssetFileDescriptor(Stream stream)
        {
            m_stream = stream;
            FileDescriptor = new Java.IO.FileDescriptor(stream);
            Length = stream.Length;
        }

        public void Close() => m_stream.Dispose();

        public Java.IO.FileDescriptor FileDescriptor { get; }

        public long StartOffset => 0;

        public long Length { get; }
    }

    /// <summary>
    /// The app's assets: the files of the head's Assets folder, copied next to the app.
    /// </summary>
    public class AssetManager : Java.Lang.Object
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            return new AssetFileDescriptor(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName)));
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    public class Application : Context
    {
        static Application s_context;

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            s_context = this;
        }

        /// <summary>
        /// The running application.
        /// </summary>
        public static Context Context => s_context;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        /// <summary>
        /// What Android does to create a launched activity (its hidden performCreate): calls OnCreate.
        /// </summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        /// <summary>
        /// Nothing is asked and no result follows, so OnRequestPermissionsResult is never called.
        /// On Android, the answer to the request arrives through that callback.
        /// </summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
        }
    }
}
