/*
 * Builds the sketch window's panels: the bottom command bar with a size bar and a text-parameter
 * bar, and the side panel with part, selection, dimension and help cards. Most editing actions go
 * to `_editor`, then copy `_editor.LastError` into `_message`, where an empty string clears an
 * earlier error. The size bar and the text bar are filled with controls only once. Later calls to
 * `BuildSizeBar`, `UpdateSizeBar` and `UpdateTextBar` only refresh values or visibility.
 * `InsertStandardShape` adds a dialog-made part with its dimensions next to the existing drawing
 * and selects it.
 */
using System;
using System.Linq;
using PelmeTix.Editor.Sketching;
using AutomationProperties = System.Windows.Automation.AutomationProperties;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>
/// Nezávislý výkres náčrtků s vlastním editorem.
/// </summary>
public sealed partial class SketchWindow : Window
{
    /// <summary>
    /// Right-docked children are placed from the outside in, so `_coords` sits at the far right and
    /// `_sizeBar` just left of it; the undocked `commandStack` is added last and takes the
    /// remaining middle space.
    /// </summary>
    private UIElement BuildCommandBar()
    {
        var bottom = new System.Windows.Controls.DockPanel { Margin = new Thickness(8, 4, 8, 4) };
        var promptLabel = new System.Windows.Controls.TextBlock { Text = L.T("Zadání:"), VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0) };
        System.Windows.Controls.DockPanel.SetDock(promptLabel, System.Windows.Controls.Dock.Left);
        bottom.Children.Add(promptLabel);
        System.Windows.Controls.DockPanel.SetDock(_command, System.Windows.Controls.Dock.Left);
        bottom.Children.Add(_command);
        System.Windows.Controls.DockPanel.SetDock(_coords, System.Windows.Controls.Dock.Right);
        bottom.Children.Add(_coords);
        System.Windows.Controls.DockPanel.SetDock(_sizeBar, System.Windows.Controls.Dock.Right);
        bottom.Children.Add(_sizeBar);
        // Filling the size bar here is harmless on repeat calls because `BuildSizeBar` returns at
        // once when the bar already has children.
        BuildSizeBar();
        var commandStack = new System.Windows.Controls.StackPanel();
        commandStack.Children.Add(_textBar);
        commandStack.Children.Add(_prompt);
        commandStack.Children.Add(_message);
        commandStack.Children.Add(_note);
        bottom.Children.Add(commandStack);
        return bottom;
    }

    /// <summary>Krok náhozu v závislosti na klávesách: Shift 10 mm, Ctrl 0,1 mm (default 1 mm).</summary>
    private static double StepOf(TextBox box)
    {
        // Modifiers are read when each step happens, so holding Shift during an arrow repeat
        // changes the step at once; Shift is tested first, so Shift+Ctrl gives 10 mm.
        var mods = System.Windows.Input.Keyboard.Modifiers;
        if ((mods & System.Windows.Input.ModifierKeys.Shift) != 0) return 10.0;
        if ((mods & System.Windows.Input.ModifierKeys.Control) != 0) return 0.1;
        return 1.0;
    }

    /// <summary>Šipky nahoru/dolů a automatické opakování držení – vše s modifikátory.</summary>
    private static FrameworkElement Spin(System.Windows.Controls.TextBox box, Action<int> step)
    {
        // Every nudge passes only a direction of +1 or -1, and the callback multiplies it by the
        // step size.
        void Nudge(int direction) => step(direction);
        // PreviewKeyDown sees Up/Down before the TextBox does, and marking them handled stops the
        // caret from moving.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Up) { Nudge(+1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Down) { Nudge(-1); e.Handled = true; }
        };
        FrameworkElement Arrow(bool up)
        {
            // A RepeatButton keeps raising Click while held; it is not focusable, so clicking it
            // leaves keyboard focus in the text box.
            var button = new RepeatButton { Content = up ? "▴" : "▾", FontSize = 9, Padding = new Thickness(4, 0, 4, 0), Focusable = false };
            button.Click += (_, _) => Nudge(up ? +1 : -1);
            return button;
        }
        var arrows = new System.Windows.Controls.StackPanel { Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        arrows.Children.Add(Arrow(true));
        arrows.Children.Add(Arrow(false));
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(box);
        row.Children.Add(arrows);
        return row;
    }

    /// <summary>Šířka/výška vybraného tvaru v mm – zadané číslo změní tvar kolem jeho středu.</summary>
    private void BuildSizeBar()
    {
        // Guard that makes the method a no-op after the first call, so handlers are never attached
        // twice.
        if (_sizeBar.Children.Count > 0) return;
        _sizeBar.Children.Add(Theme.Muted(new System.Windows.Controls.TextBlock { Text = L.T("Rozměr") + ":", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }));
        _sizeBar.Children.Add(Theme.Muted(new System.Windows.Controls.TextBlock { Text = "X", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }));
        _sizeW.ToolTip = Tip(L.T("Šířka"), L.T("Šířka výběru v mm: napište číslo a Enter – tvar se změní kolem svého středu (se zámkem i výška, stejným poměrem)."));
        // Step example: width field shows 25, Shift held, down arrow gives 25 − 10 = 15; from 5
        // the same step gives −5 and is ignored. A null height tells the editor only width is
        // given; the field text is rewritten only when the resize succeeds.
        _sizeBar.Children.Add(Spin(_sizeW, (int dir) => { var s = N(_sizeW) + dir * StepOf(_sizeW); if (s > 0) { if (_editor.ResizeSelectionTo(s, null, _sizeLock.IsChecked == true)) _sizeW.Text = s.ToString("0.###", CultureInfo.CurrentCulture); _message.Text = _editor.LastError ?? ""; } }));
        // ikonový přepínač místo zaškrtávátka
        _sizeLock.Style = _iconToggleStyle;
        AutomationProperties.SetName(_sizeLock, L.T("Zámek poměru stran"));
        _sizeLock.ToolTip = Tip(L.T("Zámek poměru stran"), L.T("Zámek poměru stran. Zapnuto: změna šířky nebo výšky (číslem i tažením za roh) zachová poměr, tvar se nezkreslí. Vypnuto: šířka a výška se mění zvlášť (kruh se změní na elipsu z úseček)."));
        // Each state swaps the icon and copies the lock into the canvas, so dragging a corner
        // follows the same ratio rule as typed values.
        _sizeLock.Checked += (_, _) => { _sizeLock.Content = Icons.Image("M6 11h12v9H6zM8 11V8a4 4 0 0 1 8 0v3", 18, false, 2.2); _canvas.LockRatio = true; };
        _sizeLock.Unchecked += (_, _) => { _sizeLock.Content = Icons.Image("M6 11h12v9H6zM8 11V8a4 4 0 0 1 7.5-2", 18, false, 2.2); _canvas.LockRatio = false; };
        _sizeBar.Children.Add(_sizeLock);
        _sizeBar.Children.Add(Theme.Muted(new System.Windows.Controls.TextBlock { Text = "Y", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }));
        _sizeH.ToolTip = Tip(L.T("Výška"), L.T("Výška výběru v mm: napište číslo a Enter – tvar se změní kolem svého středu (se zámkem i šířka, stejným poměrem)."));
        _sizeBar.Children.Add(Spin(_sizeH, (int dir) => { var s = N(_sizeH) + dir * StepOf(_sizeH); if (s > 0) { if (_editor.ResizeSelectionTo(null, s, _sizeLock.IsChecked == true)) _sizeH.Text = s.ToString("0.###", CultureInfo.CurrentCulture); _message.Text = _editor.LastError ?? ""; } }));
        _sizeBar.Children.Add(Theme.Muted(new System.Windows.Controls.TextBlock { Text = "mm", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) }));
        // Enter applies the typed width through `Do`, which reports errors and returns focus to
        // the canvas; text that does not parse gives 0 and is ignored, yet the key is still marked
        // handled.
        _sizeW.KeyDown += (_, e) => { if (e.Key != System.Windows.Input.Key.Enter) return; if (N(_sizeW) is var s && s > 0) Do(() => _editor.ResizeSelectionTo(s, null, _sizeLock.IsChecked == true)); e.Handled = true; };
        _sizeH.KeyDown += (_, e) => { if (e.Key != System.Windows.Input.Key.Enter) return; if (N(_sizeH) is var s && s > 0) Do(() => _editor.ResizeSelectionTo(null, s, _sizeLock.IsChecked == true)); e.Handled = true; };
        // klik do pole vybere celý obsah – hodnotu přepíšete, nečtete kurzor
        _sizeW.GotKeyboardFocus += (_, _) => _sizeW.SelectAll();
        _sizeH.GotKeyboardFocus += (_, _) => _sizeH.SelectAll();
    }

    /// <summary>
    /// Shows the size bar only while the selection has geometry bounds and writes their extent into
    /// the fields. Example: bounds (10, 5)–(60, 25) give "50" and "20".
    /// </summary>
    private void UpdateSizeBar()
    {
        var b = _editor.SelectionGeometryBounds;
        _sizeBar.Visibility = b is null ? Visibility.Collapsed : Visibility.Visible;
        // Deconstructs the min/max pair, or leaves when there is no selection.
        if (b is not (var min, var max)) return;
        // A field that holds keyboard focus is skipped so text the user is typing is not
        // overwritten by a refresh.
        if (!_sizeW.IsKeyboardFocusWithin) _sizeW.Text = (max.X - min.X).ToString("0.###", CultureInfo.CurrentCulture);
        if (!_sizeH.IsKeyboardFocusWithin) _sizeH.Text = (max.Y - min.Y).ToString("0.###", CultureInfo.CurrentCulture);
    }

    /// <summary>Pásek parametrů textu: písmo, výška, mezera, styl a režim (řez/čára/výplň) – jen u nástroje Text.</summary>
    private void UpdateTextBar()
    {
        // Pairs a muted caption with a control in a horizontal stack with right spacing.
        UIElement Labeled(string label, UIElement control)
        {
            var s = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
            s.Children.Add(Theme.Muted(new System.Windows.Controls.TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }));
            s.Children.Add(control);
            return s;
        }
        // Visibility follows the current tool on every call.
        bool active = _editor.Tool == SketchTool.Text;
        _textBar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // Controls are created only the first time the Text tool is active; they start from the
        // editor's values at that moment.
        if (!active || _textBar.Children.Count > 0) return;
        var font = FontBox();
        font.Width = 180;
        _textBar.Children.Add(Labeled(L.T("Písmo"), font));
        // Heights below 0.1 are raised to 0.1 before they reach the editor.
        var height = LiveValue(_editor.TextHeight, v => _editor.TextHeight = Math.Max(0.1, v), 0.1);
        height.Width = 56;
        _textBar.Children.Add(Labeled(L.T("Výška"), height));
        _textBar.Children.Add(Labeled(L.T("Mezera"), SpacingStepper()));
        foreach (UIElement cb in new UIElement[]
        {
            Option(L.T("Tučné"), _editor.TextBold, v => _editor.TextBold = v),
            Option(L.T("Kurzíva"), _editor.TextItalic, v => _editor.TextItalic = v),
            Option(L.T("Svařit"), _editor.TextWeld, v => _editor.TextWeld = v)
        })
        {
            // Only FrameworkElements get the margin; the loop adds each option whatever its type.
            if (cb is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 12, 2);
            _textBar.Children.Add(cb);
        }
        _textBar.Children.Add(Theme.Muted(new System.Windows.Controls.TextBlock { Text = L.T("Režim"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }));
        // Three modes map to the flag pair: cut (cut on), line (both off), fill (fill on).
        foreach (var (label, cut, fill) in new[] { (L.T("Řez"), true, false), (L.T("Čára"), false, false), (L.T("Výplň"), false, true) })
        {
            // IsChecked example: TextCut false and TextFill true checks only "Fill"; when TextCut
            // is true the cut radio is checked whatever the fill flag says.
            var radio = new System.Windows.Controls.RadioButton
            {
                Content = label,
                GroupName = "textmode",
                Margin = new Thickness(0, 4, 10, 2),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsChecked = _editor.TextCut == cut && (cut || _editor.TextFill == fill)
            };
            // A resource reference makes the text colour follow theme changes at run time.
            radio.SetResourceReference(Control.ForegroundProperty, "SN.Text");
            // The shared GroupName keeps the three radios mutually exclusive; `Refresh` redraws
            // after the mode changes.
            radio.Checked += (_, _) => { _editor.SetTextMode(cut, fill); Refresh(); };
            _textBar.Children.Add(radio);
        }
    }

    /// <summary>
    /// Puts each item in a wrapping row after detaching it from any earlier panel.
    /// </summary>
    private static UIElement Row(params UIElement[] items)
    {
        var row = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 1, 0, 1) };
        foreach (var item in items) row.Children.Add(Free(item));
        return row;
    }

    /// <summary>
    /// A WPF element can have only one parent, so adding one still held by another Panel would
    /// throw; detaching first lets shared fields be placed again. Parents that are not Panels are
    /// left alone.
    /// </summary>
    private static UIElement Free(UIElement e)
    {
        if (e is FrameworkElement f && f.Parent is System.Windows.Controls.Panel p) p.Children.Remove(e);
        return e;
    }


    /// <summary>
    /// Caption label vertically centred with a small gap before its control.
    /// </summary>
    private static TextBlock Lbl(string text) => new() { Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };

    /// <summary>
    /// Stacks the part, selection, dimensions and help cards in a 300-wide column inside a scroll
    /// viewer so they stay reachable in a short window.
    /// </summary>
    private UIElement BuildSidePanel()
    {
        var panel = new System.Windows.Controls.StackPanel { Width = 300, Margin = new Thickness(0, 4, 8, 8) };

        var part = new System.Windows.Controls.StackPanel();
        part.Children.Add(new TextBlock { Text = L.T("Název dílu") });
        part.Children.Add(_name);
        part.Children.Add(new TextBlock { Text = L.T("Počet kusů") });
        part.Children.Add(_quantity);
        part.Children.Add(_contours);
        part.Children.Add(_dof);
        // The caption depends on `EditsPart`; both captions run the same `SendToParts` handler.
        var sendButton = new Button { Content = EditsPart ? L.T("Uložit změny do dílu") : L.T("Odeslat do ALVOVIK"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 4, 0, 4) };
        var send = Theme.Accented(sendButton);
        ToolTipService.SetToolTip(send,
            L.T("Uzavřené obrysy přidat jako díly zakázky (vnější obrys a otvory, texty jako gravírování); kóty se neřežou. Okno zůstane otevřené."));
        send.Click += (_, _) => SendToParts();
        part.Children.Add(send);
        var toggle3d = new Button { Content = L.T("Přepnout 2D ↔ 3D"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 4) };
        ToolTipService.SetToolTip(toggle3d, L.T("Ruční ohyb přes čárkované čáry (perforaci): u každé čáry nahoru / dolů a úhel, síla plechu – program díl ohne ve 3D a ohlásí srážky"));
        toggle3d.Click += (_, _) =>
        {
            // The 3D view is shown when it does not exist yet or is hidden, so repeated clicks
            // alternate; `_toggle3d` is updated to match before switching.
            bool show3d = _view3d is null || _view3d.Visibility != Visibility.Visible;
            if (_toggle3d is not null) _toggle3d.IsChecked = show3d;
            Set3D(show3d);
        };
        part.Children.Add(toggle3d);
        panel.Children.Add(Theme.Card(L.T("Díl"), part));

        var selection = new System.Windows.Controls.StackPanel();
        selection.Children.Add(_selectionInfo);

        _dimPanel.Orientation = System.Windows.Controls.Orientation.Vertical;
        _dimValue.ToolTip = L.T("Číslo, výraz (300/2) nebo vzorec z jiných kót (=D1/2) – tvar se přizpůsobí");
        // The "Použít" button and Enter both apply the value through `ApplyDimensionValue`.
        _dimPanel.Children.Add(Row(Lbl(L.T("Hodnota kóty:")), _dimValue,
            SmallButton(L.T("Použít"), L.T("Změnit rozměr – tvar se přizpůsobí kótě (Enter)"), ApplyDimensionValue)));
        // A rename is committed by Enter and also when the field loses focus.
        _dimName.KeyDown += (_, k) => { if (k.Key != System.Windows.Input.Key.Enter) return; RenameSelectedDimension(); k.Handled = true; };
        _dimName.LostKeyboardFocus += (_, _) => RenameSelectedDimension();
        _dimPanel.Children.Add(Row(Lbl(L.T("Název:")), _dimName));
        _dimDriving.Click += (_, _) =>
        {
            // Only acts when exactly one item is selected and it is a dimension; the redraw runs
            // in every case.
            if (_editor.Selection.Count == 1 && _editor.Sketch.Find(_editor.Selection.First()) is SketchDimension dim)
                _message.Text = _editor.ToggleDriving(dim.Id) ?? "";
            Refresh();
        };
        _dimPanel.Children.Add(_dimDriving);
        selection.Children.Add(_dimPanel);
        selection.Children.Add(_props);
        panel.Children.Add(Theme.Card(L.T("Vybraný prvek"), selection));

        panel.Children.Add(Theme.Card(L.T("Kóty"), _variables));

        var help = Theme.Muted(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = L.T("Klik na ikonu nahoře = nástroj a jeho volby. Klik na kótu = přepsat rozměr, tvar se změní. Vybraný tvar: tažením za roh rámečku se zvětší / zmenší. Pravé tlačítko = nabídka voleb, Esc = šipka (konec kreslení). Kolečko myši = přiblížení, prostřední tlačítko = posun. Červené body = volné konce (obrys není uzavřený).")
        });
        panel.Children.Add(Theme.Card(L.T("Ovládání"), help));
        // The scroll bar appears only when the cards are taller than the window.
        return new System.Windows.Controls.ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    /// <summary>Číslo z políčka; nečíselné → 0 (= "nezadané").</summary>
    private static double N(System.Windows.Controls.TextBox box) =>
        double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : 0;

    /// <summary>
    /// The operation's bool result is ignored; the editor's error text, or an empty string, goes to
    /// the message line, and focus returns to the canvas so drawing keys work again.
    /// </summary>
    private void Do(Func<bool> op)
    {
        op();
        _message.Text = _editor.LastError ?? "";
        _canvas.Focus();
    }


    private void Corners(double size, bool chamfer)
    {
        // Message order is: editor error first, then a summary when any corners were skipped, else
        // cleared. Example: Done 3, Skipped 1 reports three changed corners and one skipped.
        var r = _editor.CornersOfSelection(size, chamfer);
        _message.Text = _editor.LastError ?? (r.Skipped > 0 ? L.T("Upraveno rohů: {0}, přeskočeno {1} (poloměr je pro ně příliš velký).", r.Done, r.Skipped) : "");
    }

    private void ApplyDimensionValue()
    {
        // Returns without change unless the single selected item is a dimension.
        if (_editor.Selection.Count != 1 || _editor.Sketch.Find(_editor.Selection.First()) is not SketchDimension dim) return;
        // The editor receives the raw text, so expressions and formulas are passed through
        // unparsed here; a null result clears the message.
        _message.Text = _editor.SetDimensionText(dim.Id, _dimValue.Text) ?? "";
        _canvas.Focus();
    }

    /// <summary>Standardní tvar – dialog s rozměry a vložení do výkresu; tvar je naparametrizovaný (jde dál upravit kótami).</summary>
    private void InsertStandardShape()
    {
        // Owner makes the dialog modal over this window; cancelling, or a dialog with no result,
        // inserts nothing.
        var dialog = new StandardPartDialog(_units, 1, L.T("Vložit do výkresu")) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } part) return;
        // nový tvar se vloží za pravý okraj stávajícího s 30mm mezerou
        var at = _editor.Sketch.Bounds is { } b ? new Point2D(b.Max.X + 30, b.Min.Y) : new Point2D(0, 0);
        // Geometry, pitch-circle variables with their links, and overall dimensions are built
        // first and then inserted in one call.
        var raw = SketchDriving.FromGeometry(part.Geometry, at, true);
        var (vars, links) = SketchDriving.PitchCircles(raw, 15);
        var dims = SketchDriving.OverallDimensions(raw, 15).Concat(vars).ToList();
        _editor.Insert(raw.Concat(dims).ToList(), links);
        // jméno do pole, nástroj výběr a rovnou vybraný celý vložený tvar (i s kótami)
        if (_editor.Sketch.Entities.Count == raw.Count + dims.Count) _name.Text = part.Name;
        SetTool(SketchTool.Select);
        // The newly inserted entities are found by taking the last `raw.Count + dims.Count`
        // entries of the sketch.
        foreach (var e in _editor.Sketch.Entities.TakeLast(raw.Count + dims.Count)) _editor.Selection.Add(e.Id);
        _canvas.ZoomExtents();
        Refresh();
    }
}
