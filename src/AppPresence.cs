namespace CysaLix;

/// <summary>
/// One window per user session: the first interactive instance holds a named mutex for its
/// lifetime, and later starts signal its named event to bring that window forward.
/// </summary>
public static class AppPresence
{
    const string UiName = @"Local\BRASATRO.QuickSupport.Ui";
    const string ShowName = @"Local\BRASATRO.QuickSupport.Show";

    // Kept referenced so the claim and the event live as long as the process.
    static Mutex? _claim;
    static EventWaitHandle? _show;

    public static bool ClaimUi()
    {
        var claim = new Mutex(true, UiName, out bool created);
        if (!created)
        {
            claim.Dispose();
            return false;
        }
        _claim = claim;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);
        return true;
    }

    public static void AskShow()
    {
        if (EventWaitHandle.TryOpenExisting(ShowName, out var show))
            using (show) show.Set();
    }

    /// <summary>The event resets itself, so each request is answered once.</summary>
    public static bool ConsumeShow() => _show?.WaitOne(0) == true;
}
