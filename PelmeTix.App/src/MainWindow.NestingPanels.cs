/*
 * Builds part of the main window's nesting area in code: the run bar, the remnant settings form
 * and a canvas focus mode that collapses grid columns. Controls bind by property name to
 * MainViewModel and call its commands, so button visibility, clock and progress text follow view
 * model state. SetCanvasFocus keeps the column widths in instance fields between a focus call and
 * the matching unfocus call, then refits the canvas after layout. Small static helpers create
 * bound radio buttons, editable combo boxes and frozen brushes for the builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WBrushes = System.Windows.Media.Brushes;

namespace PelmeTix.App;

public sealed partial class MainWindow
{
    /// <summary>Akční lišta v horní části plochy nestingu: Spustit / Stop / Zrušit, čas běhu, stav výpočtu a graf průběhu.</summary>
    private Border BuildRunBar()
    {
        // Child order matters here: the actions are docked left and the graph right before the
        // clock and status stack is added, and with LastChildFill that last child takes the space
        // left between them.
        var grid = new DockPanel { LastChildFill = true };

        var run = Ui.Button(L.T("▶  Spustit nesting"), _vm.StartNestingCommand, L.T("Automatický nesting všech dílů (F5)"));
        var stop = Ui.Button(L.T("■  Stop"), _vm.StopNestingCommand, L.T("Zastavit a ponechat nejlepší dosavadní řešení"));
        var cancel = Ui.Button(L.T("✕ Zrušit"), _vm.CancelNestingCommand, L.T("Zrušit výpočet a vrátit původní rozmístění"));
        // Only run and stop get the large styling; cancel shares just the minimum height so the
        // row lines up. Focusable is off so that clicking a button does not take keyboard focus
        // from other controls.
        foreach (var b in new[] { run, stop })
        {
            b.FontSize = 17; b.MinHeight = 46; b.MinWidth = 210; b.FontWeight = System.Windows.FontWeights.SemiBold; b.Focusable = false;
        }
        cancel.MinHeight = 46; cancel.Focusable = false;
        ApplyAccent(run);
        stop.SetResourceReference(Control.BackgroundProperty, "SN.Danger");
        stop.Foreground = WBrushes.White;

        // All three bind to the same IsNesting flag. Run uses the inverted converter and stop and
        // cancel the plain one, so run shows in the opposite state from the other two.
        run.Bind(VisibilityProperty, nameof(MainViewModel.IsNesting), BindingMode.OneWay, System.Windows.Data.UpdateSourceTrigger.Default, Ui.BoolToVisibility.Inverted);
        stop.Bind(VisibilityProperty, nameof(MainViewModel.IsNesting), BindingMode.OneWay, System.Windows.Data.UpdateSourceTrigger.Default, Ui.BoolToVisibility.Instance);
        cancel.Bind(VisibilityProperty, nameof(MainViewModel.IsNesting), BindingMode.OneWay, System.Windows.Data.UpdateSourceTrigger.Default, Ui.BoolToVisibility.Instance);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        actions.Children.Add(run);
        actions.Children.Add(stop);
        actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Left);
        grid.Children.Add(actions);

        // Graf průběhu vpravo, mezi ním a tlačítky čas běhu a stav výpočtu.
        var graph = new ProgressGraph(_vm) { Width = 520, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        DockPanel.SetDock(graph, Dock.Right);
        grid.Children.Add(graph);

        var right = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var clock = Ui.BoundText(nameof(MainViewModel.RunClockText), true, 15);
        clock.TextWrapping = System.Windows.TextWrapping.NoWrap;
        clock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
        var clockDot = new System.Windows.Shapes.Ellipse { Width = 11, Height = 11, Fill = ImprovementGreen, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // No source is given, so this binding resolves against the inherited DataContext, as the
        // other bound controls here do.
        clockDot.SetBinding(OpacityProperty, new System.Windows.Data.Binding(nameof(MainViewModel.RunDotOpacity)));
        var clockRow = new DockPanel();
        DockPanel.SetDock(clockDot, Dock.Left);
        clockRow.Children.Add(clockDot);
        clockRow.Children.Add(clock);
        right.Children.Add(clockRow);
        // The status line is one line trimmed with an ellipsis. The tooltip binds to the same
        // ProgressText so the full text can still be read on hover.
        var status = Theme.Muted(Ui.BoundText(nameof(MainViewModel.ProgressText)));
        status.TextWrapping = System.Windows.TextWrapping.NoWrap;
        status.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
        Ui.Bind(status, FrameworkElement.ToolTipProperty, nameof(MainViewModel.ProgressText), BindingMode.OneWay, System.Windows.Data.UpdateSourceTrigger.Default, null);
        right.Children.Add(status);
        grid.Children.Add(right);

        return new Border { Child = grid, Margin = new Thickness(2, 0, 2, 6) };
    }

    /// <summary>Nastavení zbytku plechu: oddělovací čára, tvar ořezu, vzdálenost od dílů a nejmenší zbytek.</summary>
    /// <param name="includeExport">V exportním panelu se přidá i výběr, kam zbytek při exportu uložit.</param>
    private StackPanel BuildRemnantOptions(bool includeExport)
    {
        var stack = new StackPanel();
        stack.Children.Add(Ui.Check(L.T("Oddělit zbytek plechu čarou"), nameof(MainViewModel.ShowRemnantLine),
            L.T("Na plechu se zobrazí čára za posledním dílem a velikost zbytku") + "\n" + L.T("Směr čáry určuje směr skládání: doleva = svislá čára, dolů = vodorovná.")));

        var grid = Ui.FormGrid(170);
        grid.ColumnDefinitions[0].Width = GridLength.Auto;

        // Tvar ořezu: podle obrysu dílů nebo jeden rovný řez.
        var shape = new StackPanel();
        // The group name differs between the nesting and the export instance of this panel, so
        // radio buttons in the two panels do not uncheck each other as one group.
        var sh = includeExport ? "remnantShapeExport" : "remnantShapeNesting";
        shape.Children.Add(Ui.Also(Radio(L.T("Podél dílů (kopíruje jejich obrys)"), nameof(MainViewModel.RemnantAlongParts), sh),
            r => r.ToolTip = L.T("Čára vede kolem naskládaných dílů – zbytek je větší a uloží se do skladu v tomto tvaru")));
        shape.Children.Add(Ui.Also(Radio(L.T("Rovná čára"), nameof(MainViewModel.RemnantStraight), sh),
            r => r.ToolTip = L.T("Jeden rovný řez za posledním dílem – zbytek je obdélník")));
        Ui.AddRow(grid, L.T("Tvar ořezu:"), shape);

        Ui.AddRow(grid, L.T("Vzdálenost od dílů:"), WithUnit(Ui.Spin(nameof(MainViewModel.RemnantGapText), 1, 0, 10000, tooltip: L.T("Jak daleko od dílů vede čára zbytku"))));
        Ui.AddRow(grid, L.T("Nejmenší zbytek:"), WithUnit(Ui.Spin(nameof(MainViewModel.MinRemnantText), 10, 0, 100000, tooltip: L.T("Kratší zbytek se neodděluje (nevyplatí se skladovat)"))));

        // The combo box is always built but added to the form only in export mode. SelectedIndex
        // binds two-way to RemnantTargetIndex, so the order of RemnantTargetChoices must match how
        // the view model reads that index.
        var target = new ComboBox { ItemsSource = MainViewModel.RemnantTargetChoices, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 2) };
        target.ToolTip = L.T("Kam se odříznutý zbytek uloží: do plechů tohoto projektu, do skladu plechů (pro další zakázky), nebo jako DXF obrys do složky");
        target.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new System.Windows.Data.Binding(nameof(MainViewModel.RemnantTargetIndex)) { Mode = BindingMode.TwoWay });
        if (includeExport) Ui.AddRow(grid, L.T("Uložit zbytek:"), target);

        stack.Children.Add(grid);

        // Akce: uloží zbytek podle volby „Uložit zbytek“.
        if (includeExport)
        {
            var row = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(Ui.Button(L.T("Uložit zbytek tohoto plechu"), _vm.SaveRemnantToStockCommand, L.T("Odříznutý zbytek aktuálního plechu uloží podle volby „Uložit zbytek“")));
            row.Children.Add(Ui.Button(L.T("Uložit zbytky všech plechů"), _vm.SaveAllRemnantsToStockCommand, L.T("Zbytky všech plechů uloží podle volby „Uložit zbytek“")));
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// Zaostření plochy: sloupec panelu nestingu a sloupec 1 se sbalí na nulovou šířku; při opuštění se vrátí uložené šířky sloupců. Poté se plocha přizpůsobí plechu.
    /// </summary>
    private void SetCanvasFocus(bool focus)
    {
        // Column 1 and the nesting panel column are indexed directly below, so a grid with fewer
        // than three columns is left untouched.
        if (_nestingGrid == null || _nestingGrid.ColumnDefinitions.Count < 3) return;
        var cols = _nestingGrid.ColumnDefinitions;
        var canvasCol = _panels.PanelColumnOf("nesting");
        if (focus)
        {
            // Widths are saved only when nothing is stored yet. A second focus call in a row would
            // otherwise save the collapsed zero widths, and leaving focus would then restore a
            // collapsed layout.
            if (_savedColumns == null)
            {
                _savedColumns = cols.Select(c => c.Width).ToArray();
                _savedMinWidths = cols.Select(c => c.MinWidth).ToArray();
            }
            // MinWidth is cleared before Width because a zero Width would otherwise be held at the
            // old minimum. If PanelColumnOf returns 1, the same column is just collapsed twice.
            foreach (var i in new[] { canvasCol, 1 })
            {
                cols[i].MinWidth = 0;
                cols[i].Width = new GridLength(0);
            }
        }
        else if (_savedColumns != null)
        {
            // Restoring works by index, so the column count must not change between focusing and
            // unfocusing; otherwise the saved arrays no longer line up with the columns.
            for (var i = 0; i < cols.Count; i++)
            {
                cols[i].Width = _savedColumns[i];
                if (_savedMinWidths != null) cols[i].MinWidth = _savedMinWidths[i];
            }
            _savedColumns = null;
            _savedMinWidths = null;
        }
        // The fit is queued at Loaded priority so it runs after the grid has re-measured with the
        // new widths; a direct call would fit the sheet to the old canvas size.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => _canvas.FitToSheet())); // po přeskládání mřížky se využije aktuální plocha
    }

    /// <summary>
    /// Each radio button binds IsChecked two-way to its own boolean property, so the view model
    /// sees which option in a group is selected.
    /// </summary>
    private static System.Windows.Controls.RadioButton Radio(string text, string path, string group, string tip = null)
    {
        var r = new System.Windows.Controls.RadioButton { Content = new System.Windows.Controls.TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap }, GroupName = group, Margin = new Thickness(0, 3, 0, 3), ToolTip = tip };
        r.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return r;
    }

    /// <summary>Upravitelný výběr hodnoty z nabídky; vybraná položka i potvrzení klávesou Enter se hned zapíšou do vázané vlastnosti.</summary>
    private static System.Windows.Controls.ComboBox ChoiceBox(IReadOnlyList<string> items, string path, string tooltip)
    {
        // The Text binding updates only on LostFocus, so typed text is not pushed on every
        // keystroke. The two handlers below push it right away on a selection from the list or on
        // Enter.
        var box = new System.Windows.Controls.ComboBox { IsEditable = true, ItemsSource = items, MinWidth = 90, MaxWidth = 180, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 2), ToolTip = tooltip };
        box.SetBinding(System.Windows.Controls.ComboBox.TextProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });
        // Text is set from the selected item before the push because at this point the Text
        // property may not yet show the new selection. Items that are not strings are ignored.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is not string item) return; box.Text = item; box.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty)?.UpdateSource(); };
        // Marking Enter handled stops the key from travelling on to parent elements once the value
        // has been committed.
        box.KeyDown += (_, e) => { if (e.Key != System.Windows.Input.Key.Enter) return; box.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty)?.UpdateSource(); e.Handled = true; };
        return box;
    }

    /// <summary>
    /// Returning the same brush after Freeze lets a brush be created and frozen in one expression.
    /// A frozen brush cannot be changed and can be shared across threads.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }
}
