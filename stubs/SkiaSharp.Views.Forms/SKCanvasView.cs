// Stand-in for SkiaSharp.Views.Forms (not served): SKCanvasView draws with the real SkiaSharp on a
// raster surface of the view's laid-out size, one pixel a unit.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) { Surface = surface; Info = info; }
        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public SKSize CanvasSize { get; private set; }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }

        public void InvalidateSurface()
        {
            int w = (int)Math.Round(Width), h = (int)Math.Round(Height);
            if (w <= 0 || h <= 0)
                return;
            var info = new SKImageInfo(w, h);
            CanvasSize = new SKSize(w, h);
            // Drawing goes to a surface that is disposed when the handlers return, so nothing is
            // shown, unlike the library's view, which displays it on screen.
            using (var surface = SKSurface.Create(info))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
