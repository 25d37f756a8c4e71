using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelmeTix.Licensing;

namespace PelmeTix.App;

/// <summary>
/// Okno licence: stav a texty z <see cref="LicenseTexts"/>, zadání klíče, aktivace, ověření online
/// a deaktivace tohoto počítače přes <see cref="LicenseManager"/>. Stav drží správce licence;
/// okno ho jen zobrazuje a po každé akci načte znovu.
/// </summary>
public sealed class LicenseWindow : Window
{
    private readonly LicenseManager _license;
    private readonly TextBlock _headline = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _explanation = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBox _key = new() { Width = 330, Margin = new Thickness(0, 2, 6, 2), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button _activate;
    private readonly Button _check;
    private readonly Button _deactivate;

    public LicenseWindow(LicenseManager license)
    {
        _license = license;
        Title = L.T("Licence");
        Width = 600;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Ui.DialogLook(this);

        _activate = Theme.Accented(new Button { Content = L.T("Aktivovat"), MinWidth = 110, Margin = new Thickness(0, 2, 0, 2) });
        // The key is passed as typed, without trimming or format checks here.
        _activate.Click += async (_, _) => await RunAsync(() => _license.ActivateAsync(_key.Text), L.T("Licence je aktivována."));
        _check = new Button { Content = L.T("Ověřit online"), MinWidth = 120, Margin = new Thickness(0, 0, 6, 0) };
        _check.Click += async (_, _) => await RunAsync(() => _license.CheckOnlineAsync(), L.T("Licence je ověřena."));
        _deactivate = new Button { Content = L.T("Deaktivovat tento počítač"), MinWidth = 120, Margin = new Thickness(0, 0, 6, 0) };
        _deactivate.Click += async (_, _) =>
        {
            // Declining returns before RunAsync, so the buttons and message stay unchanged.
            if (MessageBox.Show(this, L.T("Uvolnit licenci z tohoto počítače? Program pak poběží bez platné licence."),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await RunAsync(() => _license.DeactivateAsync(), L.T("Licence je z tohoto počítače uvolněna."));
        };
        var close = new Button { Content = L.T("Zavřít"), IsCancel = true, MinWidth = 100 };

        var keyRow = new StackPanel { Orientation = Orientation.Horizontal };
        keyRow.Children.Add(_key);
        keyRow.Children.Add(_activate);

        var actions = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        actions.Children.Add(_check);
        actions.Children.Add(_deactivate);
        DockPanel.SetDock(close, Dock.Right);
        actions.Children.Add(close);

        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(_headline);
        root.Children.Add(_explanation);
        root.Children.Add(_details);
        root.Children.Add(new TextBlock { Text = L.T("Licenční klíč (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX):") });
        root.Children.Add(keyRow);
        root.Children.Add(_message);
        root.Children.Add(actions);
        Content = root;

        ShowStatus();
        // Focus is set once the window is loaded, so typing goes straight into the key box.
        Loaded += (_, _) => _key.Focus();
    }

    private void ShowStatus()
    {
        LicenseStatus status = _license.Status;
        _headline.Text = LicenseTexts.Headline(status);
        _explanation.Text = LicenseTexts.Explanation(status);
        // Collapsed when the explanation is empty, as for an active licence, so no blank gap
        // remains.
        _explanation.Visibility = _explanation.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _details.Text = status.Token is { } token ? Details(token) : "";
        _details.Visibility = status.Token is null ? Visibility.Collapsed : Visibility.Visible;
        // The online check needs a stored key and deactivation needs a licence; activation stays
        // available in every state.
        _check.IsEnabled = _license.CurrentKey is not null;
        _deactivate.IsEnabled = status.HasLicense;
    }

    private static string Details(LicenseToken token)
    {
        // Missing dates mean no limit; others are shown as local short dates in the current
        // culture.
        static string Date(DateTimeOffset? d) => d is { } v ? v.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) : L.T("bez omezení");
        var lines = new List<string>
        {
            L.T("Typ licence: {0}", LicenseTexts.Type(token.Type)),
            L.T("Klíč: {0}", LicenseKey.Mask(token.LicenseKey)),
        };
        if (!string.IsNullOrWhiteSpace(token.Licensee)) lines.Add(L.T("Držitel: {0}", token.Licensee));
        lines.Add(L.T("Platnost do: {0}", Date(token.ExpiresAt)));
        lines.Add(L.T("Aktualizace do: {0}", Date(token.UpdatesUntil)));
        // The device line appears only with a positive limit, e.g. "Počítače: 1 z 3".
        if (token.MaxDevices > 0) lines.Add(L.T("Počítače: {0} z {1}", token.DevicesUsed, token.MaxDevices));
        return string.Join("\n", lines);
    }

    /// <summary>Runs one licence action with the buttons off, then shows its outcome and the new status.</summary>
    private async Task RunAsync(Func<Task<LicenseResult>> action, string success)
    {
        // All three are off while the request runs, so a second click cannot start another action.
        _activate.IsEnabled = _check.IsEnabled = _deactivate.IsEnabled = false;
        _message.Text = L.T("Čekám na licenční server…");
        try
        {
            LicenseResult result = await action();
            _message.Text = result.Success ? success : LicenseTexts.Error(result);
            // The key is cleared only on success, so a rejected key stays in the box for
            // correction.
            if (result.Success) _key.Text = "";
        }
        finally
        {
            // Activate is always re-enabled; Check and Deactivate get their state from ShowStatus,
            // which also runs when the action throws.
            _activate.IsEnabled = true;
            ShowStatus();
        }
    }
}
