/*
 * Builds a WPF control that shows a part in a 3D viewport, with overlay panels stacked over it in
 * one root grid: a scrollable settings panel, a toolbar of camera and display buttons, a prompt
 * bar, a summary bar and a status bar. Fields get their starting values first, then the settings
 * controls are built, then the scene and toolbar; FillRows and Recompute run last, once every
 * control exists. The optional editor sets the mode: with an editor, layer and mode controls
 * appear, and editor hooks and window key handlers are attached on Loaded and removed on Unloaded;
 * without one, the settings panel opens by default and offers save buttons. The mouse wheel zooms
 * toward the point under the cursor, or with Ctrl changes an extrusion height. Two dispatcher
 * timers defer work: one calls CommitState on each tick, and the other runs a single delayed
 * rebuild from the editor's sketch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// A null geometry leaves _hasPart false and substitutes a 1 × 1 rectangle, so _geometry is
    /// never null. A thicknessMm of zero or less keeps the current _lastThickness. With a null
    /// editor the control runs without editing: no layer, ortho or mode controls, and no prompt or
    /// summary bars.
    /// </summary>
    public Part3DView(PartGeometry geometry, double thicknessMm = 0d, SketchEditor editor = null, Point2D origin = default, Action sketchChanged = null)
    {
        // Overlays that draw lines over the viewport are not hit-testable, so mouse input passes
        // through them to the viewport host.
        _staticOverlay = new PolyOverlay { IsHitTestVisible = false };
        _liveOverlay = new PolyOverlay { IsHitTestVisible = false };
        // Each sink carries its own pen: the two blue ones differ only in width (1.7 and 1.4), the
        // picked ones are orange and wider, and the live and both axis pens pass true as the last
        // MakePen argument.
        _sinkNormal = new PolySink { Pen = MakePen(Color.FromRgb(11, 61, 145), 1.7, false) };
        _sinkOther = new PolySink { Pen = MakePen(Color.FromRgb(11, 61, 145), 1.4, false) };
        _sinkPicked = new PolySink { Pen = MakePen(Color.FromRgb(232, 120, 12), 2d, false) };
        _sinkLive = new PolySink { Pen = MakePen(Color.FromRgb(217, 95, 0), 1.4, true) };
        _sinkLivePicked = new PolySink { Pen = MakePen(Color.FromRgb(232, 120, 12), 2.4, false) };
        _sinkAxisX = new PolySink { Pen = MakePen(Color.FromRgb(208, 43, 43), 1d, true) };
        _sinkAxisY = new PolySink { Pen = MakePen(Color.FromRgb(30, 158, 60), 1d, true) };
        _solids = new List<SolidLayer>();
        _solidVisual = new ModelVisual3D();
        // This head light points along -Z; it is stored in a field so UpdateCamera can turn it with
        // the camera.
        _headLight = new DirectionalLight(Color.FromRgb(88, 88, 88), new Vector3D(0d, 0d, -1d));
        _shaded = new List<(GeometryModel3D, Color, bool)>();
        _shine = new List<(MeshGeometry3D, float[], float[], bool)>();
        _layerPanel = new StackPanel();
        // The hover face starts at -1, the same value the face-mode toggle resets it to.
        _hoverFace = -1;
        _sketchLayer = new Canvas { IsHitTestVisible = false };
        _overlay3D = new Viewport3D { IsHitTestVisible = false, ClipToBounds = true };
        _staticVisual = new ModelVisual3D();
        _liveVisual = new ModelVisual3D();
        _showDims = true;
        _showEdges = true;
        _edgeVisual = new ModelVisual3D();
        _bsScale0 = 100d;
        _pillLayer = new Canvas();
        _autoTopFor = -1;
        _promptText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 520d, FontSize = 12d };
        _summaryText = new TextBlock { FontSize = 12d, HorizontalAlignment = HorizontalAlignment.Center };
        // The wheel handler compares _distance with this value and calls RefreshGrid when they
        // differ by more than 10 %; at 1 against a starting distance of 300, the first zoom step
        // refreshes the grid unless the value is updated before then.
        _gridDistance = 1d;
        // Its Tick handler stops the timer before doing anything, so each Start produces exactly
        // one rebuild 250 ms later, and repeated starts within that window collapse into one.
        _rebuildTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _labels = new Canvas { IsHitTestVisible = true };
        _thickness = PlainBox(70d);
        _engrave = PlainBox(70d);
        _radius = PlainBox(70d);
        _kfactor = PlainBox(70d);
        _unfold = new CheckBox();
        _flangeInset = PlainBox(52d);
        _keepOuter = new CheckBox { IsChecked = true };
        _legOuter = new List<double>();
        _bendR = new List<TextBox>();
        _bendOrder = new List<TextBox>();
        _pendingBends = new List<(Point2D, string, string)>();
        _vcb = "";
        _measure = new List<Vector3>();
        _measureFlat = new List<Point2D?>();
        _rows = new StackPanel();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 8d, 0d, 0d), MaxWidth = 262d };
        _view = new Viewport3D { ClipToBounds = true };
        _model = new ModelVisual3D();
        _grid = new ModelVisual3D();
        // The far plane of 1e6 matches the upper clamp that wheel zoom applies to _distance.
        _camera = new PerspectiveCamera { FieldOfView = 40d, NearPlaneDistance = 0.5, FarPlaneDistance = 1e6 };
        _settings = new List<(ComboBox, TextBox)>();
        _hints = new List<TextBlock>();
        _plan = new Canvas
        {
            Width = 320d,
            Height = 220d,
            ClipToBounds = true,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        // Empty arrays, not null, so code that loops over bend lines and numbers needs no null
        // checks before the first rebuild.
        _lines = Array.Empty<HandBendLine>();
        _bendNo = Array.Empty<int>();
        _airPts = new List<Vector3>();
        _airU = Vector3.UnitX;
        _selected = -1;
        _planScale = 1d;
        // Azimuth and elevation of 35° match the isometric toolbar button, so the first view
        // equals pressing it.
        _azimuth = 35d;
        _elevation = 35d;
        _distance = 300d;
        _size = 100d;
        _owner = new Dictionary<Guid, int>();
        _wallGuide = new HashSet<Guid>();
        _patternCopies2D = new HashSet<Guid>();
        _planGuides = new Dictionary<int, (List<Guid>, double)>();
        _pickTris = new List<(Vector3, Vector3, Vector3, int)>();
        _cubeCamera = new PerspectiveCamera { FieldOfView = 28d };
        _cubeFaces = new Dictionary<GeometryModel3D, (double, double)>();
        _arrayVcb = "";
        _expandedLayers = new HashSet<SolidLayer>();
        _bodySel = new HashSet<int>();
        _winRect = new System.Windows.Shapes.Rectangle
        {
            StrokeThickness = 1d,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _gripHits = new List<(Vector3, Point2D, double)>();
        _rotHits = new List<Vector3>();
        _scaleHits = new List<Vector3>();
        _arrowHits = new List<(Vector3, Guid, double)>();
        _legBoxes = new List<TextBox>();
        _baseBoxes = new List<(TextBox, int, bool)>();
        _bendAngles = new List<double>();
        _dims3d = new List<(Vector3, Vector3)>();
        // NaN marks that no thickness has been recorded for the dimensions yet; any comparison
        // with NaN is false.
        _dimsThickness = double.NaN;
        _drawnRadii = new HashSet<string>();
        _wireOverlay = new PolyOverlay { IsHitTestVisible = false };
        _extraParts = new List<(PartGeometry, Point2D)>();
        // The undo and redo stacks are reached through the editor's UndoHook and RedoHook, which
        // are set only while the control is loaded.
        _undoStates = new Stack<Snap>();
        _redoStates = new Stack<Snap>();
        _commitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };

        // _hasPart is taken from the original argument before the null substitution below, so
        // later code can still tell a real part from the fallback rectangle.
        _hasPart = geometry != null;
        _geometry = geometry ?? PartGeometry.Rectangle(1d, 1d, 0.01);
        _editor = editor;
        _origin = origin;
        _sketchChanged = sketchChanged;
        // Only a positive thickness replaces _lastThickness; the default of 0 keeps the previous
        // value.
        if (thicknessMm > 0d)
        {
            _lastThickness = thicknessMm;
        }
        FontFamily = Theme.UiFont;
        FontSize = 14.5;
        // SetResourceReference binds to the resource key instead of copying the brush, so
        // background and text follow a resource change made later.
        SetResourceReference(BackgroundProperty, "SN.Background");
        SetResourceReference(ForegroundProperty, "SN.Text");

        // "0.##" keeps at most two decimals and drops trailing zeros in the user's culture: 2
        // shows as "2", 1.5 as "1.5" (or "1,5" with a comma culture), and 1.256 rounds to "1.26".
        _thickness.Text = _lastThickness.ToString("0.##", CultureInfo.CurrentCulture);
        _thickness.ToolTip = L.T("Síla (tloušťka) plechu v mm – podle ní se model vytvoří a hlídá se, jestli se ohnuté části nesrazí");
        // After its text is set, each numeric box here is passed to Commit; the flange inset box
        // below is the one exception.
        Commit(_thickness);

        var settingsStack = new StackPanel { Margin = new Thickness(10d, 10d, 6d, 10d), Width = 262d };
        settingsStack.Children.Add(Theme.Muted(new TextBlock
        {
            Text = L.T("U každé čárkované čáry zvolte, zda se plech ohne nahoru nebo dolů, a o kolik stupňů. Zvedá se vždy menší část, největší část zůstane ležet. Osa ohybu je na čáře uprostřed plechu."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0d, 0d, 0d, 8d),
        }));

        var thicknessRow = new StackPanel { Orientation = Orientation.Horizontal };
        thicknessRow.Children.Add(new TextBlock { Text = L.T("Síla plechu (mm):"), VerticalAlignment = VerticalAlignment.Center });
        thicknessRow.Children.Add(_thickness);
        settingsStack.Children.Add(thicknessRow);

        _engrave.Text = _lastEngrave.ToString("0.##", CultureInfo.CurrentCulture);
        _engrave.ToolTip = L.T("O kolik mm je gravírování zapuštěné do horní strany plechu (0 = bez zapuštění)");
        Commit(_engrave);
        var engraveRow = new StackPanel { Orientation = Orientation.Horizontal };
        engraveRow.Children.Add(new TextBlock { Text = L.T("Hloubka gravírování (mm):"), VerticalAlignment = VerticalAlignment.Center });
        engraveRow.Children.Add(_engrave);
        settingsStack.Children.Add(engraveRow);

        _radius.Text = _lastRadius.ToString("0.##", CultureInfo.CurrentCulture);
        _radius.ToolTip = L.T("Vnitřní poloměr ohybu v mm (0 = ostrý ohyb). Při poloměru větším než 0 se ohyb v modelu zakulatí a pás materiálu v ohybu má šířku oblouku.");
        Commit(_radius);
        var radiusRow = new StackPanel { Orientation = Orientation.Horizontal };
        radiusRow.Children.Add(new TextBlock { Text = L.T("Poloměr ohybu (mm):"), VerticalAlignment = VerticalAlignment.Center });
        radiusRow.Children.Add(_radius);
        settingsStack.Children.Add(radiusRow);

        // The K-factor box starts with the localized "auto" text rather than a number, unlike the
        // other boxes.
        _kfactor.Text = L.T("auto");
        _kfactor.ToolTip = L.T("K-faktor = poloha neutrální osy v tloušťce plechu (0,5 = uprostřed). „auto“ = podle DIN 6935 z poloměru a síly (u ostrého ohybu 0,5). Hodnotu vám dá ohraňovna nebo tabulka lisu.");
        Commit(_kfactor);
        var kFactorRow = new StackPanel { Orientation = Orientation.Horizontal };
        kFactorRow.Children.Add(new TextBlock { Text = L.T("K-faktor:"), VerticalAlignment = VerticalAlignment.Center });
        kFactorRow.Children.Add(_kfactor);
        settingsStack.Children.Add(kFactorRow);

        // The inset starts at "0" and is not passed to Commit.
        _flangeInset.Text = "0";
        _flangeInset.ToolTip = L.T("Příruba (a lem) jen přes část hrany: odsazení od obou rohů v mm; na koncích ohybu se samo vyřízne odlehčení (zářez šířky síly plechu a hloubky R + síla + 0,5 mm). 0 = přes celou hranu.");
        var insetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0d, 2d, 0d, 0d) };
        insetRow.Children.Add(new TextBlock { Text = L.T("Příruba odsazená od rohů (mm):"), VerticalAlignment = VerticalAlignment.Center });
        insetRow.Children.Add(_flangeInset);
        settingsStack.Children.Add(insetRow);

        _keepOuter.Content = L.T("Zachovat vnější rozměry (rozvin podle síly)");
        _keepOuter.ToolTip = L.T("Při změně síly plechu, poloměru, K-faktoru nebo úhlu zůstanou vnější rozměry ramen stejné a rozvin ve 2D se přepočítá (jako v CAD pro plech). Vypnuto = rozvin zůstane a změní se hotový díl.");
        _keepOuter.Margin = new Thickness(0d, 4d, 0d, 0d);
        settingsStack.Children.Add(_keepOuter);

        _unfold.Content = L.T("Rozložit (kreslit přes ohyby)");
        _unfold.ToolTip = L.T("Plech se dočasně ukáže rozvinutý – otvory a výřezy přes ohyby se kreslí přímo do rozvinu; odškrtnutím se znovu složí");
        _unfold.Margin = new Thickness(0d, 4d, 0d, 0d);
        // Toggling unfold triggers a full Recompute, so the folded or unfolded model is rebuilt on
        // every click.
        _unfold.Click += (_, _) => Recompute();
        settingsStack.Children.Add(_unfold);

        var gridBox = new CheckBox
        {
            Content = L.T("Mřížka ve 3D"),
            IsChecked = _gridOn,
            Margin = new Thickness(0d, 6d, 0d, 0d),
        };
        // The grid checkbox writes _gridOn and then redraws the grid right away.
        gridBox.Click += (_, _) =>
        {
            _gridOn = gridBox.IsChecked == true;
            RefreshGrid();
        };
        settingsStack.Children.Add(gridBox);

        // Ortho is read from and written straight to the editor, so this checkbox and any other
        // control of editor.Ortho share one value.
        if (_editor != null)
        {
            var orthoBox = new CheckBox
            {
                Content = L.T("Kreslit v osách (ortogonálně)"),
                IsChecked = _editor.Ortho,
                Margin = new Thickness(0d, 4d, 0d, 0d),
                ToolTip = L.T("Úsečky se kreslí přesně vodorovně nebo svisle (osy X a Y); přichytávání k hranám ostatních těles je zapnuté vždy"),
            };
            orthoBox.Click += (_, _) => _editor.Ortho = orthoBox.IsChecked == true;
            settingsStack.Children.Add(orthoBox);
        }

        if (_editor != null)
        {
            settingsStack.Children.Add(new TextBlock
            {
                Text = L.T("Vrstvy a tělesa"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0d, 10d, 0d, 2d),
            });
            settingsStack.Children.Add(Theme.Muted(new TextBlock
            {
                Text = L.T("Aktivní vrstva je ta, do které kreslíte (nástroje v liště nahoře). Nová vrstva leží na horní ploše předchozí: výška = vysunutí, horní plocha 0 % = kužel / jehlan. Výšku jde táhnout za žlutý bod nad tělesem."),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11d,
                Margin = new Thickness(0d, 0d, 0d, 4d),
            }));
            settingsStack.Children.Add(_layerPanel);

            var addLayerButton = new Button
            {
                Content = L.T("＋ Přidat vrstvu nad (těleso)"),
                Margin = new Thickness(0d, 4d, 0d, 0d),
                Padding = new Thickness(8d, 3d, 8d, 3d),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Adds a new layer with no base layer and both flags false.
            addLayerButton.Click += (_, _) => AddSolidLayer(null, false, false);
            settingsStack.Children.Add(addLayerButton);

            var addCutButton = new Button
            {
                Content = L.T("－ Přidat vyříznutí (kapsa / otvor)"),
                Margin = new Thickness(0d, 4d, 0d, 0d),
                Padding = new Thickness(8d, 3d, 8d, 3d),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            addCutButton.ToolTip = L.T("Nakreslený tvar se odečte z aktivního tělesa od jeho horní plochy do zadané hloubky (velká hloubka = průchozí otvor). Do plechu se otvory kreslí přímo do obrysu plechu.");
            // A cut needs a solid to subtract from: _active 0 has no entry in _solids (solids are
            // read at _active - 1), so the button only shows a red status message in that case.
            addCutButton.Click += (_, _) =>
            {
                if (_active == 0)
                {
                    _status.Text = L.T("Otvory v plechu nakreslete dovnitř obrysu plechu (aktivní je Plech). Vyříznutí se přidává do tělesa – vyberte ho v seznamu vrstev.");
                    _status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
                    return;
                }
                // For a solid, the cut layer is based on the active layer's index, with the first
                // flag true.
                AddSolidLayer(_active, true, false);
            };
            settingsStack.Children.Add(addCutButton);
            RefreshLayerPanel();
        }

        settingsStack.Children.Add(Theme.Muted(new TextBlock
        {
            Text = L.T("Nahoru = plech se ohne k vám (údolí), dolů = od vás (hřeben). Klikem do náčrtku vyberete čáru; klikem do části dílu určíte, která část zůstane ležet."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0d, 8d, 0d, 4d),
        }));

        var planBorder = new Border
        {
            Child = _plan,
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(4d),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        planBorder.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        settingsStack.Children.Add(planBorder);

        var autoFixedButton = new Button
        {
            Content = L.T("Část k ležení: automaticky"),
            Margin = new Thickness(0d, 4d, 0d, 0d),
            Padding = new Thickness(8d, 3d, 8d, 3d),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        autoFixedButton.ToolTip = L.T("Zůstane ležet největší část dílu");
        // Clearing _fixedPoint returns the choice of which part stays in place to automatic, and
        // Recompute applies it at once.
        autoFixedButton.Click += (_, _) =>
        {
            _fixedPoint = null;
            Recompute();
        };
        settingsStack.Children.Add(autoFixedButton);
        // Clicks on the plan canvas pick bend lines or the part that stays in place via PlanClick.
        _plan.MouseLeftButtonDown += PlanClick;
        settingsStack.Children.Add(_rows);

        // Without an editor the panel gets its own STL and JPEG save buttons; the toolbar below
        // has STL and JPEG buttons in both modes.
        if (_editor == null)
        {
            var saveStlButton = Theme.Accented(new Button
            {
                Content = L.T("Uložit 3D model (STL)…"),
                Margin = new Thickness(0d, 10d, 0d, 0d),
                Padding = new Thickness(10d, 5d, 10d, 5d),
            });
            saveStlButton.Click += (_, _) => SaveStl();
            var saveJpegButton = new Button
            {
                Content = L.T("Uložit obrázek (JPEG)…"),
                Margin = new Thickness(0d, 6d, 0d, 0d),
                Padding = new Thickness(10d, 5d, 10d, 5d),
            };
            saveJpegButton.Click += (_, _) => SaveJpeg();
            settingsStack.Children.Add(saveStlButton);
            settingsStack.Children.Add(saveJpegButton);
        }

        BuildScene();

        // Handlers of the toolbar and the view host; both reach back to this view.
        var parts = new ContentParts { owner = this };
        var handlers = new ViewHandlers { owner = this };
        var views = new WrapPanel { Margin = new Thickness(0d, 0d, 0d, 6d) };

        // Each view button stores a fixed azimuth/elevation pair and calls UpdateCamera; for
        // example "Zprava" sets 90° and 0°, which keeps _distance and _center as they were.
        void AddViewButton(string label, double azimuth, double elevation)
        {
            var button = new Button
            {
                Content = label,
                Padding = new Thickness(7d, 2d, 7d, 2d),
                Margin = new Thickness(0d, 0d, 3d, 3d),
            };
            button.Click += (_, _) =>
            {
                _azimuth = azimuth;
                _elevation = elevation;
                UpdateCamera();
            };
            views.Children.Add(button);
        }

        AddViewButton(L.T("Shora"), 0d, 90d);
        AddViewButton(L.T("Zdola"), 0d, -90d);
        AddViewButton(L.T("Zepředu"), 0d, 0d);
        AddViewButton(L.T("Zezadu"), 180d, 0d);
        AddViewButton(L.T("Zleva"), -90d, 0d);
        AddViewButton(L.T("Zprava"), 90d, 0d);
        // Azimuth and elevation of 35°/35° match the values set for the fields at construction.
        AddViewButton(L.T("Izometrický"), 35d, 35d);

        var zoomAllButton = new Button
        {
            Content = L.T("🔍 Celé"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(6d, 0d, 3d, 3d),
            ToolTip = L.T("Lupa: přizpůsobit pohled tak, aby byl vidět celý model (Home, dvojklik kolečkem)"),
        };
        zoomAllButton.Click += (_, _) => ZoomAll();
        views.Children.Add(zoomAllButton);

        var normalToSketchButton = new Button
        {
            Content = L.T("Kolmo na náčrt"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(6d, 0d, 3d, 3d),
            ToolTip = L.T("Otočí pohled kolmo na rovinu, do které kreslíte (Normal to Sketch)"),
        };
        // Normal to the sketch sets the same 0°/90° pair as the top-view button.
        normalToSketchButton.Click += (_, _) =>
        {
            _azimuth = 0d;
            _elevation = 90d;
            UpdateCamera();
        };
        views.Children.Add(normalToSketchButton);

        var displayButton = new Button
        {
            Content = L.T("Zobrazení ▾"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(0d, 0d, 3d, 3d),
            ToolTip = L.T("Režimy zobrazení: stínované / rentgen, hrany, mřížka"),
        };
        // The button is stored on parts before its Click handler is wired, so OnDisplayClick can
        // reach the button it belongs to.
        parts.displayButton = displayButton;
        displayButton.Click += parts.OnDisplayClick;
        views.Children.Add(displayButton);

        var sketchButton = new ToggleButton
        {
            Content = L.T("Náčrt"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(6d, 0d, 3d, 3d),
            ToolTip = L.T("Ukázat všechny čáry náčrtu (jinak se při prohlížení ukazují jen vybrané; při kreslení vždy všechny)"),
        };
        sketchButton.Click += (_, _) =>
        {
            _showSketch = sketchButton.IsChecked == true;
            RedrawSketch();
        };
        views.Children.Add(sketchButton);

        var dimButton = new ToggleButton
        {
            Content = L.T("Kóty"),
            IsChecked = true,
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(0d, 0d, 3d, 3d),
            ToolTip = L.T("Zobrazit / skrýt kóty na modelu (vypnuto = jen kóta, kterou právě upravujete); kliknutím na kótu přepíšete rozměr"),
        };
        dimButton.Click += (_, _) =>
        {
            _showDims = dimButton.IsChecked == true;
            UpdateLabels();
        };
        views.Children.Add(dimButton);

        var stlButton = new Button
        {
            Content = L.T("Uložit STL"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(6d, 0d, 3d, 3d),
            ToolTip = L.T("Uloží celý model (plech i tělesa) do souboru STL"),
        };
        stlButton.Click += (_, _) => SaveStl();
        views.Children.Add(stlButton);

        var drawingButton = new Button
        {
            Content = L.T("Výkres"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(0d, 0d, 3d, 3d),
            ToolTip = L.T("Výkres z 3D modelu: nárys, půdorys a bokorys s kótami v novém okně 2D CAD (uložit jako DXF)"),
        };
        drawingButton.Click += (_, _) => CreateDrawing();
        views.Children.Add(drawingButton);

        var jpegButton = new Button
        {
            Content = L.T("JPEG"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(0d, 0d, 3d, 3d),
            ToolTip = L.T("Uloží aktuální 3D pohled jako obrázek JPEG"),
        };
        jpegButton.Click += (_, _) => SaveJpeg();
        views.Children.Add(jpegButton);

        var fullButton = new ToggleButton
        {
            Content = L.T("⛶ Celá obrazovka"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(10d, 0d, 4d, 4d),
            ToolTip = L.T("3D pohled přes celé okno (F11): okno se zvětší a postranní panel se schová"),
        };
        parts.fullButton = fullButton;
        fullButton.Click += parts.OnFullClick;
        views.Children.Add(fullButton);
        // The full-screen toggle and the transparency slider are exposed as properties so that a
        // host can drive them.
        FullScreenButton = fullButton;

        var transparencyRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10d, 0d, 4d, 4d),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var transparencyLabel = new TextBlock
        {
            Text = L.T("Průhlednost"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 6d, 0d),
        };
        var tpValue = new TextBlock
        {
            Text = "0 %",
            Width = 34d,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4d, 0d, 0d, 0d),
        };
        // With snapping on and a tick every 5, the value moves in steps of 5 from 0 to 90, so a
        // drag that ends at 37 settles on 35; the maximum of 90 stops the model from becoming
        // fully invisible.
        var tpSlider = new Slider
        {
            Minimum = 0d,
            Maximum = 90d,
            Value = 0d,
            Width = 110d,
            SmallChange = 5d,
            LargeChange = 10d,
            TickFrequency = 5d,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tpSlider.ToolTip = L.T("Průhlednost těles a plechu (0 = plné) – uvidíte díry a tvary uvnitř; dvojklik = zpět na plné");
        // The handler gets the label it updates, the slider and the shared view handlers, so a
        // change or a double-click reset can reach the view.
        var transparency = new TransparencyHandler { tpValue = tpValue, tpSlider = tpSlider, scope = handlers };
        tpSlider.ValueChanged += transparency.OnTransparencyChanged;
        tpSlider.MouseDoubleClick += transparency.OnTransparencyReset;
        transparencyRow.Children.Add(transparencyLabel);
        transparencyRow.Children.Add(tpSlider);
        transparencyRow.Children.Add(tpValue);
        views.Children.Add(transparencyRow);
        TransparencySlider = tpSlider;

        if (_editor != null)
        {
            // The three mode toggles clear each other only in part: move mode clears both flange
            // and face mode, face mode clears flange mode, and flange mode clears face mode.
            // Switching any of them on sets the editor tool to Select, and switching one off
            // changes no other mode.
            _moveBodyButton = new ToggleButton
            {
                Content = L.T("Přesunout těleso"),
                Padding = new Thickness(9d, 4d, 9d, 4d),
                Margin = new Thickness(10d, 0d, 4d, 4d),
                ToolTip = L.T("Aktivní těleso (vrstva) se táhne myší po rovině; se Shiftem se otáčí kolem svého středu. Přesné hodnoty jsou v Další operace → Posun / Otočení."),
            };
            _moveBodyButton.Click += (_, _) =>
            {
                // GetValueOrDefault turns an indeterminate (null) IsChecked into false.
                _moveBodyMode = _moveBodyButton.IsChecked.GetValueOrDefault();
                if (_moveBodyMode)
                {
                    _editor.Tool = SketchTool.Select;
                    _flangeMode = false;
                    _faceMode = false;
                    if (_flangeButton != null)
                    {
                        _flangeButton.IsChecked = false;
                    }
                    if (_faceButton != null)
                    {
                        _faceButton.IsChecked = false;
                    }
                }
                RedrawSketch();
            };

            _faceButton = new ToggleButton
            {
                Content = L.T("Kreslit na plošku"),
                Padding = new Thickness(7d, 2d, 7d, 2d),
                Margin = new Thickness(10d, 0d, 4d, 4d),
                ToolTip = L.T("Klikněte na horní plochu plechu nebo tělesa: vznikne nová vrstva na této ploše a do ní kreslíte nástroji z lišty (pak ji vysunete výškou)."),
            };
            _faceButton.Click += (_, _) =>
            {
                _faceMode = _faceButton.IsChecked.GetValueOrDefault();
                if (_faceMode)
                {
                    _editor.Tool = SketchTool.Select;
                    _flangeMode = false;
                    if (_flangeButton != null)
                    {
                        _flangeButton.IsChecked = false;
                    }
                }
                // The hovered face is reset on every toggle, on or off, so no face highlight
                // remains from the previous mode.
                _hoverFace = -1;
                RedrawSketch();
            };

            _flangeButton = new ToggleButton
            {
                Content = L.T("Příruba: táhnout hranu"),
                Padding = new Thickness(7d, 2d, 7d, 2d),
                Margin = new Thickness(10d, 0d, 4d, 4d),
                ToolTip = L.T("Najeďte na hranu dílu, chyťte ji a táhněte ven: hrana se změní na čárkovanou osu ohybu a vznikne příruba (číslo je její vnější výška). Příruba se ohne ve 3D."),
            };
            _flangeButton.Click += (_, _) =>
            {
                _flangeMode = _flangeButton.IsChecked.GetValueOrDefault();
                if (_flangeMode)
                {
                    _editor.Tool = SketchTool.Select;
                    _faceMode = false;
                    _faceButton.IsChecked = false;
                }
                // The hovered edge is cleared on each toggle for the same reason before the sketch
                // is redrawn.
                _hoverEdge = null;
                RedrawSketch();
            };
        }

        // Children of a Grid draw in the order added: the viewport is at the bottom, then the
        // wire, static and live overlays, the window layer, the sketch, labels and pills, with the
        // view cube on top.
        var viewGrid = new Grid();
        viewGrid.Children.Add(_view);
        viewGrid.Children.Add(_wireOverlay);
        viewGrid.Children.Add(_staticOverlay);
        viewGrid.Children.Add(_liveOverlay);
        viewGrid.Children.Add(_winLayer);
        viewGrid.Children.Add(_sketchLayer);
        viewGrid.Children.Add(_labels);
        viewGrid.Children.Add(_pillLayer);
        viewGrid.Children.Add(BuildViewCube());
        var viewHost = new Border
        {
            Child = viewGrid,
            CornerRadius = new CornerRadius(6d),
            Background = new SolidColorBrush(Color.FromRgb(241, 242, 245)),
        };
        _viewHost = viewHost;
        // Labels are redrawn whenever the host's size changes.
        viewHost.SizeChanged += (_, _) => UpdateLabels();
        parts.viewHost = viewHost;
        handlers.viewHost = viewHost;
        viewHost.MouseDown += parts.OnViewHostMouseDown;
        // Mouse input is handled on the host Border, not the viewport, so it still arrives with
        // the non-hit-testable overlays above the viewport.
        viewHost.MouseUp += handlers.OnViewMouseUp;
        viewHost.MouseMove += handlers.OnViewMouseMove;
        viewHost.MouseWheel += (_, e) =>
        {
            // Ctrl+wheel adjusts a height only when an editor exists and either a region is
            // pending or a body is selected on a solid layer (_active > 0); otherwise the wheel
            // zooms even with Ctrl held.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0
                && (_pending.HasValue || _bodySelected && _active > 0)
                && _editor != null)
            {
                // Shift refines the step from 1 mm to 0.1 mm.
                double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.1 : 1d;
                if (_pending.HasValue)
                {
                    // For a pending region the start height is at least 0.5: wheel up gives 1 (or
                    // 0.5 with Shift, since 0.1 is raised to 0.5), and wheel down always gives
                    // 0.5.
                    BeginExtrudeFromRegion(Math.Max(0.5, e.Delta > 0 ? step : 0.5));
                }
                else if (_active > 0)
                {
                    var layer = _solids[_active - 1];
                    if (layer != null && layer.HasProfile && !BlockLocked(_active))
                    {
                        // Height is worked as a signed value with cuts negative, so the wheel can
                        // pass through zero. A solid of 0.5 with a 1 mm step down gives −0.5 and
                        // becomes a 0.5 cut; a cut of 2 stepped down gives −3, a 3 mm cut. Exactly
                        // 0 leaves Cut false and clamps Height to 0.1.
                        double height = (layer.Cut ? -layer.Height : layer.Height) + (e.Delta > 0 ? step : -step);
                        layer.Cut = height < 0d;
                        layer.Height = Math.Max(0.1, Math.Abs(height));
                        // The stack is refreshed first, then the solids are rebuilt and the layer
                        // list is refreshed so it shows the new height.
                        Restack();
                        RebuildSolids();
                        RefreshLayerPanel();
                        // The pill near the cursor shows the signed height, with "−" marking a
                        // cut.
                        ShowLivePillText(e.GetPosition(_view), (layer.Cut ? "−" : "") + layer.Height.ToString("0.##", CultureInfo.CurrentCulture) + " mm");
                    }
                }
                // Marking the event handled and returning keeps this Ctrl step from also zooming.
                e.Handled = true;
                return;
            }

            // Each notch scales the distance by 0.9 toward the model or 1.1 away from it, clamped
            // to 5 … 1e6. The ratio uses the clamped value, so at a limit it is 1 and neither the
            // distance nor the centre moves.
            double factor = e.Delta > 0 ? 0.9 : 1.1;
            double distance = Math.Clamp(_distance * factor, 5d, 1e6);
            double ratio = distance / _distance;
            Point3D? anchor = PointUnderCursor(e.GetPosition(_view));
            // The centre is scaled toward the model point under the cursor by the same ratio,
            // which keeps that point in place on screen: with p at (0,0,0), a centre at (10,0,0)
            // and ratio 0.9, the centre moves to (9,0,0). With no point under the cursor, only the
            // distance changes.
            if (anchor.HasValue)
            {
                Point3D p = anchor.Value;
                _center = new Point3D(
                    p.X + (_center.X - p.X) * ratio,
                    p.Y + (_center.Y - p.Y) * ratio,
                    p.Z + (_center.Z - p.Z) * ratio);
            }
            _distance = distance;
            UpdateCamera();
            // The grid is rebuilt only after the distance moves more than 10 % from _gridDistance;
            // Math.Max guards against division by zero.
            if (Math.Abs(_distance / Math.Max(1e-9, _gridDistance) - 1d) > 0.1)
            {
                RefreshGrid();
            }
        };

        var root = new Grid();
        root.Children.Add(viewHost);
        // An alpha of 240 makes the overlay panels nearly opaque while leaving the model faintly
        // visible behind them.
        Brush overlayBackground = new SolidColorBrush(Color.FromArgb(240, 250, 251, 253));
        var overlayText = new SolidColorBrush(Color.FromRgb(29, 35, 46));
        var overlayBorder = new SolidColorBrush(Color.FromArgb(120, 154, 163, 181));

        // The panel starts open only without an editor, and the toggle's initial state follows the
        // same rule so the two agree.
        var panel = new Border
        {
            Child = new ScrollViewer { Content = settingsStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 300d,
            Margin = new Thickness(8d, 50d, 0d, 40d),
            CornerRadius = new CornerRadius(8d),
            Background = overlayBackground,
            Visibility = _editor == null ? Visibility.Visible : Visibility.Collapsed,
        };

        var panelToggle = new ToggleButton
        {
            Content = L.T("☰ Nastavení"),
            Padding = new Thickness(7d, 2d, 7d, 2d),
            Margin = new Thickness(0d, 0d, 4d, 4d),
            IsChecked = _editor == null,
            ToolTip = L.T("Síla plechu, poloměr, gravírování, vrstvy a ohyby – panel se schová, aby bylo víc místa pro kreslení"),
        };
        panelToggle.Click += (_, _) =>
            panel.Visibility = panelToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Inserting at index 0 puts the settings toggle first in the toolbar.
        views.Children.Insert(0, panelToggle);
        TextElement.SetFontSize(views, 12d);
        // This overrides the font size and padding of every Control already in the bar, including
        // paddings set on buttons above; the transparency row is a StackPanel, not a Control, so
        // it keeps its own margins.
        foreach (Control control in views.Children.OfType<Control>())
        {
            control.FontSize = 12d;
            control.Padding = new Thickness(7d, 2d, 7d, 2d);
        }

        var viewsBar = new Border
        {
            Child = views,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8d, 8d, 8d, 0d),
            Padding = new Thickness(6d, 6d, 6d, 2d),
            CornerRadius = new CornerRadius(8d),
            Background = overlayBackground,
        };

        var statusBar = new Border
        {
            Child = _status,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8d, 0d, 8d, 8d),
            Padding = new Thickness(10d, 2d, 10d, 4d),
            CornerRadius = new CornerRadius(6d),
            Background = overlayBackground,
        };

        void UpdateStatusBar()
        {
            // The status bar collapses while the status text is null, empty or whitespace, so no
            // empty bar is drawn.
            statusBar.Visibility = string.IsNullOrWhiteSpace(_status.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Changes to TextBlock.Text raise no event, so a property descriptor watches it.
        // AddValueChanged keeps a strong reference to the handler, so it is added on Loaded and
        // removed on Unloaded; a control that is loaded again registers it again.
        var statusTextDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        EventHandler statusTextChanged = (_, _) => UpdateStatusBar();
        Loaded += (_, _) =>
        {
            statusTextDescriptor.AddValueChanged(_status, statusTextChanged);
            UpdateStatusBar();
        };
        Unloaded += (_, _) => statusTextDescriptor.RemoveValueChanged(_status, statusTextChanged);
        // The first call sets the bar's visibility before the control is loaded, when the
        // descriptor is not yet watching.
        UpdateStatusBar();
        // _status was first sized for the side panel; now that it lives in the status bar it gets
        // a wider limit and a smaller top margin.
        _status.MaxWidth = 760d;
        _status.Margin = new Thickness(0d, 2d, 0d, 0d);

        var promptBar = new Border
        {
            Child = _promptText,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0d, 74d, 0d, 0d),
            Padding = new Thickness(12d, 4d, 12d, 4d),
            CornerRadius = new CornerRadius(8d),
            Background = overlayBackground,
            IsHitTestVisible = false,
            Visibility = _editor == null ? Visibility.Collapsed : Visibility.Visible,
        };

        var summaryBar = new Border
        {
            Child = _summaryText,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0d, 0d, 0d, 10d),
            Padding = new Thickness(12d, 2d, 12d, 2d),
            CornerRadius = new CornerRadius(6d),
            Background = overlayBackground,
            IsHitTestVisible = false,
            Visibility = _editor == null ? Visibility.Collapsed : Visibility.Visible,
        };

        void PlaceSummaryBar()
        {
            // The summary bar sits 16 px above a visible status bar and 10 px from the bottom
            // otherwise; a 24 px status bar gives a 40 px bottom margin. Size and visibility
            // changes of the status bar both re-run this.
            summaryBar.Margin = new Thickness(0d, 0d, 0d, statusBar.IsVisible ? statusBar.ActualHeight + 16d : 10d);
        }

        statusBar.SizeChanged += (_, _) => PlaceSummaryBar();
        statusBar.IsVisibleChanged += (_, _) => PlaceSummaryBar();

        _promptText.Foreground = overlayText;
        _summaryText.Foreground = overlayText;
        // All five overlay borders share one border brush, thickness and text colour, set through
        // TextElement so it reaches their text children.
        foreach (Border bar in new[] { panel, viewsBar, promptBar, summaryBar, statusBar })
        {
            bar.BorderBrush = overlayBorder;
            bar.BorderThickness = new Thickness(1d);
            TextElement.SetForeground(bar, overlayText);
        }
        _status.Foreground = overlayText;

        root.Children.Add(panel);
        root.Children.Add(viewsBar);
        root.Children.Add(promptBar);
        root.Children.Add(summaryBar);
        root.Children.Add(statusBar);
        Content = root;

        _commitTimer.Tick += (_, _) => CommitState();
        // The tick stops the timer and does nothing without an editor or while the control is
        // hidden. It rebuilds only the solids when a solid layer is active, unless that layer is a
        // cut with Base 0; with the sheet active (_active 0) or a base-0 cut active, it rebuilds
        // from the sketch.
        _rebuildTimer.Tick += (_, _) =>
        {
            _rebuildTimer.Stop();
            if (_editor == null || !IsVisible)
            {
                return;
            }
            _lastSketch = _editor.Sketch;
            if (_active != 0 && (!_solids[_active - 1].Cut || _solids[_active - 1].Base != 0))
            {
                RebuildSolids();
                return;
            }
            RebuildFromSketch();
        };

        if (_editor != null)
        {
            // The window is kept in a local so that Unloaded removes the key handlers from the
            // same window they were added to; a new delegate removes the same handlers because
            // delegates compare equal by target and method.
            Window hostWindow = null;
            Loaded += (_, _) =>
            {
                // The editor's change event, snap source and undo/redo hooks are attached only
                // while loaded and set back to null on Unloaded, and CommitState runs once each
                // time the control loads.
                _editor.Changed += OnEditorChanged;
                _editor.ExternalSnap = OtherLayersForSnap;
                _editor.UndoHook = UndoState;
                _editor.RedoHook = RedoState;
                CommitState();
                hostWindow = Window.GetWindow(this);
                // Registering with handledEventsToo set to true lets the view see key presses and
                // text input even after other elements in the window have marked them handled.
                hostWindow?.AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnWindowKey), true);
                hostWindow?.AddHandler(PreviewTextInputEvent, new TextCompositionEventHandler(OnWindowText), true);
            };
            Unloaded += (_, _) =>
            {
                _editor.Changed -= OnEditorChanged;
                _editor.ExternalSnap = null;
                _editor.UndoHook = null;
                _editor.RedoHook = null;
                _rebuildTimer.Stop();
                hostWindow?.RemoveHandler(PreviewKeyDownEvent, new KeyEventHandler(OnWindowKey));
                hostWindow?.RemoveHandler(PreviewTextInputEvent, new TextCompositionEventHandler(OnWindowText));
                hostWindow = null;
            };
        }

        // The rows are filled and the model is computed last, after every control and timer they
        // might touch exists.
        FillRows();
        Recompute();
    }
}
