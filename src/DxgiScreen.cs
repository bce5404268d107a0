/*
 * Captures the desktop through DXGI desktop duplication into a GDI+ bitmap. One Direct3D device,
 * one duplication and one CPU-readable staging texture are reused across calls. TryCopy is the
 * entry point, and under one lock it calls Copy, which creates missing objects lazily, acquires a
 * frame, copies it to the staging texture and reads it row by row. After an exception the device
 * chain is torn down and one rebuild is tried. If that also fails, a clone of the last good frame
 * or null is returned.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ResultCode = Vortice.DXGI.ResultCode;

namespace CysaLix;

internal static class DxgiScreen
{
    static readonly object Gate = new();
    static ID3D11Device? _device;
    static ID3D11DeviceContext? _context;
    static IDXGIOutputDuplication? _duplication;
    static ID3D11Texture2D? _staging;
    /// <summary>
    /// Holds a private copy of the newest frame. Callers get clones of it, so they can dispose
    /// their bitmap freely.
    /// </summary>
    static Bitmap? _last;
    static Rectangle _bound;
    static bool _logged;
    static int _frames;
    /// <summary>
    /// Limits error logging to the first three failures in a row, and a success resets the count.
    /// </summary>
    static int _failures;

    public static Bitmap? TryCopy(Rectangle bounds)
    {
        lock (Gate)
        {
            // Fehlt ein früher Capture-Output noch, versuchen wir es nach dem
            // Aufbau einmal direkt erneut.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var bitmap = Copy(bounds);
                    if (attempt > 0) AppLog.Write("DXGI neu aufgebaut.");
                    _failures = 0;
                    return bitmap;
                }
                catch (Exception ex)
                {
                    // Values 0, 1 and 2 log, and from 3 onward errors stay silent until a success.
                    if (_failures++ < 3) AppLog.Write("DXGI: " + ex.Message);
                    // Dropping everything makes the next attempt rebuild the device and
                    // duplication from scratch.
                    ResetDevice();
                }
            }
            return _last is null ? null : (Bitmap)_last.Clone();
        }
    }

    static Bitmap Copy(Rectangle bounds)
    {
        EnsureDevice();
        EnsureDuplication(bounds);
        // Nur der allererste Frame darf kurz warten. Danach ist das letzte
        // Bild des Betriebssystems da; wartete jeder leere Zyklus erneut,
        // wäre "klickbar" eine höchstens zweimal pro Sekunde aktualisierte Angabe.
        uint wait = _last is null ? 500u : 0;
        var result = _duplication!.AcquireNextFrame(wait, out _, out var resource);
        if (result.Failure)
        {
            try { resource?.Dispose(); } catch (Exception) { }
            // A timeout with an earlier frame means no new image, so the last one is reused.
            // Without an earlier frame, the 500 ms first wait produced nothing and the call fails.
            if (result == ResultCode.WaitTimeout)
            {
                if (_last is not null)
                {
                    if (_frames < 4) AppLog.Write("DXGI steht.");
                    return (Bitmap)_last.Clone();
                }
                throw new SessionException("DXGI ohne Bild.");
            }
            // Lost access and every other failure throw, which makes TryCopy reset the device and
            // retry once.
            throw new SessionException(result == ResultCode.AccessLost ? "DXGI verloren." : result.ToString());
        }
        try
        {
            using var texture = resource!.QueryInterface<ID3D11Texture2D>();
            EnsureStaging(texture.Description);
            // The duplicated texture lives on the GPU, so it is copied into the staging texture,
            // which the CPU can map.
            _context!.CopyResource(_staging!, texture);
        }
        finally
        {
            resource!.Dispose();
            // The frame is released even if copying fails, because the next AcquireNextFrame needs
            // the previous frame to be released.
            _duplication.ReleaseFrame();
        }
        var screen = ReadStaging();
        _last?.Dispose();
        // A separate clone keeps the fallback image intact when the caller disposes the returned
        // bitmap.
        _last = (Bitmap)screen.Clone();
        _frames++;
        if (!_logged)
        {
            _logged = true;
            AppLog.Write($"Aufnahme DXGI {screen.Width}x{screen.Height}.");
        }
        else if (_frames <= 4)
        {
            AppLog.Write("DXGI Bild erneut.");
        }
        return screen;
    }

    static void EnsureDevice()
    {
        if (_device is not null) return;
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0, FeatureLevel.Level_10_0], out _device, out _, out _context).CheckError();
    }

    static void EnsureDuplication(Rectangle bounds)
    {
        // A duplication is reused only for identical bounds. New bounds rebuild both it and the
        // staging texture.
        if (_duplication is not null && _bound == bounds) return;
        _duplication?.Dispose();
        _duplication = null;
        _staging?.Dispose();
        _staging = null;
        _bound = Rectangle.Empty;
        using var dxgiDevice = _device!.QueryInterface<IDXGIDevice>();
        dxgiDevice.GetAdapter(out var adapter).CheckError();
        using (adapter)
        {
            IDXGIOutput1? best = null;
            long bestArea = -1;
            for (uint index = 0; ; index++)
            {
                var result = adapter.EnumOutputs(index, out var output);
                if (result.Failure) break;
                using (output)
                {
                    var d = output.Description.DesktopCoordinates;
                    var rect = Rectangle.FromLTRB(d.Left, d.Top, d.Right, d.Bottom);
                    // The output that overlaps bounds most wins. For bounds covering 1200x1080 on
                    // one monitor and 720x1080 on another, the first is chosen. Ties keep the
                    // earlier output.
                    long area = (long)Rectangle.Intersect(rect, bounds).Width * Rectangle.Intersect(rect, bounds).Height;
                    if (area <= bestArea) continue;
                    bestArea = area;
                    best?.Dispose();
                    best = output.QueryInterface<IDXGIOutput1>();
                }
            }
            if (best is null) throw new SessionException("Kein DXGI-Bildschirm.");
            using (best)
                _duplication = best.DuplicateOutput(_device);
        }
        _bound = bounds;
    }

    static void EnsureStaging(Texture2DDescription source)
    {
        // Recreated only when width or height change, with format and the other fields copied from
        // the source.
        if (_staging is not null && _staging.Description.Width == source.Width && _staging.Description.Height == source.Height) return;
        _staging?.Dispose();
        var description = source;
        description.MipLevels = 1;
        description.ArraySize = 1;
        // A mappable staging texture needs a single sample, one mip level and one array slice, no
        // bind flags and CPU read access.
        description.SampleDescription = new(1, 0);
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        description.MiscFlags = ResourceOptionFlags.None;
        _staging = _device!.CreateTexture2D(description);
    }

    static Bitmap ReadStaging()
    {
        var description = _staging!.Description;
        int width = (int)description.Width;
        int height = (int)description.Height;
        var mapped = _context!.Map(_staging, 0, MapMode.Read);
        try
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Four bytes per pixel, since BGRA memory order matches Format32bppArgb. Row pitch
                // and stride can both exceed this, so each row is copied separately.
                int rowBytes = width * 4;
                byte[] row = new byte[rowBytes];
                for (int line = 0; line < height; line++)
                {
                    MarshalCopy(mapped.DataPointer + line * (int)mapped.RowPitch, row, rowBytes);
                    Marshal.Copy(row, 0, data.Scan0 + line * data.Stride, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
        finally
        {
            // Unmap runs even if bitmap creation throws, so the staging texture is not left
            // mapped.
            _context.Unmap(_staging, 0);
        }
    }

    static void MarshalCopy(nint source, byte[] buffer, int length) => Marshal.Copy(source, buffer, 0, length);

    /// <summary>
    /// Each disposal is guarded separately so that one failure does not leave the later objects
    /// alive. _last is kept as the fallback image.
    /// </summary>
    static void ResetDevice()
    {
        try { _duplication?.Dispose(); } catch (Exception) { }
        try { _staging?.Dispose(); } catch (Exception) { }
        try { _context?.Dispose(); } catch (Exception) { }
        try { _device?.Dispose(); } catch (Exception) { }
        _duplication = null;
        _staging = null;
        _context = null;
        _device = null;
        _bound = Rectangle.Empty;
    }
}
