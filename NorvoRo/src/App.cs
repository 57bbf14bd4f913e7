/*
 * Starts the app: builds the page, initializes product state through dmApi before the main page is
 * created, and registers a process-wide handler that writes unhandled exceptions to the MainPage
 * log. The lifecycle overrides do nothing.
 */
using System;

using Microsoft.Maui.Controls;

using SkiaSharp.Views.Maui.Controls;
using SkiaSharp;

using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    public partial class App : Application
    {

        public App()
        {
            InitializeComponent();
            dmApi.initProduct(); // initialize the DoPlan.  uses Preferences
            MainPage = new MainPage();

            // Catch all unhandled exwceptions
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private async void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            NorvoRo.MainPage page = NorvoRo.MainPage.Current;
            dmApi api = new dmApi();

            // ExceptionObject is typed object and may hold a value that is not an Exception; the
            // as cast then yields null and the unknown-exception branch logs instead.
            Exception ex = e.ExceptionObject as Exception;

            if (ex != null)
            {
                NorvoRo.MainPage.log("\r\n******UNHANDLED EXCEPTION******\r\n");
                NorvoRo.MainPage.log(ex.Message);
                // StackTrace is null for an exception that was never thrown.
                if (ex.StackTrace != null)
                {
                    NorvoRo.MainPage.log(ex.StackTrace);
                }
            }
            else
            {
                NorvoRo.MainPage.log("\r\n******UNHANDLED EXCEPTION******\r\n");
                NorvoRo.MainPage.log("Unknown Unhandled Exception");
            }
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {

        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
