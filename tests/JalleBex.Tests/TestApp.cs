using Android.Runtime;
using JalleBex.Droid;
using NorvoRo;
using PlatformStandIn;
using JalleBex;

namespace JalleBex.Tests
{
    /// <summary>
    /// Starts the app for a test as the program starts it, over a fresh app data folder, on the
    /// UI thread of the platform stand-in; dialogs are answered by the test (Dialogs.Answer).
    /// </summary>
    public static class TestApp
    {
        public static UiDispatcher Ui => UiDispatcher.Start();

        public static string DataDir { get; private set; }

        /// <summary>
        /// Points the app data folder (LocalApplicationData) at a new empty folder.
        /// </summary>
        public static string NewDataDir()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "jbtest_" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
            return DataDir;
        }

        /// <summary>
        /// Starts the app (a new data folder unless keepData) and returns its main page, laid out
        /// on a screen of the given size.
        /// </summary>
        public static MainPage Start(bool keepData = false, double width = 800, double height = 1200)
        {
            Dialogs.HostAnswers = true;
            if (!keepData || DataDir == null)
                NewDataDir();
            Ui.Run(() =>
            {
                // as Android launches the app: the application, then the launcher activity
                var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                application.OnCreate();
                var activity = new MainActivity();
                activity.PerformCreate(null);
                Handlers.SetScreenSize(width, height);
            });
            Idle();
            return MainPage.Current;
        }

        public static void Run(Action action) => Ui.Run(action);

        public static T Run<T>(Func<T> func) => Ui.Run(func);

        /// <summary>
        /// Waits until the UI thread has finished what it was given.
        /// </summary>
        public static void Idle() => Ui.WaitIdle();
    }
}
