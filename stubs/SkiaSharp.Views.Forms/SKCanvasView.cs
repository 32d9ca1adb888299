// Stand-in for SkiaSharp.Views.Forms: a canvas view that draws into a real SkiaSharp raster surface of its requested size.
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

        /// <summary>The last drawing, as the screen would show it.</summary>
        public SKBitmap Snapshot { get; private set; }

        public void InvalidateSurface()
        {
            var info = new SKImageInfo(Math.Max(1, (int)WidthRequest), Math.Max(1, (int)HeightRequest));
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                using (var image = surface.Snapshot())
                    Snapshot = SKBitmap.FromImage(image);
            }
        }
    }
}
