using System.Runtime.InteropServices;
using System.Text;

namespace CysaLix;

/// <summary>
/// Turns the viewer's pointer and key messages into Windows input through SendInput. Every process
/// hands them to the SystemInput pipe first when it is reachable; its serving thread follows the
/// input desktop and also reaches admin windows and UAC prompts. The pipe's servers call Inject.
/// </summary>
internal sealed class InputInjector
{
    const uint InputMouse = 0;
    const uint InputKeyboard = 1;
    const uint MouseMove = 0x0001;
    const uint MouseLeftDown = 0x0002;
    const uint MouseLeftUp = 0x0004;
    const uint MouseRightDown = 0x0008;
    const uint MouseRightUp = 0x0010;
    const uint MouseMiddleDown = 0x0020;
    const uint MouseMiddleUp = 0x0040;
    const uint MouseWheel = 0x0800;
    const uint MouseVirtualDesk = 0x4000;
    const uint MouseAbsolute = 0x8000;
    const uint KeyExtended = 0x0001;
    const uint KeyUp = 0x0002;
    const uint KeyUnicode = 0x0004;
    const int WheelDelta = 120;
    const int SmXVirtualScreen = 76;
    const int SmYVirtualScreen = 77;
    const int SmCxVirtualScreen = 78;
    const int SmCyVirtualScreen = 79;

    static readonly string[] FunctionKeys = Enumerable.Range(1, 12).Select(n => $"F{n}").ToArray();

    /// <summary>The viewer's platform from its Platform message; "" without a viewer.</summary>
    public string Source { get; set; } = "";

    /// <summary>
    /// The captured display in virtual-screen pixels. Empty in a helper: its pointer positions
    /// already are fractions of the whole virtual desktop.
    /// </summary>
    public RectangleD Screen { get; set; }

    public void Apply(WireMessage message)
    {
        // The helper knows no Screen, so pointers leave here relative to the virtual desktop.
        if (message is WireMessage.Pointer pointer) message = OnDesktop(pointer);
        if (SystemInput.TrySend(message.JsonString())) return;
        Inject(message);
    }

    /// <summary>SendInput on the calling thread's desktop, without the pipe.</summary>
    public void Inject(WireMessage message)
    {
        switch (message)
        {
            case WireMessage.Pointer desktop:
                if (Mouse(desktop) is { } input) Send([input]);
                break;
            case WireMessage.KeyMessage key:
                Send(Keys(key));
                break;
        }
    }

    public void PasteCommand()
    {
        Apply(new WireMessage.KeyMessage("down", "Control"));
        Apply(new WireMessage.KeyMessage("down", "v"));
        Apply(new WireMessage.KeyMessage("up", "v"));
        Apply(new WireMessage.KeyMessage("up", "Control"));
    }

    /// <summary>Maps x and y (0–1) into Screen, then to fractions of the virtual desktop.</summary>
    private WireMessage.Pointer OnDesktop(WireMessage.Pointer pointer)
    {
        if (Screen.Width <= 0 || Screen.Height <= 0) return pointer;
        var left = GetSystemMetrics(SmXVirtualScreen);
        var top = GetSystemMetrics(SmYVirtualScreen);
        var width = GetSystemMetrics(SmCxVirtualScreen);
        var height = GetSystemMetrics(SmCyVirtualScreen);
        // x 1.0 on a 1920 px display at 0 lands on pixel 1919; the +0.5 aims at the pixel centre.
        var x = Math.Min(Math.Floor(Screen.X + Math.Clamp(pointer.X, 0, 1) * Screen.Width), Screen.X + Screen.Width - 1);
        var y = Math.Min(Math.Floor(Screen.Y + Math.Clamp(pointer.Y, 0, 1) * Screen.Height), Screen.Y + Screen.Height - 1);
        return new WireMessage.Pointer(pointer.Action, (x - left + 0.5) / width, (y - top + 0.5) / height,
            pointer.Button, pointer.DeltaX, pointer.DeltaY, pointer.Clicks);
    }

    private static Input? Mouse(WireMessage.Pointer pointer)
    {
        uint? action = (pointer.Action, pointer.Button) switch
        {
            ("move", _) => 0,
            ("down", "left") => MouseLeftDown,
            ("up", "left") => MouseLeftUp,
            ("down", "right") => MouseRightDown,
            ("up", "right") => MouseRightUp,
            ("down", "middle") => MouseMiddleDown,
            ("up", "middle") => MouseMiddleUp,
            ("wheel", _) => MouseWheel,
            _ => null,
        };
        if (action == null) return null;
        // Negative notches turn away from the user, which Windows counts as positive: -1 gives 120.
        var wheel = action == MouseWheel ? (int)Math.Round(-(pointer.DeltaY ?? 0) * WheelDelta) : 0;
        var mouse = new MouseInput
        {
            Dx = (int)Math.Clamp(pointer.X * 65536, 0, 65535),
            Dy = (int)Math.Clamp(pointer.Y * 65536, 0, 65535),
            MouseData = wheel,
            Flags = MouseMove | MouseAbsolute | MouseVirtualDesk | action.Value,
        };
        return new Input { Type = InputMouse, Data = new InputData { Mouse = mouse } };
    }

    private static Input[] Keys(WireMessage.KeyMessage key)
    {
        uint up = key.Action switch { "down" => 0, "up" => KeyUp, _ => uint.MaxValue };
        if (up == uint.MaxValue) return [];
        if (VirtualKey(key.Key) is (var vk, var extended))
            return [Keyboard(vk, 0, up | (extended ? KeyExtended : 0))];
        // Any other single character goes in as Unicode, a surrogate pair as its two halves.
        if (key.Key.Length == 0 || !Rune.TryGetRuneAt(key.Key, 0, out var rune) || rune.Utf16SequenceLength != key.Key.Length)
            return [];
        return key.Key.Select(unit => Keyboard(0, unit, up | KeyUnicode)).ToArray();
    }

    private static (ushort Vk, bool Extended)? VirtualKey(string name)
    {
        (ushort, bool)? named = name switch
        {
            "Enter" => (0x0D, false),
            "Backspace" => (0x08, false),
            "Tab" => (0x09, false),
            "Escape" => (0x1B, false),
            " " => (0x20, false),
            "PageUp" => (0x21, true),
            "PageDown" => (0x22, true),
            "End" => (0x23, true),
            "Home" => (0x24, true),
            "ArrowLeft" => (0x25, true),
            "ArrowUp" => (0x26, true),
            "ArrowRight" => (0x27, true),
            "ArrowDown" => (0x28, true),
            "Delete" => (0x2E, true),
            "Shift" => (0x10, false),
            "Control" => (0x11, false),
            "Alt" => (0x12, false),
            "Meta" => (0x5B, true),
            _ => null,
        };
        if (named != null) return named;
        // F1 is 0x70 and F12 is 0x7B.
        var function = Array.IndexOf(FunctionKeys, name);
        if (function >= 0) return ((ushort)(0x70 + function), false);
        // Letters of either case share one key; Shift comes as its own message.
        if (name.Length == 1 && char.IsAsciiLetter(name[0])) return (char.ToUpperInvariant(name[0]), false);
        if (name.Length == 1 && char.IsAsciiDigit(name[0])) return (name[0], false);
        return null;
    }

    private static Input Keyboard(ushort vk, ushort scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputData { Keyboard = new KeyboardInput { Vk = vk, Scan = scan, Flags = flags } },
    };

    private static void Send(Input[] inputs)
    {
        if (inputs.Length > 0) SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputData Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
