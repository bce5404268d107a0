using System.Windows;
using System.Windows.Threading;

namespace CysaLix;

// Die Verbindung spricht aus ihrem eigenen Ablauf. Jede Berührung der Oberfläche läuft deshalb
// über hier, sonst greifen zwei Ausführungen gleichzeitig auf dieselben Felder.
public static class AppThread
{
    public static void Run(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application or when already on the UI thread, the action runs inline. Otherwise
        // it is queued and not awaited.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
