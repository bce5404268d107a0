using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CysaLix;

/// <summary>
/// Packs captured pictures as JPEG and leaves out a picture that shows nothing new, for at most a
/// second, so a viewer who joined late or lost a frame still gets one.
/// </summary>
internal sealed class FrameDiffer
{
    // Quality in steps of 10 down to 20: below that the picture is no longer worth sending smaller.
    private const int Floor = 20;
    private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private int? _hash;
    private long _packedAt;

    public byte[] Pack(Bitmap image, double quality, int maxBytes = int.MaxValue)
    {
        var hash = Hash(image);
        var now = Environment.TickCount64;
        if (hash == _hash && now - _packedAt < 1000) return [];
        _hash = hash;
        _packedAt = now;
        // Example: quality 0.94 and maxBytes 120,000 tries 94, 84, 74 … until the JPEG fits; at 20
        // the last try is sent as it is.
        var level = Math.Clamp((int)Math.Round(quality * 100), Floor, 100);
        while (true)
        {
            var jpeg = Encode(image, level);
            if (jpeg.Length <= maxBytes || level == Floor) return jpeg;
            level = Math.Max(Floor, level - 10);
        }
    }

    static byte[] Encode(Bitmap image, int level)
    {
        using var stream = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)level);
        image.Save(stream, Jpeg, parameters);
        return stream.ToArray();
    }

    /// <summary>A hash of the pixel bytes only; row padding is left out.</summary>
    static int Hash(Bitmap image)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
        try
        {
            int rowBytes = image.Width * Image.GetPixelFormatSize(image.PixelFormat) / 8;
            var row = new byte[rowBytes];
            var hash = new HashCode();
            for (int line = 0; line < image.Height; line++)
            {
                Marshal.Copy(data.Scan0 + line * data.Stride, row, 0, rowBytes);
                hash.AddBytes(row);
            }
            return hash.ToHashCode();
        }
        finally
        {
            image.UnlockBits(data);
        }
    }
}
