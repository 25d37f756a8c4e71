/*
 * Builds the option panels shown for the sketch window's tools and commands. Each method assembles
 * WPF controls through shared helpers (Rows, Row, Field, Option, Hint, SmallButton), and their
 * values and callbacks read and write settings on the shared _editor. Typed values go straight
 * into editor properties through setter lambdas, many of them clamped. Command buttons read their
 * input fields at click time and mostly run the editor operation through Do. The wand panel counts
 * vertices on a background task and hands the result back through the Dispatcher, and the
 * relations panel refills the shared _relateButtons dictionary on every rebuild.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Dxf.Sketching;

namespace PelmeTix.App {
  public sealed partial class SketchWindow : Window {
    /// <summary>
    /// Maps the active tool to its panel. Ellipse and any tool not listed return null, so the
    /// caller must accept null as "no options". The setters clamp what is typed. Polygon sides
    /// round and then clamp to 3..360, so 2.6 becomes 3 and 500 becomes 360. Math.Round rounds
    /// halves to even, so 4.5 becomes 4. Star inner radius is shown as a percentage and stored as a
    /// ratio: 40 is stored as 0.4, and 99 clamps to 0.95. The fillet and chamfer buttons read the
    /// current radius or size when clicked, and the boolean passed to Corners picks chamfer (true)
    /// or fillet (false).
    /// </summary>
    private UIElement? ToolOptions(PelmeTix.Editor.Sketching.SketchTool tool) => tool switch {
      // Zamykání prvku v průběhu kreslení – prázdné pole = volně, číslo = zamčeno.
      PelmeTix.Editor.Sketching.SketchTool.Line => Rows(
        Field(L.T("Délka"), LockValue(_editor.LockLength, v => _editor.LockLength = v)),
        Field(L.T("Úhel °"), LockValue(_editor.LockAngle, v => _editor.LockAngle = v)),
        Option(L.T("Navazující oblouk (A / L)"), _editor.LineArcMode, v => _editor.LineArcMode = v),
        Hint(L.T("Prázdné pole = volně, číslo = zamčeno. Body kliknutím nebo číslem v Zadání (x,y · @dx,dy · @délka<úhel); U uzavře."))),
      // Perforace v zadání: délka čárky, mezera, otevřené / zavřené konce.
      PelmeTix.Editor.Sketching.SketchTool.Perforation => Rows(
        Field(L.T("Délka čárky"), LiveValue(_editor.PerforationDash, v => _editor.PerforationDash = System.Math.Max(0.1, v), 0.1)),
        Field(L.T("Mezera"), LiveValue(_editor.PerforationGap, v => _editor.PerforationGap = System.Math.Max(0.1, v), 0.1)),
        Option(L.T("Začít i skončit mezerou (můstek u okraje)"), _editor.PerforationGapAtEnds,
          (bool v) => _editor.PerforationGapAtEnds = v),
        Hint(L.T("Klikněte na začátek a konec čáry (třeba od okraje k okraji dílu). Čárky se vyřežou, mezery drží díl pohromadě. Úsečku změníte na perforaci i v panelu Vybraný prvek."))),
      PelmeTix.Editor.Sketching.SketchTool.Rectangle => Rows(
        Field(L.T("Šířka"), LockValue(_editor.LockWidth, v => _editor.LockWidth = v)),
        Field(L.T("Výška"), LockValue(_editor.LockHeight, v => _editor.LockHeight = v)),
        Field(L.T("Zaoblení R"), LiveValue(_editor.CornerRadius, v => _editor.CornerRadius = v, 0)),
        Option(L.T("Od středu"), _editor.RectangleFromCenter, v => _editor.RectangleFromCenter = v)),
      PelmeTix.Editor.Sketching.SketchTool.Circle => Rows(
        Field(L.T("Průměr"), LockValue(_editor.LockDiameter, v => _editor.LockDiameter = v)),
        Option(L.T("Třemi body"), _editor.CircleByThreePoints, v => _editor.CircleByThreePoints = v)),
      PelmeTix.Editor.Sketching.SketchTool.Arc => Rows(
        Option(L.T("Středem (střed, začátek, konec)"), _editor.ArcByCenter, v => _editor.ArcByCenter = v)),
      PelmeTix.Editor.Sketching.SketchTool.Polygon => Rows(
        Field(L.T("Počet stran"), LiveValue(_editor.PolygonSides, v => _editor.PolygonSides = System.Math.Clamp((int)System.Math.Round(v), 3, 360), 3))),
      PelmeTix.Editor.Sketching.SketchTool.Slot => Rows(
        Field(L.T("Šířka"), LiveValue(_editor.SlotWidth, v => _editor.SlotWidth = System.Math.Max(0.01, v), 0.01))),
      PelmeTix.Editor.Sketching.SketchTool.Star => Rows(
        Field(L.T("Cípy"), LiveValue(_editor.StarPoints, v => _editor.StarPoints = System.Math.Clamp((int)System.Math.Round(v), 3, 100), 3)),
        Field(L.T("Vnitřní poloměr %"), LiveValue(_editor.StarInnerRatio * 100, v => _editor.StarInnerRatio = System.Math.Clamp(v / 100, 0.05, 0.95), 0))),
      PelmeTix.Editor.Sketching.SketchTool.Ellipse => null,
      PelmeTix.Editor.Sketching.SketchTool.Fillet => Rows(
        Field(L.T("Poloměr"), LiveValue(_editor.FilletRadius, v => _editor.FilletRadius = System.Math.Max(0.01, v), 0.01)),
        Hint(L.T("Klikněte na roh mezi dvěma úsečkami.")),
        SmallButton(L.T("Zaoblit všechny rohy výběru"), L.T("Zaoblit všechny rohy mezi vybranými úsečkami"), () => Corners(_editor.FilletRadius, false))),
      PelmeTix.Editor.Sketching.SketchTool.Chamfer => Rows(
        Field(L.T("Velikost"), LiveValue(_editor.ChamferSize, v => _editor.ChamferSize = System.Math.Max(0.01, v), 0.01)),
        Hint(L.T("Klikněte na roh mezi dvěma úsečkami.")),
        SmallButton(L.T("Srazit všechny rohy výběru"), L.T("Srazit všechny rohy mezi vybranými úsečkami"), () => Corners(_editor.ChamferSize, true))),
      PelmeTix.Editor.Sketching.SketchTool.SmartDimension => Rows(
        Field(L.T("Orientace"), _orientation),
        Hint(L.T("Po umístění kóty rovnou napište rozměr a Enter – tvar se změní."))),
      PelmeTix.Editor.Sketching.SketchTool.DimensionOrdinate => Rows(
        SmallButton(L.T("Souřadnice auto"), L.T("Souřadnicové kóty X a Y od levého dolního rohu pro rohy obrysu a středy otvorů – výběr, nebo celý výkres"),
          () => Note(L.T("Přidáno kót: {0}.", _editor.AutoOrdinateDimensions(12))))),
      PelmeTix.Editor.Sketching.SketchTool.Measure => Rows(
        SmallButton(L.T("Změřit plochu"), L.T("Plocha a obvod (délka řezu) uzavřených obrysů výběru, bez výběru celého výkresu"),
          () => _editor.MeasureSelection()),
        SmallButton(L.T("Hledání cíle…"), L.T("Najde hodnotu řídicí kóty pro zadanou plochu dílu, délku řezu nebo hodnotu jiné kóty"),
          () => new GoalSeekDialog(_editor, Refresh) { Owner = this }.ShowDialog())),
      _ => null,
    };

    /// <summary>
    /// Move and Copy both read the same X and Y fields through N at click time, so the offset is
    /// whatever is typed at that moment. The copy flag decides whether the selection itself moves
    /// or a shifted duplicate is added. The clipboard buttons reuse the window's CopySelection and
    /// Paste handlers rather than the editor call.
    /// </summary>
    private UIElement MoveOptions() => Rows(
      Field("X", _dx), Field("Y", _dy),
      Row(
        SmallButton(L.T("Posunout"), L.T("Posunout výběr o X, Y"), () => Do(() => _editor.MoveSelection(new PelmeTix.Geometry.Point2D(N(_dx), N(_dy)), copy: false))),
        SmallButton(L.T("Kopírovat"), L.T("Kopie výběru posunutá o X, Y"), () => Do(() => _editor.MoveSelection(new PelmeTix.Geometry.Point2D(N(_dx), N(_dy)), copy: true)))),
      Row(
        SmallButton(L.T("Kopírovat (Ctrl+C)"), L.T("Kopírovat výběr do schránky kreslení"), CopySelection),
        SmallButton(L.T("Vložit (Ctrl+V)"), L.T("Vložit ze schránky (posunuto o 10 mm)"), Paste))
    );
    /// <summary>
    /// The angle field is read only when the button is clicked, and the value is handed to
    /// RotateSelection in degrees as typed.
    /// </summary>
    private UIElement RotateOptions() => Rows(
      Field(L.T("Úhel °"), _angle),
      SmallButton(L.T("Otočit"), L.T("Otočit výběr kolem jeho středu"), () => Do(() => _editor.RotateSelection(N(_angle)))));
    /// <summary>
    /// The first two buttons mirror at once, with vertical: true meaning left–right. The other two
    /// only start an axis-picking mode through BeginMirrorAxis, and the actual mirror happens after
    /// the user clicks an axis line on the canvas. With copy: true, the result is a linked copy.
    /// </summary>
    private UIElement MirrorOptions() => Rows(
      Row(
        SmallButton(L.T("Vlevo ↔ vpravo"), L.T("Zrcadlit vlevo ↔ vpravo"), () => Do(() => _editor.MirrorSelection(vertical: true))),
        SmallButton(L.T("Nahoru ↕ dolů"), L.T("Zrcadlit nahoru ↕ dolů"), () => Do(() => _editor.MirrorSelection(vertical: false)))),
      Row(
        SmallButton(L.T("Podle čáry"), L.T("Zrcadlit výběr podle úsečky (pak klikněte na osu)"), () => Do(() => _editor.BeginMirrorAxis(copy: false))),
        SmallButton(L.T("Kopie s vazbou"), L.T("Zrcadlená kopie podle úsečky svázaná vazbou Symetricky – změna originálu změní i kopii (pak klikněte na osu)"), () => Do(() => _editor.BeginMirrorAxis(copy: true))))
    );
    /// <summary>
    /// The field holds a percentage that is divided by 100 before scaling. For example, 150 gives a
    /// factor of 1.5 and 50 gives 0.5.
    /// </summary>
    private UIElement ScaleOptions() => Rows(
      Field(L.T("Měřítko %"), _scale),
      SmallButton(L.T("Změnit"), L.T("Zvětšit / zmenšit výběr kolem jeho středu"), () => Do(() => _editor.ScaleSelection(N(_scale) / 100))));

    /// <summary>
    /// Fills a width × height area with copies of the selection, passing the single gap field as
    /// both the horizontal and the vertical spacing. A count of zero leaves an explanatory message.
    /// A positive count clears that message and reports the number instead. This path does not go
    /// through Do, and keyboard focus returns to the canvas either way.
    /// </summary>
    private void FillArea() {
      int n = _editor.ArrayFillSelection(N(_fillW), N(_fillH), N(_fillGap), N(_fillGap));
      _message.Text = n > 0 ? "" : L.T("Do oblasti se výběr nevejde – zvětšete oblast nebo zmenšete mezeru.");
      if (n > 0) Note(L.T("Kopií v oblasti: {0}.", n));
      _canvas.Focus();
    }

    /// <summary>
    /// The column, row and polar counts are read as doubles and cast with (int), which truncates
    /// toward zero, so 3.9 columns becomes 3. The grid uses separate X and Y pitches. The fill row
    /// computes its own column and row counts in FillArea. The polar array spaces copies around the
    /// typed centre point.
    /// </summary>
    private UIElement ArrayOptions() => Rows(
      Row(Lbl(L.T("Pole")), _cols, Lbl("×"), _rows),
      Row(Lbl(L.T("rozteč")), _pitchX, _pitchY),
      SmallButton(L.T("Vytvořit pole"), L.T("Sloupce × řady kopií s roztečí X, Y"),
        () => Do(() => _editor.ArrayGridSelection((int)N(_cols), (int)N(_rows), N(_pitchX), N(_pitchY)))),
      Row(Lbl(L.T("Vyplnit oblast")), _fillW, Lbl("×"), _fillH, Lbl(L.T("mezera")), _fillGap),
      SmallButton(L.T("Vyplnit oblast kopiemi"),
        L.T("Vyplní oblast š × v kopiemi výběru s danou mezerou mezi nimi (počet sloupců a řad se spočítá sám)"),
        FillArea),
      Row(Lbl(L.T("Kruhové pole")), _polarCount, Lbl(L.T("střed")), _polarX, _polarY),
      SmallButton(L.T("Vytvořit kruhové pole"), L.T("Kopie rovnoměrně kolem středu X, Y (např. otvory příruby)"),
        () => Do(() => _editor.ArrayPolarSelection(new PelmeTix.Geometry.Point2D(N(_polarX), N(_polarY)), (int)N(_polarCount))))
    );

    // Tolerance zjednodušení v rozměrech výkresu – 0,02 vlevo, každých 37 kroků
    // posuvníku desetkrát větší.
    private static double WandTolerance(double level) => 0.02 * System.Math.Pow(10, level / 37);

    /// <summary>
    /// Maps the 0–100 slider through WandTolerance: level 0 gives 0.02, 37 gives 0.2, 74 gives 2,
    /// and 100 gives about 10.1. Refresh first asks the editor for the vertex count synchronously.
    /// A non-negative result is shown at once. A negative result shows a working message and runs
    /// the same count on the thread pool. The continuation is marshalled to the UI thread with
    /// Dispatcher.BeginInvoke, because the label may only be touched there. It drops the result if
    /// the slider value and the stored level differ by then.
    /// </summary>
    private UIElement WandOptions() {
      var label = new TextBlock { Margin = new Thickness(0, 0, 0, 2) };
      var result = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
      var slider = new Slider { Minimum = 0, Maximum = 100, Value = _wandLevel, Width = 240 };
      TraceImageDialog.WheelControls(slider);
      bool applied = false;
      void Refresh() {
        double tol = WandTolerance(_wandLevel);
        int vertexCount = _editor.LineSimplifyVertexCount(tol);
        label.Text = L.T("Tolerance: {0}", tol.ToString("0.##")) + (vertexCount >= 0
          ? $" · {L.T("z 360 bodů zbude {0}:", vertexCount)}"
          : $" · {L.T("obrys se zjednoduší do najdení nejlepšího tvaru při této toleranci")}");
        if (vertexCount >= 0) { applied = true; return; }
        label.Text = L.T("Tolerance: {0}", tol.ToString("0.##")) + $" · {L.T("zpracování obrysu…")}";
        applied = false;
        var countTask = System.Threading.Tasks.Task.Run(() => _editor.LineSimplifyVertexCount(tol));
        countTask.ContinueWith(_ => Dispatcher.BeginInvoke(new System.Action(() => {
          if (slider.Value != _wandLevel) return;     // Mezitím sliderem odjel dál – tento obrys už neplatí.
          int n = countTask.Result; double currentTol = WandTolerance(_wandLevel);
          label.Text = L.T("Tolerance: {0}", currentTol.ToString("0.##")) + $" · {L.T("z 360 bodů zbude {0}:", n)}";
          applied = true;
        })));
      }
      // Fills the label once before the panel is shown, so the tolerance text appears without
      // waiting for the first slider move.
      Refresh();
      // Stores the new level before calling Refresh, because Refresh and its continuation read
      // _wandLevel rather than the slider.
      slider.ValueChanged += (_, _) => { _wandLevel = slider.Value; Refresh(); };
      return Rows(label, slider, SmallButton(L.T("Zjednodušit"), L.T("Kostrbatý tvar překreslí co nejmenším počtem úseček a oblouků (bez výběru celý výkres)"), () => {
        // The button takes the tolerance from the stored level, not from any label text. It
        // therefore applies even while a background count is still pending. A result of 0 clears
        // the message instead of reporting zero lines. The wand leaves the outline it drew selected,
        // so the selection counts its lines.
        int n = _editor.MagicWand(WandTolerance(_wandLevel)) is null ? 0 : _editor.Selection.Count;
        result.Text = n == 0 ? "" : L.T("Čar na obrysu je teď {0}.", n);
      }), result);
    }

    /// <summary>
    /// Both buttons take the absolute value of the distance and apply their own sign. Typing -3 and
    /// pressing the outward button offsets by +3, while the inward button offsets by -3.
    /// </summary>
    private UIElement OffsetOptions() => Rows(
      Field(L.T("Vzdálenost"), _offset),
      Row(
        SmallButton(L.T("Ven"), L.T("Ekvidistanta vybraných uzavřených tvarů ven (nový obrys)"), () => Do(() => _editor.OffsetSelection(System.Math.Abs(N(_offset))))),
        SmallButton(L.T("Dovnitř"), L.T("Ekvidistanta vybraných uzavřených tvarů dovnitř (nový obrys)"), () => Do(() => _editor.OffsetSelection(-System.Math.Abs(N(_offset))))))
    );
    /// <summary>
    /// Each button picks one SketchBoolean mode for the selected closed shapes. For Difference, the
    /// button's tooltip text states that the largest selected shape is the one the others are
    /// subtracted from.
    /// </summary>
    private UIElement BooleanOptions() => Rows(
      Row(
        SmallButton(L.T("Sloučit"), L.T("Sloučit (svařit) vybrané uzavřené tvary do jednoho obrysu"), () => Do(() => _editor.BooleanSelection(SketchBoolean.Union))),
        SmallButton(L.T("Odečíst"), L.T("Od největšího vybraného tvaru odečíst ostatní"), () => Do(() => _editor.BooleanSelection(SketchBoolean.Difference))),
        SmallButton(L.T("Průnik"), L.T("Ponechat jen společnou část vybraných tvarů"), () => Do(() => _editor.BooleanSelection(SketchBoolean.Intersection))))
    );
    /// <summary>
    /// Six buttons, each passing one SketchAlign value to AlignSelection through Do. The glyph is
    /// the visible label and the tooltip carries the text.
    /// </summary>
    private UIElement AlignOptions() => Rows(
      Row(
        SmallButton("⇤", L.T("Zarovnat vlevo"), () => Do(() => _editor.AlignSelection(SketchAlign.Left))),
        SmallButton("↔", L.T("Zarovnat na střed vodorovně"), () => Do(() => _editor.AlignSelection(SketchAlign.CenterHorizontal))),
        SmallButton("⇥", L.T("Zarovnat vpravo"), () => Do(() => _editor.AlignSelection(SketchAlign.Right))),
        SmallButton("⤒", L.T("Zarovnat nahoru"), () => Do(() => _editor.AlignSelection(SketchAlign.Top))),
        SmallButton("↕", L.T("Zarovnat na střed svisle"), () => Do(() => _editor.AlignSelection(SketchAlign.CenterVertical))),
        SmallButton("⤓", L.T("Zarovnat dolů"), () => Do(() => _editor.AlignSelection(SketchAlign.Bottom))))
    );
    // Vazby výkresu v mřížce ikon: vyberte vazbu a klikněte na prvky – první
    // zůstane, další se přizpůsobí.
    private UIElement RelationOptions() {
      // MaxWidth makes the panel wrap the fixed-size glyph buttons into rows, which gives the icon
      // grid.
      var glyphs = new WrapPanel { MaxWidth = 240 };
      // The panel is rebuilt on each call, so the dictionary is emptied first. Otherwise it would
      // keep buttons from an earlier build that are no longer on screen.
      _relateButtons.Clear();
      // One glyph button per relation: a click picks the relation and switches to the Relate tool.
      void Rel(ConstraintKind kind, string tip) {
        // A button starts checked only when the Relate tool is active and its kind is the editor's
        // current RelateKind. Every other button starts unchecked.
        var button = new System.Windows.Controls.Primitives.ToggleButton {
          Content = new SketchConstraint(kind).Glyph, Width = 34, Height = 30, FontWeight = FontWeights.SemiBold,
          Style = _iconToggleStyle, ToolTip = tip,
          IsChecked = _editor.Tool == PelmeTix.Editor.Sketching.SketchTool.Relate && _editor.RelateKind == kind };
        // RelateKind is assigned before SetTool, so the chosen kind is already in place when the
        // tool switches to Relate.
        button.Click += (_, _) => { _editor.RelateKind = kind; SetTool(PelmeTix.Editor.Sketching.SketchTool.Relate); };
        // The indexer overwrites any earlier entry for the same kind instead of throwing, so each
        // kind maps to the latest button.
        _relateButtons[kind] = button;
        glyphs.Children.Add(button);
      }
      // The order of these twelve calls is the order of the glyphs in the wrap panel.
      Rel(ConstraintKind.Coincident, L.T("Spojit: bod a bod (konce se spojí), bod a čára (bod na čáře), bod a střed úsečky"));
      Rel(ConstraintKind.Concentric, L.T("Soustředně: dva kruhy / oblouky se společným středem"));
      Rel(ConstraintKind.Horizontal, L.T("Vodorovně: úsečka, nebo dva body ve vodorovné přímce"));
      Rel(ConstraintKind.Vertical, L.T("Svisle: úsečka, nebo dva body ve svislé přímce"));
      Rel(ConstraintKind.Collinear, L.T("Kolineárně: dvě úsečky v jedné přímce"));
      Rel(ConstraintKind.Parallel, L.T("Rovnoběžně: druhá úsečka se natočí rovnoběžně s první"));
      Rel(ConstraintKind.Perpendicular, L.T("Kolmo: druhá úsečka se natočí kolmo k první"));
      Rel(ConstraintKind.Tangent, L.T("Tečně: úsečka a kruh / oblouk, nebo dva kruhy / oblouky"));
      Rel(ConstraintKind.Equal, L.T("Shodně: stejná délka úseček nebo stejný poloměr"));
      Rel(ConstraintKind.Symmetric, L.T("Symetricky: dva body souměrně podle osy (úsečka, třeba konstrukční)"));
      Rel(ConstraintKind.Fix, L.T("Zámek: prvek se nepohne"));
      Rel(ConstraintKind.Midpoint, L.T("Střed: bod do středu úsečky nebo oblouku (bod, pak úsečka)"));
      var show = new CheckBox { Content = L.T("Zobrazit vazby"), IsChecked = _editor.ShowRelations,
        Margin = new Thickness(0, 4, 0, 2), ToolTip = L.T("Značky vazeb u prvků (H, V, ∥, ⊥, T, =…) – vybraná značka jde smazat") };
      // IsChecked is a nullable bool, so comparing with true treats the indeterminate state as
      // off. The canvas is invalidated so relation markers appear or vanish immediately.
      show.Click += (_, _) => { _editor.ShowRelations = show.IsChecked == true; _canvas.InvalidateVisual(); };
      // The two relation buttons give Do a lambda that reports whether the editor's returned count
      // was positive, meaning whether any relation was added or removed.
      return Rows(glyphs,
        Hint(L.T("Vyberte vazbu a klikněte na prvky – první zůstane, přizpůsobí se další.")),
        Row(SmallButton(L.T("Asistent vazeb"), L.T("Doplní vazby, které v geometrii platí (spojení, vodorovně / svisle, tečně, bod na čáře) – výběr, nebo celý výkres"), () => Do(() => _editor.AssistRelations() > 0)),
            SmallButton(L.T("Smazat vazby"), L.T("Smaže vazby vybraných prvků (bez výběru všechny)"), () => Do(() => _editor.RemoveRelations() > 0))),
        show);
    }

    // Panel Soubor – uložit / otevřít DXF a výkres, vložení a trasování obrázku.
    private UIElement FileOptions() {
      // Rows are gathered in a list because the 3D buttons are added only conditionally.
      var rows = new List<UIElement>();
      // Projekt (.telrovik3d) / STL / JPEG jen při zobrazeném 3D pohledu.
      if (_view3d is { Visibility: Visibility.Visible } v3)
        rows.Add(SmallButton(L.T("Uložit 3D projekt…"), L.T("Uloží plech, všechny vrstvy a nastavení do souboru .telrovik3d – později jde otevřít a dál upravovat"), () => { CloseFlyout(); v3.SaveProject(); }));
      // Each button repeats the same visibility pattern with its own variable, so the four 3D
      // buttons appear together or not at all. Every handler closes the flyout before starting the
      // file action.
      if (_view3d is { Visibility: Visibility.Visible } v3b)
        rows.Add(SmallButton(L.T("Otevřít 3D projekt…"), L.T("Otevře uložený 3D projekt (.telrovik3d)"), () => { CloseFlyout(); v3b.OpenProject(); }));
      if (_view3d is { Visibility: Visibility.Visible } v3c)
        rows.Add(SmallButton(L.T("Uložit 3D model (STL)…"), L.T("Uloží 3D model do souboru STL (3D tisk, jiné programy)"), () => { CloseFlyout(); v3c.SaveStl(); }));
      if (_view3d is { Visibility: Visibility.Visible } v3d)
        rows.Add(SmallButton(L.T("Uložit obrázek (JPEG)…"), L.T("Uloží aktuální 3D pohled jako obrázek JPEG"), () => { CloseFlyout(); v3d.SaveJpeg(); }));
      // The 2D file buttons are always appended after any 3D ones, so they also appear when no 3D
      // view is visible.
      rows.AddRange(FileOptions2D());
      return Rows(rows.ToArray());
    }

    // Tlačítka pro 2D výkres (Kreslení).
    private UIElement[] FileOptions2D() => [
      SmallButton(L.T("Uložit výkres…"), L.T("Uložit výkres jako DXF (včetně kót a vazeb), SVG nebo projekt LightBurn"), () => { CloseFlyout(); SaveDrawing(); }),
      SmallButton(L.T("Otevřít DXF…"), L.T("Načíst DXF do kreslení (úsečky, oblouky, kruhy, lomené čáry, texty, kóty)"), () => { CloseFlyout(); OpenDxf(); }),
      SmallButton(L.T("Vložit DXF / SVG…"), L.T("Přidat tvary z jiného výkresu DXF nebo SVG do současného (vedle)"), () => { CloseFlyout(); InsertFile(); }),
      SmallButton(L.T("Trasovat obrázek…"), L.T("Převést obrázek JPG, PNG, BMP, GIF, TIFF nebo WebP na obrysy (potom lze uložit jako DXF)"), () => { CloseFlyout(); TraceImage(); }),
      SmallButton(L.T("Nový výkres"), L.T("Smazat vše a začít znovu"), () => { CloseFlyout(); NewSketch(); }),
    ];

    // Předvolby – uloží se pro příště.
    private UIElement SettingsOptions() {
      CheckBox? construction = null;       // vyplněn níže, handler ho čte až po kliku
      var names = new CheckBox { Content = L.T("Názvy kót (D1 = 100)"), IsChecked = _canvas.ShowDimensionNames,
        Margin = new Thickness(0, 4, 0, 2), ToolTip = L.T("U kót zobrazit název a vzorec") };
      // This checkbox writes only the canvas display flag, not an editor setting.
      names.Click += (_, _) => _canvas.ShowDimensionNames = names.IsChecked == true;
      construction = new CheckBox { Content = L.T("Kreslit konstrukční čáry"), IsChecked = _editor.ConstructionMode,
        Margin = new Thickness(0, 4, 0, 2), ToolTip = L.T("Kreslit konstrukční (pomocné) čáry – neřežou se, slouží pro vazby a kóty") };
      // The handler reads the checkbox through the captured construction variable, which is
      // already assigned by the time a click can happen.
      construction.Click += (_, _) => _editor.ConstructionMode = construction.IsChecked == true;
      // A heading that separates the toggles above it from the stored preference fields below it.
      var preferencesTitle = new TextBlock { Text = L.T("Předvolby (uloží se pro příště)"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) };
      // The slot, perforation, fillet and chamfer fields repeat the ones in the tool panels. They
      // write the same editor properties with the same lower bounds (0.01 or 0.1), so a change
      // made in either place shows in the other. Line and dimension widths are in pixels and have
      // no clamp here.
      return Rows(_snap, _ortho, _intelli, construction, names, Field(L.T("Úhly:"), _polar),
        SmallButton(L.T("Konstrukční ↔ řezná"), L.T("Vybrané čáry přepne na konstrukční (neřežou se) nebo zpět"), () => Do(() => _editor.ToggleConstruction())),
        preferencesTitle,
        Field(L.T("Šířka čáry (px)"), LiveValue(_editor.LineWidth, v => _editor.LineWidth = v, 0.25)),
        Field(L.T("Šířka kót (px)"), LiveValue(_editor.DimensionWidth, v => _editor.DimensionWidth = v, 0.25)),
        Field(L.T("Drážka – šířka"), LiveValue(_editor.SlotWidth, v => _editor.SlotWidth = System.Math.Max(0.01, v), 0.01)),
        Field(L.T("Perforace – čárka"), LiveValue(_editor.PerforationDash, v => _editor.PerforationDash = System.Math.Max(0.1, v), 0.1)),
        Field(L.T("Perforace – mezera"), LiveValue(_editor.PerforationGap, v => _editor.PerforationGap = System.Math.Max(0.1, v), 0.1)),
        // Má-li úsečka perforaci: začíná / končí mezerou (můstek u okraje).
        Option(L.T("Perforace začíná a končí mezerou"), _editor.PerforationGapAtEnds, v => _editor.PerforationGapAtEnds = v),
        Field(L.T("Zaoblení – poloměr"), LiveValue(_editor.FilletRadius, v => _editor.FilletRadius = System.Math.Max(0.01, v), 0.01)),
        Field(L.T("Sražení – velikost"), LiveValue(_editor.ChamferSize, v => _editor.ChamferSize = System.Math.Max(0.01, v), 0.01)),
        Hint(L.T("Barvy: klik na barvu a volba Čára / Výplň (jako vrstva Line / Fill v LightBurnu) – platí pro všechny čáry barvy, značka V na vzorníku = výplň, volba se pamatuje.")));
    }
  }
}
