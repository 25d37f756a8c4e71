/*
 * Builds the main window's step navigation, bottom navigation bar, keyboard shortcuts, full-screen
 * canvas mode, close checks and colour theme. Step buttons and the Ctrl+1…Ctrl+4 shortcuts all
 * change the step through the view model's CurrentStep. Each step button's checked state is bound
 * two-way to that property, so only the current step's button shows as selected. Full-screen mode
 * moves the one shared canvas panel out of whichever step slot holds it and into a separate host.
 * It saves the window's content, style and state so ExitFullScreen can restore them, and ShowStep
 * then puts the panel back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;

using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>Главное окно программы (WPF): шаги рабочего процесса и холст раскладки.</summary>
public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// Панель шагов рабочего процесса.
    /// Каждый шаг — кликабельная кнопка с номером, названием и (в полном виде) кратким итогом; выбранный шаг выделен.
    /// </summary>
    private Panel BuildStepList(bool compact = false)
    {
        // Compact mode uses a single-row UniformGrid so the steps share the width equally; the
        // full mode stacks them vertically.
        Panel panel = compact
            ? new UniformGrid { Rows = 1, Margin = new Thickness(2, 0, 2, 0) }
            : new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
        // These arrays are indexed by the same i as StepTitles, so StepTitles.Count must not
        // exceed their four entries.
        string[] summaryBindings = ["Step1Summary", "Step3Summary", "Step4Summary", "Step5Summary"];
        string[] doneBindings = ["Step1Done", "Step3Done", "Step4Done", "Step5Done"];

        // Finds the nearest ToggleButton ancestor, so one Binding instance serves every button and
        // each badge reacts to its own button's IsChecked.
        Binding selectedBinding = new("IsChecked")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ToggleButton), 1),
        };
        for (int i = 0; i < MainViewModel.StepTitles.Count; i++)
        {
            // Invariant culture keeps the digits locale-independent; index 0 is shown as "1".
            string number = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

            var numberText = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var badge = new Border
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, compact ? 8 : 10, 0),
                VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Top,
                CornerRadius = new CornerRadius(14),
                Child = numberText,
            };

            // Odstín kolečka podle stavu: vybraný = akcent, hotový krok = zelený ✓, ostatní = tlumená kapsle.
            var badgeStyle = new Style(typeof(Border));
            // Default look is a muted capsule, and the triggers below override it.
            badgeStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SN.SurfaceAlt")));
            var numberStyle = new Style(typeof(TextBlock));
            // Text is set through a style setter, not directly, because a local value would
            // outrank the trigger setters and the ✓ could never appear.
            numberStyle.Setters.Add(new Setter(TextBlock.TextProperty, number));
            numberStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SN.TextMuted")));
            var doneTrigger = new DataTrigger { Binding = new Binding(doneBindings[i]), Value = true };
            doneTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SN.Success")));
            badgeStyle.Triggers.Add(doneTrigger);
            var doneMark = new DataTrigger { Binding = new Binding(doneBindings[i]), Value = true };
            doneMark.Setters.Add(new Setter(TextBlock.TextProperty, "✓"));
            doneMark.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            numberStyle.Triggers.Add(doneMark);
            // This trigger is added after the done trigger, so when a step is both done and
            // selected the later trigger wins and the background is the accent.
            var selectedTrigger = new DataTrigger { Binding = selectedBinding, Value = true };
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SN.Accent")));
            badgeStyle.Triggers.Add(selectedTrigger);
            var selectedNumber = new DataTrigger { Binding = selectedBinding, Value = true };
            // Restores the number over the ✓ from the done trigger, so a selected finished step
            // shows its number, not the check mark.
            selectedNumber.Setters.Add(new Setter(TextBlock.TextProperty, number));
            selectedNumber.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            numberStyle.Triggers.Add(selectedNumber);
            badge.Style = badgeStyle;
            numberText.Style = numberStyle;

            var titleText = new TextBlock
            {
                Text = MainViewModel.StepTitles[i],
                FontWeight = FontWeights.SemiBold,
                FontSize = compact ? 14 : 15,
                FontFamily = Theme.HeadingFont,
            };

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(titleText);
            if (!compact)
            {
                // The summary is limited to about two 12-point lines by MaxHeight 34, and anything
                // longer ends in an ellipsis.
                TextBlock summary = Theme.Muted(Ui.BoundText(summaryBindings[i]));
                summary.Margin = new Thickness(0, 1, 0, 0);
                summary.FontSize = 12;
                summary.TextWrapping = TextWrapping.Wrap;
                summary.MaxHeight = 34;
                summary.TextTrimming = TextTrimming.CharacterEllipsis;
                texts.Children.Add(summary);
            }
            else
            {
                // Compact mode has no summary line, so only the title is trimmed to fit its grid
                // cell.
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            }

            // The badge docks left and the text stack fills the remaining width.
            var content = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(badge, Dock.Left);
            content.Children.Add(badge);
            content.Children.Add(texts);

            var button = new ToggleButton
            {
                Content = content,
                Margin = compact ? new Thickness(2, 0, 2, 0) : new Thickness(0, 2, 0, 2),
                MinHeight = compact ? 44 : 56,
                Focusable = false,
                ToolTip = L.T("Krok {0}: {1} (Ctrl+{2})", i + 1, MainViewModel.StepTitles[i], i + 1),
            };
            // A resource reference, rather than a fixed style, lets the button restyle when theme
            // resources are replaced.
            button.SetResourceReference(StyleProperty, "SN.StepButton");
            // Each button gets a converter built with its own index, and that converter maps
            // CurrentStep to and from this button's checked state.
            button.SetBinding(ToggleButton.IsCheckedProperty, new Binding("CurrentStep")
            {
                Mode = BindingMode.TwoWay,
                Converter = new Ui.StepConverter(i),
            });
            // The for-loop variable is shared across iterations; without this copy every handler
            // would see the final value of i.
            int index = i;
            button.Click += (_, _) =>
            {
                _vm.CurrentStep = index;
                // Clicking an already checked ToggleButton unchecks it. SetCurrentValue re-checks
                // it without replacing the binding, whereas SetValue would remove the binding.
                button.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            };
            panel.Children.Add(button);
        }

        return panel;
    }

    private Border BuildNavigationBar()
    {
        // Docking order matters. Back docks left, then next, status and cursor dock right in
        // sequence, each placed left of the previous one, and the hint is added last to fill what
        // remains.
        var bar = new DockPanel { Margin = new Thickness(8, 2, 8, 2), LastChildFill = true };

        var back = Ui.Button(L.T("‹ Zpět"), _vm.PrevStepCommand, L.T("Předchozí krok"), null);
        Theme.Green(back);
        back.MinWidth = 90;
        back.MinHeight = 28;
        DockPanel.SetDock(back, Dock.Left);
        bar.Children.Add(back);

        var next = new Button { Command = _vm.NextStepCommand, MinWidth = 190, MinHeight = 28, Margin = new Thickness(2) };
        Theme.Green(next);
        Ui.Bind(next, ContentControl.ContentProperty, "NextStepText", BindingMode.OneWay);
        DockPanel.SetDock(next, Dock.Right);
        bar.Children.Add(next);

        var status = Theme.Muted(Ui.BoundText(nameof(MainViewModel.StatusText)));
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.MaxWidth = 560;
        status.Margin = new Thickness(12, 0, 12, 0);
        // The tooltip carries the full status text when the visible copy is trimmed at 560 pixels.
        Ui.Bind(status, ToolTipProperty, nameof(MainViewModel.StatusText), BindingMode.OneWay);
        DockPanel.SetDock(status, Dock.Right);
        bar.Children.Add(status);

        var cursor = Theme.Muted(Ui.BoundText("CursorText"));
        cursor.TextWrapping = TextWrapping.NoWrap;
        cursor.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(cursor, Dock.Right);
        bar.Children.Add(cursor);

        // References to these three elements are kept in fields so other code in the window can
        // reach them.
        _navNext = next;
        _navStatus = status;
        _navCursor = cursor;

        var hint = Ui.BoundText("StepHint");
        hint.TextWrapping = TextWrapping.NoWrap;
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        hint.Margin = new Thickness(12, 0, 0, 0);
        Ui.Bind(hint, ToolTipProperty, nameof(MainViewModel.StepHintDetail), BindingMode.OneWay);
        bar.Children.Add(hint);

        var border = new Border
        {
            Child = bar,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        border.SetResourceReference(Border.BackgroundProperty, "SN.Header");
        border.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        return border;
    }

    private static void ApplyAccent(Button button) => Theme.Accented(button);

    private void BuildInputBindings()
    {
        // Registers a gesture on the window itself, so it works wherever focus is inside the
        // window.
        void AddBinding(ICommand command, Key key, ModifierKeys modifiers) =>
            InputBindings.Add(new KeyBinding(command, key, modifiers));

        AddBinding(_vm.NewCommand, Key.N, ModifierKeys.Control);
        AddBinding(_vm.OpenCommand, Key.O, ModifierKeys.Control);
        AddBinding(_vm.SaveCommand, Key.S, ModifierKeys.Control);
        // Ctrl+Shift+S is a separate gesture from Ctrl+S, so Save and Save As do not collide.
        AddBinding(_vm.SaveAsCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift);
        AddBinding(_vm.ImportDxfCommand, Key.I, ModifierKeys.Control);
        AddBinding(_vm.StandardPartCommand, Key.N, ModifierKeys.Control | ModifierKeys.Shift);
        AddBinding(_vm.DrawPartCommand, Key.D, ModifierKeys.Control | ModifierKeys.Shift);
        AddBinding(_vm.ExportDxfCommand, Key.E, ModifierKeys.Control);
        AddBinding(_vm.UndoCommand, Key.Z, ModifierKeys.Control);
        AddBinding(_vm.RedoCommand, Key.Y, ModifierKeys.Control);
        // Redo answers both Ctrl+Y and Ctrl+Shift+Z.
        AddBinding(_vm.RedoCommand, Key.Z, ModifierKeys.Control | ModifierKeys.Shift);
        AddBinding(_vm.StartNestingCommand, Key.F5, ModifierKeys.None);
        AddBinding(_vm.SelectAllCommand, Key.A, ModifierKeys.Control);
        AddBinding(_vm.CopyCommand, Key.C, ModifierKeys.Control);
        AddBinding(_vm.PasteCommand, Key.V, ModifierKeys.Control);
        AddBinding(_vm.DuplicateCommand, Key.D, ModifierKeys.Control);
        // F11 goes through ToggleFullScreen, so the same key both enters and leaves full screen.
        AddBinding(new RelayCommand(() => ToggleFullScreen()), Key.F11, ModifierKeys.None);

        // Ctrl+1 … Ctrl+4 přepínají přímo mezi kroky.
        Key[] stepKeys = [Key.D1, Key.D2, Key.D3, Key.D4];
        for (int step = 0; step < stepKeys.Length; step++)
        {
            int s = step; // копия для замыкания
            // Step indices are zero-based, so Ctrl+1 sets CurrentStep to 0 and Ctrl+4 sets it to
            // 3.
            AddBinding(new RelayCommand(() => _vm.CurrentStep = s), stepKeys[s], ModifierKeys.Control);
        }
    }

    private void EnterFullScreen()
    {
        // Repeated calls do nothing while full screen is already active, which keeps the saved
        // normal state from being overwritten.
        if (_fullScreen)
        {
            return;
        }

        // Před přenosem se zapíše právě editovaná hodnota textového pole.
        if (Keyboard.FocusedElement is TextBox focusedBox)
        {
            focusedBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // Plná obrazovka se týká pouze kroků s plátnem (index 2 a 3).
        if (_vm.CurrentStep is not (MainViewModel.StepNesting or MainViewModel.StepExport))
        {
            _vm.CurrentStep = MainViewModel.StepNesting;
        }

        // Přehled celého kusu se před přenosem plátna vypne.
        _setOverview?.Invoke(false);

        // The flag is set before the panel moves, so code that reacts to the content change sees
        // full-screen mode.
        _fullScreen = true;

        // Sdílený panel plátna se přenese do plné obrazovky.
        _canvasSlotNesting.Content = null;
        _canvasSlotExport.Content = null;
        _fullScreenRoot ??= BuildFullScreenRoot();
        _fullScreenHost.Content = _canvasPanel;

        // Saved here and put back by ExitFullScreen.
        _normalContent = Content;
        _normalStyle = WindowStyle;
        _normalState = WindowState;

        Content = _fullScreenRoot;
        WindowStyle = WindowStyle.None;
        // If the window was already maximized, assigning Maximized again would change nothing.
        // Passing through Normal forces a fresh maximize under the borderless style.
        WindowState = WindowState.Normal;
        WindowState = WindowState.Maximized;
        // Deferred to Loaded priority so the new layout is measured before the sheet is fitted and
        // the canvas takes focus.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { _canvas.FitToSheet(); _canvas.Focus(); }));
    }

    private void ExitFullScreen()
    {
        if (!_fullScreen)
        {
            return;
        }

        _fullScreen = false;

        // Panel plátna se uvolní; ShowStep ho vrátí do slotu aktuálního kroku.
        _fullScreenHost.Content = null;
        Content = _normalContent;
        WindowStyle = _normalStyle;

        // Stav okna se obnoví přes Normal; z minimalizovaného stavu se okno vrátí maximalizované.
        WindowState = WindowState.Normal;
        WindowState = _normalState == WindowState.Minimized ? WindowState.Maximized : _normalState;

        // Shows the current step again, which also returns the canvas panel to that step's slot.
        ShowStep(_vm.CurrentStep);
    }

    private DockPanel BuildFullScreenRoot()
    {
        var root = new DockPanel();
        root.SetResourceReference(Panel.BackgroundProperty, "SN.Background");

        var top = new DockPanel { Margin = new Thickness(10, 6, 10, 6) };
        // The exit button calls the same toggle as F11.
        var exitBtn = new Button { Content = L.T("✕  Zavřít celou obrazovku (Esc)"), Focusable = false, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0) };
        ApplyAccent(exitBtn);
        exitBtn.Click += (_, _) => ToggleFullScreen();
        DockPanel.SetDock(exitBtn, Dock.Right);
        top.Children.Add(exitBtn);

        var tools = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

        // A fontSize of 0 or less keeps the button's inherited font size.
        void AddCanvasTool(string text, ICommand command, string toolTip, double fontSize = 0)
        {
            var toolButton = new Button
            {
                Content = text,
                Command = command,
                ToolTip = toolTip,
                Focusable = false,
                Margin = new Thickness(2, 0, 2, 0),
            };
            if (fontSize > 0)
            {
                toolButton.FontSize = fontSize;
            }

            tools.Children.Add(toolButton);
        }

        tools.Children.Add(Ui.Also(Logo.CreateBadge(34), l => l.Margin = new Thickness(0, 0, 10, 0)));
        AddCanvasTool("⟲", _vm.RotateCcwCommand, L.T("Otočit proti směru hodin (R)"), 17);
        AddCanvasTool("⟳", _vm.RotateCwCommand, L.T("Otočit po směru hodin (Shift+R)"), 17);
        AddCanvasTool(L.T("⇋ Zrcadlit"), _vm.MirrorCommand, L.T("Zrcadlit vybrané kusy zleva doprava (M)"));
        AddCanvasTool(L.T("⇵ Zrcadlit svisle"), _vm.MirrorVerticalCommand, L.T("Zrcadlit vybrané kusy shora dolů (Shift+M)"));
        AddCanvasTool(L.T("🔒 Zamknout"), _vm.ToggleLockCommand, L.T("Zamknout / odemknout (L)"));
        AddCanvasTool(L.T("✕ Odebrat"), _vm.DeleteCommand, L.T("Odebrat vybrané kusy z plechu (Delete)"));
        AddCanvasTool(L.T("⤢ Celý plech"), _vm.FitCommand, L.T("Zobrazit celý plech (F)"));
        AddCanvasTool(L.T("↶ Zpět"), _vm.UndoCommand, L.T("Vrátit poslední změnu (Ctrl+Z)"));
        top.Children.Add(tools);

        var header = new Border
        {
            Child = top,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        header.SetResourceReference(Border.BackgroundProperty, "SN.Header");
        header.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        // The header docks top and the hint docks bottom, and the host is added last so it fills
        // the space between them.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var hint = Theme.Muted(new TextBlock
        {
            Text = L.T("Klik = vybrat kus · tažení = posun · kolečko = zoom · prostřední tlačítko = posun pohledu · PgUp/PgDn = další plech · pravé tlačítko = menu"),
            Margin = new Thickness(12, 4, 12, 6),
            FontSize = 12.5,
        });
        DockPanel.SetDock(hint, Dock.Bottom);
        root.Children.Add(hint);

        _fullScreenHost.Margin = new Thickness(8, 6, 8, 0);
        root.Children.Add(_fullScreenHost);
        return root;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing runs four checks in order: a running nesting job, unsaved changes, an open
        // drawing window, and finally cancelling the job. Any refusal sets Cancel and stops the
        // remaining steps.
        if (_vm.IsNesting && !Confirm(L.T("Probíhá nesting"), L.T("Výpočet stále běží. Ukončit program?")))
        {
            e.Cancel = true;
            return;
        }

        // The discard prompt runs only when the ConfirmOnExit setting is on.
        if (_vm.Settings.ConfirmOnExit && !_vm.ConfirmDiscardChanges())
        {
            e.Cancel = true;
            return;
        }

        // Otevřené okno nákresu se zavře; zůstane-li otevřené, zavření hlavního okna se zruší.
        if (_drawing is { } drawing)
        {
            try
            {
                drawing.Close();
            }
            catch (InvalidOperationException)
            {
                // Okno nákresu se právě zavírá; kontrola níže ho najde.
            }

            // If the field is still set after Close, the drawing window stayed open, so the main
            // window also stays open.
            if (_drawing is not null)
            {
                e.Cancel = true;
                return;
            }
        }

        // The running job is cancelled only once every check has let the close go ahead.
        if (_vm.IsNesting)
        {
            _vm.CancelNestingCommand.Execute(null);
        }
    }

    # region Тема
    /// <summary>Применяет цветовую тему из настроек: системный ThemeMode WPF (диалоги, скроллбары) и палитру холста.</summary>
    private void ApplyTheme()
    {
        bool dark = _vm.Settings.Theme == ColorTheme.Dark;
        // A failure to set the system ThemeMode is swallowed, so the palette and canvas colours
        // below are still applied.
        try
        {
            if (Application.Current is not null)
            {
#pragma warning disable WPF0001 // ThemeMode is marked experimental in WPF.
                Application.Current.ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;
#pragma warning restore WPF0001
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or System.IO.IOException)
        {
        }

        if (Application.Current is not null)
        {
            // Elements that use resource references or DynamicResource pick up the new palette
            // without being rebuilt.
            Theme.Apply(Application.Current.Resources, dark);
        }

        // The canvas draws with its own palette, so it is switched separately from the resource
        // dictionary.
        _canvas.Palette = dark ? CanvasPalette.Dark : CanvasPalette.Light;
    }
    # endregion
}
