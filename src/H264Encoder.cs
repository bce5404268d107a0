using System.Drawing;

namespace CysaLix;

// Windows' own H.264 encoder (Media Foundation) is not wrapped here. TryCreate answers null, "not
// available", and LiveSession.EncodeVideo keeps sending JPEG.
internal sealed class H264Encoder : IDisposable
{
    private H264Encoder() { }

    public int Width { get; }
    public int Height { get; }

    public static H264Encoder? TryCreate(int width, int height, int bitrate) => null;

    public byte[] Encode(Bitmap image) => throw new NotSupportedException("H.264 nicht verfügbar.");

    public void Dispose() { }
}
