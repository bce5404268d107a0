/*
 * A WPF element that draws the latest remote frame, optionally zoomed, and turns mouse, keyboard
 * and file-drop input into callbacks while ControlEnabled is true. Pointer positions are mapped to
 * 0..1 coordinates of the whole image; that mapping also stores the position in _focus, which
 * OnRender uses to centre the zoomed crop, so moving the pointer pans the view. Modifier keys are
 * tracked in _modifiers so that each press and release is reported once, and letter case is chosen
 * from the Shift state on key down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CysaLix;

public sealed class RemoteView : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes each new frame trigger OnRender.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(RemoteView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Values below 1 are treated as 1 by Crop.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
        nameof(Zoom), typeof(double), typeof(RemoteView),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Enabling control moves keyboard focus here through OnControlChanged.
    /// </summary>
    public static readonly DependencyProperty ControlEnabledProperty = DependencyProperty.Register(
        nameof(ControlEnabled), typeof(bool), typeof(RemoteView),
        new PropertyMetadata(false, (d, _) => ((RemoteView)d).OnControlChanged()));

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public bool ControlEnabled
    {
        get => (bool)GetValue(ControlEnabledProperty);
        set => SetValue(ControlEnabledProperty, value);
    }

    /// <summary>
    /// Receives the action, x and y in 0..1 of the full image, the button name or null, and wheel
    /// lines or null.
    /// </summary>
    public Action<string, double, double, string?, double?>? Pointer;
    /// <summary>
    /// Receives "down" or "up" with a key name, including the modifier names Control, Shift, Alt
    /// and Meta.
    /// </summary>
    public Action<string, string>? KeyAction;
    /// <summary>
    /// Raised for Ctrl+V instead of forwarding the V key.
    /// </summary>
    public Action? Paste;
    /// <summary>
    /// Receives only the first dropped path.
    /// </summary>
    public Action<string>? DropFile;

    /// <summary>
    /// Names of modifiers currently reported as down; auto-repeated key downs for them are not
    /// resent.
    /// </summary>
    private readonly HashSet<string> _modifiers = new();
    /// <summary>
    /// Last pointer position in 0..1 view coordinates, starting at the centre; the zoom crop is
    /// centred on it.
    /// </summary>
    private Point _focus = new(0.5, 0.5);
    private DateTime _lastMove = DateTime.MinValue;

    public RemoteView()
    {
        // Focusable is needed for the preview key handlers to fire, and AllowDrop for the drag
        // events.
        Focusable = true;
        AllowDrop = true;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(
            new SolidColorBrush(Color.FromRgb(12, 10, 8)), null, new Rect(RenderSize));
        // Without a frame a centred hint is drawn, pinned to the top-left when the element is
        // smaller than the text.
        if (Source is not { } source)
        {
            var hint = new FormattedText(
                "Warte auf das erste Bild vom Host.",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                14,
                Brushes.Gray,
                1.0);
            drawingContext.DrawText(hint, new Point(
                Math.Max(0, (ActualWidth - hint.Width) / 2),
                Math.Max(0, (ActualHeight - hint.Height) / 2)));
            return;
        }

        var (origin, span) = Crop(_focus);
        // The span-by-span square of the image is stretched over the whole element, so the aspect
        // ratio follows the element's size.
        var brush = new ImageBrush(source)
        {
            Stretch = Stretch.Fill,
            Viewbox = new Rect(origin.X, origin.Y, span, span),
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
        };
        drawingContext.DrawRectangle(brush, null, new Rect(RenderSize));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) =>
        Send("down", e, "left", null);

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) =>
        Send("up", e, "left", null);

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) =>
        Send("down", e, "right", null);

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) =>
        Send("up", e, "right", null);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Moves arriving within 16 ms of the last accepted one are dropped, not queued, which
        // limits moves to about 60 per second.
        if ((DateTime.UtcNow - _lastMove).TotalSeconds < 0.016)
        {
            return;
        }
        _lastMove = DateTime.UtcNow;
        Send("move", e, null, null);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!ControlEnabled)
        {
            return;
        }
        if (Normalized(e.GetPosition(this)) is not { } point)
        {
            return;
        }
        // Mouse.MouseWheelDeltaForOneLine is 120, so one notch forward (Delta 120) sends -1.0
        // lines.
        Pointer?.Invoke("wheel", point.X, point.Y, null, -e.Delta / (double)Mouse.MouseWheelDeltaForOneLine);
        e.Handled = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!ControlEnabled || !IsFocused)
        {
            return;
        }
        // Matches only Ctrl alone; Ctrl+Shift+V falls through. The Control down has already been
        // forwarded by ToggleModifier.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Paste?.Invoke();
            e.Handled = true;
            return;
        }
        // With Alt held, or for F10, WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifier keys are always marked handled, even when no change is sent.
        if (ToggleModifier(key, true))
        {
            e.Handled = true;
            return;
        }
        if (KeyName(key, true) is not { } name)
        {
            // Unmapped keys stay unhandled, so WPF processes them normally.
            return;
        }
        KeyAction?.Invoke("down", name);
        e.Handled = true;
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        if (!ControlEnabled || !IsFocused)
        {
            return;
        }
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (ToggleModifier(key, false))
        {
            e.Handled = true;
            return;
        }
        if (KeyName(key, false) is not { } name)
        {
            return;
        }
        KeyAction?.Invoke("up", name);
        e.Handled = true;
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        e.Effects = ControlEnabled && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        // Only a non-empty file list is accepted; paths beyond the first are ignored.
        if (!ControlEnabled || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        DropFile?.Invoke(paths[0]);
        e.Handled = true;
    }

    private void OnControlChanged()
    {
        if (ControlEnabled)
        {
            Focus();
        }
    }

    /// <summary>
    /// Focusing on press lets later key events reach this element. Capture on press keeps moves and
    /// the release arriving when the pointer leaves the element, and the release frees the capture
    /// again.
    /// </summary>
    private void Send(string action, MouseEventArgs e, string? button, double? delta)
    {
        if (!ControlEnabled)
        {
            return;
        }
        if (action == "down")
        {
            Focus();
        }
        if (Normalized(e.GetPosition(this)) is not { } point)
        {
            // With no frame or a collapsed element the event is left unhandled and nothing is
            // sent.
            return;
        }
        Pointer?.Invoke(action, point.X, point.Y, button, delta);
        if (action is "down" or "up")
        {
            CaptureMouse();
        }
        if (action == "up")
        {
            ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    /// <summary>
    /// The visible fraction is 1/Zoom, centred on the point but kept inside the image: at zoom 2
    /// the span is 0.5 and a point at x 0.9 gives 0.65, clamped to 0.5. At zoom 1 the origin is
    /// always 0.
    /// </summary>
    private (Point Origin, double Span) Crop(Point point)
    {
        double span = 1.0 / Math.Max(Zoom, 1.0);
        double originX = Math.Clamp(point.X - span / 2.0, 0.0, 1.0 - span);
        double originY = Math.Clamp(point.Y - span / 2.0, 0.0, 1.0 - span);
        return (new Point(originX, originY), span);
    }

    /// <summary>
    /// Turns an element position into image coordinates inside the current crop and updates _focus
    /// and the view as a side effect. At zoom 2, a pointer at (0.9, 0.5) gives origin (0.5, 0.25)
    /// and returns (0.95, 0.5).
    /// </summary>
    private Point? Normalized(Point location)
    {
        // The size guard keeps the division below from using zero or near-zero widths.
        if (Source is null || ActualWidth <= 1 || ActualHeight <= 1)
        {
            return null;
        }
        double localX = Math.Clamp(location.X / ActualWidth, 0.0, 1.0);
        double localY = Math.Clamp(location.Y / ActualHeight, 0.0, 1.0);
        _focus = new Point(localX, localY);
        var (origin, span) = Crop(_focus);
        double x = Math.Clamp(origin.X + localX * span, 0.0, 1.0);
        double y = Math.Clamp(origin.Y + localY * span, 0.0, 1.0);
        InvalidateVisual();
        return new Point(x, y);
    }

    /// <summary>
    /// Maps keys to browser-style names, with Space as " ". Letters are uppercase only on key down
    /// with Shift held, so releases always send the lowercase name. Digits ignore Shift. Any other
    /// key yields null.
    /// </summary>
    private static string? KeyName(Key key, bool down)
    {
        string? special = key switch
        {
            Key.Enter => "Enter",
            Key.Back => "Backspace",
            Key.Tab => "Tab",
            Key.Escape => "Escape",
            Key.Space => " ",
            Key.Left => "ArrowLeft",
            Key.Right => "ArrowRight",
            Key.Down => "ArrowDown",
            Key.Up => "ArrowUp",
            Key.Delete => "Delete",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.F1 => "F1",
            Key.F2 => "F2",
            Key.F3 => "F3",
            Key.F4 => "F4",
            Key.F5 => "F5",
            Key.F6 => "F6",
            Key.F7 => "F7",
            Key.F8 => "F8",
            Key.F9 => "F9",
            Key.F10 => "F10",
            Key.F11 => "F11",
            Key.F12 => "F12",
            _ => null,
        };
        if (special is not null)
        {
            return special;
        }
        if (key is >= Key.A and <= Key.Z)
        {
            // Relies on Key.A to Key.Z being consecutive: Key.C gives 'a' + 2, so "c".
            string lower = ((char)('a' + (key - Key.A))).ToString();
            if (down && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                return lower.ToUpperInvariant();
            }
            return lower;
        }
        if (key is >= Key.D0 and <= Key.D9)
        {
            return ((char)('0' + (key - Key.D0))).ToString();
        }
        return null;
    }

    /// <summary>
    /// Returns true for any modifier key so the caller marks it handled, but calls KeyAction only
    /// when the held state actually changes.
    /// </summary>
    private bool ToggleModifier(Key key, bool down)
    {
        string? name = key switch
        {
            Key.LeftCtrl or Key.RightCtrl => "Control",
            Key.LeftShift or Key.RightShift => "Shift",
            Key.LeftAlt or Key.RightAlt => "Alt",
            Key.LWin or Key.RWin => "Meta",
            _ => null,
        };
        if (name is null)
        {
            return false;
        }
        // A repeated down for a held Shift, or an up for a modifier never recorded, returns here
        // without sending.
        if (down == _modifiers.Contains(name))
        {
            return true;
        }
        if (down)
        {
            _modifiers.Add(name);
        }
        else
        {
            _modifiers.Remove(name);
        }
        KeyAction?.Invoke(down ? "down" : "up", name);
        return true;
    }
}
