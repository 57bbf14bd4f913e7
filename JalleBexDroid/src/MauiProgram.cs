/*
 * Builds the MAUI app with the shared app setup and SkiaSharp. It hooks the Android OnCreate event
 * to LogEvent, which ignores its arguments and returns true. It registers the Android platform
 * classes with DependencyService so that shared code can resolve them.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using SkiaSharp.Views.Maui.Controls.Hosting;


namespace JalleBex.Droid;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder(useDefaults: true);
		builder
			.UseSharedMauiApp().UseSkiaSharp()
			.ConfigureLifecycleEvents(lifecycle =>
			{
				lifecycle.AddAndroid(android =>
				{
					android.OnCreate((activity, bundle) => LogEvent("OnCreate"));
				});
			});
		// Each registration maps a platform class for lookup through DependencyService.
		DependencyService.Register<MainActivity>();
		DependencyService.Register<AndroidLocationService>();
		DependencyService.Register<AndroidBtGps>();
		DependencyService.Register<AndroidRadioDetectionListener>();
		DependencyService.Register<AndroidMfiBTDevice>();
		DependencyService.Register<AndroidUtiliguard>();
		DependencyService.Register<AndroidVivax>();

		return builder.Build();
	}

	internal static bool LogEvent(string eventName, string? type = null)
	{
		return true;
	}
}
