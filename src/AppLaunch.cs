/*
 * Decides at process start, from command-line switches, which role this executable plays before
 * any window exists. The static constructor logs crashes and unobserved task errors, and Prepare
 * sets German culture for formatting and for WPF's language. Handle checks switches in a fixed
 * order. Service run, install, remove and stop exit at once, and the input, tray and desktop roles
 * run without a window under explicit shutdown. A plain start opens the window only if it can
 * claim the single UI instance.
 */
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Markup;

namespace CysaLix;

public static class AppLaunch
{
    /// <summary>
    /// The static field keeps the agent engine of the desktop role referenced after Handle returns.
    /// </summary>
    static SessionEngine? _desktopEngine;

    static AppLaunch()
    {
        AppLog.Write("Prozess startet.");
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AppLog.Write("Abbruch: " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Write("Hintergrundfehler: " + args.Exception);
            args.SetObserved();
        };
    }

    public static void Prepare(Application app)
    {
        AppLog.Write("Fenster werden vorbereitet.");
        app.DispatcherUnhandledException += (_, args) => AppLog.Write("Oberflächenfehler: " + args.Exception);
        var culture = new CultureInfo("de-DE");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Setting the Language metadata makes WPF bindings format numbers and dates in German,
        // which the thread cultures alone do not achieve.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("de-DE")));
    }

    public static LaunchResult Handle(StartupEventArgs e)
    {
        // Earlier checks win. For example, a command line containing both --service and --tray
        // runs as a service.
        if (e.Args.Contains("--service"))
        {
            SuppressStartupWindow();
            System.ServiceProcess.ServiceBase.Run(new LoginDesktopService());
            return LaunchResult.Exit;
        }
        if (e.Args.Contains("--install-service"))
        {
            SuppressStartupWindow();
            LoginDesktopService.InstallElevated();
            return LaunchResult.Exit;
        }
        if (e.Args.Contains("--remove-service"))
        {
            SuppressStartupWindow();
            LoginDesktopService.RemoveElevated();
            return LaunchResult.Exit;
        }
        if (e.Args.Contains("--stop-service"))
        {
            SuppressStartupWindow();
            LoginDesktopService.TryStop();
            return LaunchResult.Exit;
        }
        if (e.Args.Contains("--system-input"))
        {
            // Vom Dienst direkt in der Benutzersitzung gestartet: kein Leistenfenster.
            SuppressStartupWindow();
            // With explicit shutdown the application stays alive without any window until Shutdown
            // is called.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = Task.Run(SystemInput.Serve);
            return LaunchResult.Background;
        }
        if (e.Args.Contains("--input"))
        {
            // Nur dieser separat gestartete Prozess darf die nahezu leere
            // Leiste zeigen; jeder andere Start öffnet die eigentliche App.
            SuppressStartupWindow();
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = Task.Run(() =>
            {
                AdminInput.RunClient();
                // When the client loop returns, shutdown is marshalled to the UI thread, because
                // Application may only be used from its dispatcher thread.
                Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
            });
            return LaunchResult.Background;
        }
        if (e.Args.Contains("--tray"))
        {
            // Der interaktive Dienst darf die Empfangsbereitschaft ohne Fenster
            // aktiv halten. Dieser Prozess besitzt nur das Tray-Symbol.
            SuppressStartupWindow();
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            BackgroundTray.Start();
            AppLog.Write("Tray gestartet.");
            return LaunchResult.Background;
        }
        if (e.Args.Contains("--desktop"))
        {
            // Geschützte Arbeitsfläche und Anmeldebildschirm: ohne Fenster.
            // Sitzung und Anzeige gehören dem aufrufenden Dienst.
            SuppressStartupWindow();
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var machine = SettingsStore.LoadMachine();
            // Unattended access must be enabled and have a password of at least 8 characters. With
            // a 7-character password, this start logs and exits.
            if (machine.UnattendedEnabled && machine.Password.Length >= 8)
            {
                _desktopEngine = new SessionEngine();
                _desktopEngine.StartAgent(machine);
                BackgroundTray.Start();
                AppLog.Write("Desktop-Sitzung gestartet.");
            }
            else
            {
                AppLog.Write("Desktop-Sitzung beendet: unbeaufsichtigter Zugang ist aus.");
                return LaunchResult.Exit;
            }
            return LaunchResult.Background;
        }
        // A second ordinary start asks the running instance to show itself and then exits.
        if (!AppPresence.ClaimUi())
        {
            AppPresence.AskShow();
            SuppressStartupWindow();
            return LaunchResult.Exit;
        }
        return LaunchResult.Window;
    }

    /// <summary>
    /// Clears a private WPF Application field through reflection. If the field is not found, the
    /// null-conditional makes this a no-op and the startup window still opens.
    /// </summary>
    static void SuppressStartupWindow() => typeof(Application)
        .GetField("_startupUri", BindingFlags.Instance | BindingFlags.NonPublic)?
        .SetValue(Application.Current, null);
}
