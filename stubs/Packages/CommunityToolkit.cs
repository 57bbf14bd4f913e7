// Stand-in for the NuGet package CommunityToolkit.Maui (not served here): the app only turns it
// on, and uses none of its views.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}
