namespace CysaLix;

// The tests run without WPF: like src/AppThread.cs with no application, the action runs inline.
public static class AppThread
{
    public static void Run(Action action) => action();
}
