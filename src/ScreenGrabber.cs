using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using WinForms = System.Windows.Forms;

namespace CysaLix;

/// <summary>One captured picture of a display; disposing it frees the pixels.</summary>
internal sealed record ScreenShot(Bitmap Image, Rectangle Bounds, List<RemoteScreen> Screens, int Active) : IDisposable
{
    public void Dispose() => Image.Dispose();
}

/// <summary>
/// Takes one display's picture: DXGI first, a GDI copy of the screen when that has none.
/// </summary>
internal static class ScreenGrabber
{
    public static ScreenShot Capture(int display, int maxWidth, double x, double y, double width, double height)
    {
        var all = WinForms.Screen.AllScreens;
        // An index past the last display (one was unplugged) falls back to the primary one.
        var active = display < all.Length ? display : Math.Max(0, Array.FindIndex(all, s => s.Primary));
        var bounds = all[active].Bounds;
        var screens = all.Select((s, i) => new RemoteScreen
        {
            Index = i,
            Name = $"Bildschirm {i + 1}",
            Width = s.Bounds.Width,
            Height = s.Bounds.Height,
            Primary = s.Primary,
        }).ToList();
        var full = DxgiScreen.TryCopy(bounds) ?? CopyGdi(bounds);
        return new ScreenShot(Fit(full, maxWidth, x, y, width, height), bounds, screens, active);
    }

    static Bitmap CopyGdi(Rectangle bounds)
    {
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return bitmap;
    }

    /// <summary>Cuts the 0–1 region out and scales it down to maxWidth; takes ownership of full.</summary>
    static Bitmap Fit(Bitmap full, int maxWidth, double x, double y, double width, double height)
    {
        // Example: x 0.5, width 0.5 on 1920 px gives the columns 960 to 1920.
        int left = Math.Clamp((int)Math.Round(x * full.Width), 0, full.Width - 1);
        int top = Math.Clamp((int)Math.Round(y * full.Height), 0, full.Height - 1);
        int right = Math.Clamp((int)Math.Round((x + width) * full.Width), left + 1, full.Width);
        int bottom = Math.Clamp((int)Math.Round((y + height) * full.Height), top + 1, full.Height);
        var source = Rectangle.FromLTRB(left, top, right, bottom);
        // Never scaled up: 2560 px wide at maxWidth 1600 gives 1600 x 900 from 2560 x 1440.
        int outWidth = Math.Min(source.Width, maxWidth);
        int outHeight = Math.Max(1, (int)Math.Round((double)source.Height * outWidth / source.Width));
        if (source.Size == full.Size && outWidth == source.Width) return full;
        using (full)
        {
            var result = new Bitmap(outWidth, outHeight, PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(result);
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Mirrored edges keep the scaler from blending the border with transparent black.
            using var edges = new ImageAttributes();
            edges.SetWrapMode(WrapMode.TileFlipXY);
            graphics.DrawImage(full, new Rectangle(0, 0, outWidth, outHeight), source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, edges);
            return result;
        }
    }
}
