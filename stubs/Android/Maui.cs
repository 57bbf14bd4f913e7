// Stand-in for MAUI's Android layer: MauiApplication, MauiAppCompatActivity, the Android
// lifecycle events, and the Android flavour of Essentials' Permissions and Platform. The window
// and its handlers come from the platform stand-in (PlatformStandIn in stubs/Packages).
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
            Current = this;
            IPlatformApplication.Current = this;
        }

        protected abstract MauiApp CreateMauiApp();

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        /// <summary>
        /// Builds the app and keeps its services and its application object.
        /// </summary>
        public override void OnCreate()
        {
            MauiApp mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = (IApplication)Services.GetService(typeof(IApplication));
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Activity
    {
        /// <summary>
        /// Makes this the current activity, raises the OnCreate lifecycle event and creates the
        /// app's window.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = this;
            IPlatformApplication app = IPlatformApplication.Current;
            var events = (ILifecycleEventService)app.Services.GetService(typeof(ILifecycleEventService));
            events?.InvokeEvents<AndroidLifecycle.OnCreate>(nameof(AndroidLifecycle.OnCreate), del => del(this, savedInstanceState));
            PlatformStandIn.Handlers.CreateWindow((Microsoft.Maui.Controls.Application)app.Application, app.Services);
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class AndroidLifecycle
    {
        public delegate void OnCreate(Activity activity, Bundle savedInstanceState);
    }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder
    {
    }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new LifecycleBuilder(builder));
            return builder;
        }

        class LifecycleBuilder : IAndroidLifecycleBuilder
        {
            readonly ILifecycleBuilder m_builder;

            public LifecycleBuilder(ILifecycleBuilder builder)
            {
                m_builder = builder;
            }

            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate
            {
                m_builder.AddEvent(eventName, action);
            }
        }
    }

    public static class AndroidLifecycleBuilderExtensions
    {
        public static IAndroidLifecycleBuilder OnCreate(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnCreate del)
        {
            lifecycle.AddEvent(nameof(AndroidLifecycle.OnCreate), del);
            return lifecycle;
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4,
        Limited = 5,
    }

    /// <summary>
    /// Every permission is granted here.
    /// </summary>
    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePlatformPermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePlatformPermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public class BasePlatformPermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];
        }
    }

    public static class Platform
    {
        /// <summary>
        /// Only MauiAppCompatActivity.OnCreate sets this, and nothing clears it. MAUI instead
        /// tracks the current activity through the activity lifecycle callbacks.
        /// </summary>
        public static Activity CurrentActivity { get; internal set; }

        public static Context AppContext => Application.Context;

        /// <summary>
        /// Empty, so any results passed in are dropped. MAUI's version hands them to pending
        /// permission requests, but RequestAsync here returns Granted at once, so none are pending.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
