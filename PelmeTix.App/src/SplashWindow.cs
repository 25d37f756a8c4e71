/*
 * Shows a startup splash window on its own STA background thread with its own dispatcher loop, so
 * it can appear while the main window is still being built. Start creates the window on that
 * thread, publishes the window and its dispatcher in static fields, and waits up to five seconds
 * for it to appear. Finish takes both fields and clears them, then has the splash dispatcher fade
 * the window out over 250 ms, close it, run the callback on the splash thread and shut the loop
 * down. If no splash is published, the callback runs at once on the caller's thread.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelmeTix.App;

/// <summary>
/// Úvodní okno při startu. Běží ve vlastním vlákně s vlastním dispečerem, takže se ukáže dřív, než se
/// postaví hlavní okno, a nezdržuje ho.
/// </summary>
public static class SplashWindow
{
    /// <summary>
    /// Written by the splash thread and read and cleared by Finish on the caller's thread.
    /// </summary>
    private static Dispatcher? _dispatcher;
    private static Window? _window;

    public static void Start()
    {
        // A second Start does nothing while a splash dispatcher is published.
        if (_dispatcher is not null) return;
        using var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _window = CreateWindow();
            // Captured on the splash thread so that Finish can marshal work onto it.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _window.Show();
            // Set only after Show, so Start returns once the window is visible.
            shown.Set();
            // Blocks and pumps this thread's messages until Finish requests shutdown.
            Dispatcher.Run();
        }) { IsBackground = true, Name = "Splash" };
        // WPF windows need an STA thread, and a background thread does not keep the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Start čeká jen chvíli; když se okno neukáže, program běží dál bez něj.
        shown.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Okno krátce zmizí a zavře se, pak se zavolá <paramref name="closed"/>; bez úvodního okna hned.</summary>
    public static void Finish(Action closed)
    {
        // Both fields are taken and cleared first, so a repeated Finish simply runs its callback.
        var dispatcher = _dispatcher;
        var window = _window;
        _dispatcher = null;
        _window = null;
        if (dispatcher is null || window is null)
        {
            closed();
            return;
        }
        // The window belongs to the splash thread, so it may only be touched through that thread's
        // dispatcher.
        dispatcher.BeginInvoke(() =>
        {
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            fade.Completed += (_, _) =>
            {
                window.Close();
                closed();
                // Background priority lets work already queued finish before Dispatcher.Run
                // returns and the thread ends.
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            };
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        });
    }

    private static Window CreateWindow()
    {
        var text = new StackPanel { Margin = new Thickness(48, 36, 48, 32) };
        text.Children.Add(new TextBlock { Text = "ALVOVIK", FontSize = 40, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        text.Children.Add(new TextBlock { Text = L.T("Verze {0}", AppInfo.Version), FontSize = 14, Foreground = Brushes.Gainsboro, Margin = new Thickness(0, 4, 0, 18) });
        text.Children.Add(new TextBlock { Text = L.T("Načítám…"), FontSize = 13, Foreground = Brushes.Silver });
        text.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) });
        // WPF allows AllowsTransparency only together with WindowStyle.None, and it lets the
        // opacity fade show through.
        return new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Topmost = true,
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x37)),
            Content = text,
        };
    }
}
