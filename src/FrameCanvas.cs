using System.Windows.Media.Imaging;

namespace CysaLix;

/// <summary>Turns an arriving frame into the picture the viewer window shows.</summary>
internal sealed class FrameCanvas
{
    /// <summary>The decoded JPEG, frozen so any thread may show it; null for no whole picture.</summary>
    public BitmapSource? Apply(byte[] payload)
    {
        // A whole JPEG starts with SOI (FF D8) and ends with EOI (FF D9); a cut-off one is dropped
        // rather than shown half grey.
        if (payload.Length < 4 || payload[0] != 0xFF || payload[1] != 0xD8 || payload[^2] != 0xFF || payload[^1] != 0xD9) return null;
        try
        {
            using var stream = new MemoryStream(payload);
            // OnLoad decodes now, so the stream may close and a broken picture fails here.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
