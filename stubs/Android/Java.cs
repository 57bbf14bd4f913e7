// Stand-in for the Java and Android runtime types the Android head names (Java.Lang.Object,
// Java.IO.File/FileDescriptor, Java.Util.UUID, Android.Runtime) and for namespaces it imports
// without using a type from them (one type each, so the imports resolve).
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object()
        {
        }

        protected Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        /// <summary>
        /// Does nothing, unlike Xamarin's Java.Lang.Object, which releases its Java handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Java.IO
{
    /// <summary>
    /// A path; its sizes are those of the drive that holds it.
    /// </summary>
    public class File : Java.Lang.Object
    {
        readonly string m_path;

        public File(string path)
        {
            m_path = path;
        }

        public long TotalSpace => new DriveInfo(m_path).TotalSize;

        public long UsableSpace => new DriveInfo(m_path).AvailableFreeSpace;
    }

    public sealed class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly string m_value;

        UUID(string value)
        {
            m_value = value;
        }

        /// <summary>
        /// Any string is accepted and kept as given, unlike Java's UUID.fromString, which throws on
        /// a malformed UUID.
        /// </summary>
        public static UUID FromString(string name) => new UUID(name);

        public override string ToString() => m_value;
    }
}

namespace Java.Net
{
    public class Socket : Java.Lang.Object
    {
    }
}

namespace Javax.Security.Auth
{
    public sealed class Subject : Java.Lang.Object
    {
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
    }
}

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string m_value;

        Uri(string value)
        {
            m_value = value;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => m_value;
    }
}

namespace Android
{
    public sealed partial class Manifest
    {
        public sealed class Permission
        {
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string ReadMediaImages = "android.permission.READ_MEDIA_IMAGES";
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public partial class ResourceConstant
    {
    }
}
