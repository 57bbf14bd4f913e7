// Stand-in for the NuGet package SkiaSharp.Views.Maui.Controls (not served here): a canvas view
// that paints through PaintSurface on a raster surface and takes touches from the host.
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public enum SKTouchAction
    {
        Pressed, Moved, Released
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location, bool inContact)
        {
            ActionType = type;
            Location = location;
        }

        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    /// <summary>
    /// What the platform side calls on a canvas view: paint it on a surface, hand it a touch.
    /// </summary>
    public interface ISKCanvasViewController
    {
        void OnPaintSurface(SKPaintSurfaceEventArgs e);
        void OnTouch(SKTouchEventArgs e);
    }

    public class SKCanvasView : View, ISKCanvasViewController
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public bool EnableTouchEvents { get; set; }

        /// <summary>
        /// Paints the view again, on the dispatcher, on a raster surface of the view's size.
        /// </summary>
        public void InvalidateSurface()
        {
            if (Dispatcher != null && Dispatcher.IsDispatchRequired)
                Dispatcher.Dispatch(Render);
            else
                Render();
        }

        /// <summary>
        /// A view that gets a new size is painted again, as on Android.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }

        void Render()
        {
            int w = (int)Width, h = (int)Height;
            if (w <= 0 || h <= 0)
                return;
            var info = new SKImageInfo(w, h);
            using (var surface = SKSurface.Create(info))
                ((ISKCanvasViewController)this).OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
        }

        void ISKCanvasViewController.OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        void ISKCanvasViewController.OnTouch(SKTouchEventArgs e)
        {
            if (EnableTouchEvents)
                Touch?.Invoke(this, e);
        }
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}
