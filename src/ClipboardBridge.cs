using System.Runtime.InteropServices;
using System.Windows;

namespace CysaLix;

/// <summary>
/// Text exchange with the Windows clipboard, on the UI thread. Another program may hold the
/// clipboard open for a moment; then the access is retried briefly and otherwise given up.
/// </summary>
public static class ClipboardBridge
{
    private const int Tries = 5;
    private const int PauseMs = 40;
    private const int PreviewLength = 60;

    /// <summary>The clipboard's text, or null when it holds none or stays busy.</summary>
    public static string? Read()
    {
        for (var attempt = 0; attempt < Tries; attempt++)
        {
            if (attempt > 0) Thread.Sleep(PauseMs);
            try
            {
                var text = Clipboard.GetText();
                return text.Length > 0 ? text : null;
            }
            catch (COMException) { }
        }
        return null;
    }

    public static void Write(string text)
    {
        for (var attempt = 0; attempt < Tries; attempt++)
        {
            if (attempt > 0) Thread.Sleep(PauseMs);
            try
            {
                Clipboard.SetText(text);
                return;
            }
            catch (COMException) { }
        }
    }

    /// <summary>One line for "Letzte Ablage" and the status: line breaks collapsed, long text cut with "…".</summary>
    public static string Preview(string text)
    {
        var line = string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return line.Length <= PreviewLength ? line : line[..(PreviewLength - 1)] + "…";
    }
}
