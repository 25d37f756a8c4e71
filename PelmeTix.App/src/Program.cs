/*
 * Starts the desktop application by setting up logging, crash handlers and settings, optionally
 * showing a splash, and building the main view model and window. It then runs the WPF message loop
 * until the main window closes. Static fields let the crash handlers reach the log, the folder
 * paths and the current session after Main has moved on. Several Loaded handlers queue the
 * start-up work: the fade-in after the splash, opening files passed on the command line, and
 * licence and update checks that then repeat on a 30-minute timer.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using PelmeTix.Editor;
using PelmeTix.Infrastructure;
using PelmeTix.Licensing;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace PelmeTix.App;

/// <summary>Vstupní bod programu.</summary>
public static class Program
{
    /// <summary>Hlavní model (záchranná kopie při pádu v GUI).</summary>
    private static MainViewModel? _viewModel;
    /// <summary>Protokol provozu.</summary>
    private static IAppLog _log = NullLog.Instance;
    /// <summary>Složky programu.</summary>
    private static AppPaths _paths = new();

    /// <summary>
    /// WPF requires a single-threaded apartment main thread; the method returns the exit code from
    /// app.Run.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Paths and the file log come first so every later step, including the crash handlers, can
        // log.
        _paths = new AppPaths();
        _log = new FileLog(_paths.LogDirectory);
        _log.Info($"Start ALVOVIK {AppInfo.Version} "
                  + $"({Environment.OSVersion}, {Environment.ProcessorCount} jader)");
        // This handler runs for exceptions nothing catches on any thread. It tries to save a
        // rescue copy of the current session, passing null if the view model does not exist yet.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            _log.Error("Neošetřená výjimka (ukončení programu).", e.ExceptionObject as Exception);
            CrashHandler.WriteRescueCopy(_viewModel?.Session.Current, _paths.CrashDirectory, _log);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            _log.Error("Nepozorovaná výjimka v úloze na pozadí.", e.Exception);
            // Marking the exception observed stops further escalation once it has been logged.
            e.SetObserved();
        };

        var store = new JsonSettingsStore(_paths.SettingsFile, _log);
        var settings = store.Load();
        // The language is set before the splash or any window is created, so their texts use it.
        L.SetLanguage(settings.Language);

        // Setting SN_NOSPLASH to 1 skips both the splash and the hidden-content fade-in below.
        if (Environment.GetEnvironmentVariable("SN_NOSPLASH") != "1")
        {
            SplashWindow.Start();
        }

        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        try { System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.AboveNormal; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // bez práv a u hostitele povinná třída není - stačí standardní
        }

        if (Environment.GetEnvironmentVariable("SN_SOFTWARE_RENDER") == "1")
        {
            // Setting SN_SOFTWARE_RENDER to 1 switches the whole process to software-only
            // rendering.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // Declared before assignment because doReveal captures them; the closure only runs after
        // both have been set.
        MainWindow window = null!;
        UIElement content = null!;
        // The revealed flag makes the 450 ms fade to full opacity happen once, whichever of the
        // splash callback or the safety timer fires first.
        var revealed = false;
        Action doReveal = () =>
        {
            if (revealed)
            {
                return;
            }
            revealed = true;
            content.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(450)));
        };
        app.DispatcherUnhandledException += OnDispatcherUnhandledException;
        Icons.Register();

        LicenseManager licenseManager = CreateLicenseManager(settings);
        _log.Info($"Licence: {licenseManager.Status.Mode}, server {licenseManager.ServerUrl}");
        _viewModel = new MainViewModel(settings, store, _log, _paths, licenseManager);
        window = new MainWindow(_viewModel);
        app.MainWindow = window;
        content = (UIElement) window.Content;
        if (Environment.GetEnvironmentVariable("SN_NOSPLASH") != "1")
        {
            // The content starts invisible behind the splash; the 15 s timer reveals it even if
            // the splash never reports completion.
            content.Opacity = 0;
            var safety = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            safety.Tick += (_, _) => { safety.Stop(); doReveal(); };
            safety.Start();
            // The splash callback is posted through the window's dispatcher so the animation
            // starts on the UI thread.
            window.Loaded += (_, _) => SplashWindow.Finish(() => window.Dispatcher.BeginInvoke((Action) doReveal));
        }

        // /cad and --cad match case-insensitively and are removed from the file list; once the
        // files are open they trigger DrawPartCommand if it can execute.
        var openCad = args.Any(a => a.Equals("/cad", StringComparison.OrdinalIgnoreCase)
                                    || a.Equals("--cad", StringComparison.OrdinalIgnoreCase));
        var fileArgs = args.Where(a => !a.Equals("/cad", StringComparison.OrdinalIgnoreCase)
                                       && !a.Equals("--cad", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Loaded handlers start in the order they were added, but each async handler continues
        // independently after its first await.
        window.Loaded += async (_, _) =>
        {
            await _viewModel.OpenFilesAsync(fileArgs);
            if (openCad && _viewModel.DrawPartCommand.CanExecute(null))
            {
                _viewModel.DrawPartCommand.Execute(null);
            }
        };

        // Průběžné ověřování licence a aktualizací (30 minut).
        var licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        licenseTimer.Tick += async (_, _) =>
        {
            await _viewModel.CheckLicenseOnlineAsync();
            await _viewModel.CheckForUpdateAsync();
            await _viewModel.ReportTrialAsync();
        };
        // The first licence check runs at load, and the update check and trial report follow 20 s
        // later; the timer then repeats all three in sequence.
        window.Loaded += async (_, _) =>
        {
            await _viewModel.CheckLicenseOnlineAsync();
            await Task.Delay(TimeSpan.FromSeconds(20));
            await _viewModel.CheckForUpdateAsync();
            await _viewModel.ReportTrialAsync();
        };
        window.Loaded += (_, _) => licenseTimer.Start();
        // Stopping the timer on close prevents further ticks once the window is gone.
        window.Closed += (_, _) => licenseTimer.Stop();

        // Run blocks until shutdown, which with OnMainWindowClose happens when the main window
        // closes.
        var exit = app.Run(window);
        _log.Info("Konec ALVOVIK.");
        return exit;
    }

    /// <summary>
    /// Správce licence: klient licenčního serveru, úložiště ve složce programu a identita zařízení.
    /// </summary>
    private static LicenseManager CreateLicenseManager(AppSettings settings)
    {
        // Requests time out after 15 s and the User-Agent carries the application version. The
        // server URL comes from the setting through LicenseConfig.ServerUrl, and the device
        // identity is obtained using the device-id file path from the program folders.
        var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ALVOVIK/" + AppInfo.Version);
        var client = new LicenseClient(httpClient, LicenseConfig.ServerUrl(settings.LicenseServer));
        return new LicenseManager(
            new FileLicenseStorage(_paths.LicenseFile),
            client,
            DeviceIdentity.CurrentDeviceId(_paths.DeviceIdFile),
            DeviceIdentity.DeviceName(),
            AppInfo.Version);
    }

    /// <summary>Neošetřená výjimka v GUI – do logu, se záchrannou kopií a hlášení (program běží dál).</summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Logs and writes a rescue copy as the process-wide handler does; the message includes the
        // rescue path only when a copy was written.
        _log.Error("Neošetřená výjimka v GUI.", e.Exception);
        string? rescue = CrashHandler.WriteRescueCopy(_viewModel?.Session.Current,
            _paths.CrashDirectory, _log);
        MessageBox.Show(L.T("Došlo k neočekávané chybě:\n") + e.Exception.Message
                        + (rescue is null ? "" : L.T("\n\nZáchranná kopie projektu: {0}", rescue))
                        + L.T("\n\nPodrobnosti jsou v logu: {0}\n"
                              + "Program poběží dál; doporučujeme projekt uložit.", _paths.LogDirectory),
            L.T("{0} – chyba", "ALVOVIK"), MessageBoxButton.OK, MessageBoxImage.Error);
        // Setting Handled stops WPF from propagating the exception further, so the program keeps
        // running instead of terminating.
        e.Handled = true;
    }
}
