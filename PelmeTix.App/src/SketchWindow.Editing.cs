/*
 * Builds the sketch window's right-click menu and carries out copy, paste, file insertion, image
 * tracing and the property panel for the selected entity. Imported content is first turned into a
 * separate sketch, then MergeImported tags it as one group, shifts it beside the existing drawing
 * and hands it to the editor. The property panel is rebuilt each time from one entity: numeric
 * boxes are collected first, and one apply closure re-reads the entity and writes the new values
 * back through the editor. SetTool and ApplySnap keep the toolbar buttons, cursor, grid and snap
 * settings in step with the editor.
 */
using Microsoft.Win32;
using PelmeTix.Dxf;
using PelmeTix.Editor.Sketching;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelmeTix.App
{
    public sealed partial class SketchWindow : Window
    {
        /// <summary>Popup with the tool/edit commands at the cursor, over the canvas or the 3D view.</summary>
        private void ShowCanvasMenu()
        {
            // The menu is anchored to the 3D view when it is visible and to the canvas otherwise,
            // and it opens at the mouse position.
            var menu = new ContextMenu { PlacementTarget = _view3d is { Visibility: Visibility.Visible } ? _view3d : _canvas, Placement = PlacementMode.MousePoint };

            // Local helper that appends one clickable entry to this menu; a disabled entry is
            // still listed but greyed out.
            void Item(string header, string? gesture, Action action, bool enabled = true)
            {
                var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }

            // Evaluated once while the menu is built, so the entries match the selection at the
            // moment the menu opens, not when an item is clicked.
            bool hasSel = _editor.Selection.Count > 0;
            if (_editor.Tool != SketchTool.Select)
            {
                // Closing the outline is offered only while a line chain has a pending point. The
                // tool drops back to the pointer only when closing with U succeeds.
                if (_editor.Tool == SketchTool.Line && _editor.Pending.Count > 0)
                    Item(L.T("Uzavřít obrys"), "U", () => { if (_editor.Input("U") is null) SetTool(SketchTool.Select); });
                Item(L.T("Ukončit kreslení – šipka"), "Esc", EscapeTool);
                menu.Items.Add(new Separator());
            }
            // Undo and redo are enabled from the editor's state at open time; Refresh redraws the
            // canvas after the history step.
            Item(L.T("Zpět"), "Ctrl+Z", () => { _editor.Undo(); Refresh(); }, _editor.CanUndo);
            Item(L.T("Znovu"), "Ctrl+Y", () => { _editor.Redo(); Refresh(); }, _editor.CanRedo);
            menu.Items.Add(new Separator());
            if (hasSel)
            {
                // 3D: with bodies selected offer body lock/unlock; otherwise lock the 2D selection as a shape.
                Item(L.T("Smazat"), "Delete", _editor.DeleteSelection);
                if (_view3d is { Visibility: Visibility.Visible } v3l && v3l.HasBodySelection)
                {
                    bool locked = v3l.SelectedBodiesLocked;
                    // The header reflects the lock state at open time, but the click reads
                    // SelectedBodiesLocked again, so it always toggles the state current at the
                    // click.
                    Item(locked ? L.T("Odemknout těleso") : L.T("Zamknout těleso"), null, () => v3l.ApplyBodyLock(!v3l.SelectedBodiesLocked));
                }
                else if (_editor.Selection.Count > 0)
                    Item(L.T("Zamknout tvar"), null, () => _editor.LockSelection());
                // The unlock entry appears only while at least one entity is locked, and it
                // unlocks all of them, not just the selection.
                if (_editor.LockedEntities.Count > 0)
                    Item(L.T("Odemknout zamknuté tvary"), null, () => _editor.UnlockAll());
                Item(L.T("Kopírovat"), "Ctrl+C", CopySelection);
            }
            // Paste is always listed, even with an empty sketch clipboard; Paste itself reports
            // that case.
            Item(L.T("Vložit"), "Ctrl+V", Paste);
            if (hasSel)
            {
                menu.Items.Add(new Separator());
                Item(L.T("Otočit o 90°"), null, () => Do(() => _editor.RotateSelection(90)), enabled: true);
                Item(L.T("Zrcadlit vlevo ↔ vpravo"), null, () => Do(() => _editor.MirrorSelection(vertical: true)), enabled: true);
                Item(L.T("Zrcadlit nahoru ↕ dolů"), null, () => Do(() => _editor.MirrorSelection(vertical: false)), enabled: true);
                // The copy is placed 10 units to the right of the original in X, with no change in
                // Y.
                Item(L.T("Kopie vedle (+10 mm)"), null, () => Do(() => _editor.MoveSelection(new Point2D(10, 0), copy: true)), enabled: true);
                Item(L.T("Zaoblit všechny rohy"), null, () => Corners(_editor.FilletRadius, false), enabled: true);
                var perforation = _editor.SelectionPerforationState();
                // plain means the selection contains at least one line that can become a
                // perforation; perforated means at least one line is already dashed. Both items can
                // appear at once.
                bool anyLine = perforation.plain, anyDashed = perforation.perforated;
                if (anyLine)
                    Item(L.T("Změnit na perforaci (ohyb)"), null, () => { _editor.SetSelectionPerforation(true); });
                if (anyDashed)
                    Item(L.T("Změnit na plnou čáru"), null, () => { _editor.SetSelectionPerforation(false); });
                if (_editor.CanGroupSelection)
                    Item(L.T("Sloučit do jednoho kusu"), "Ctrl+G", () => { if (_editor.GroupSelection()) Refresh(); });
                // The header depends on ExplodeGivesShapes, so the user sees beforehand whether
                // the group breaks into shapes or into single lines.
                if (_editor.SelectionHasGroup)
                    Item(_editor.ExplodeGivesShapes() ? L.T("Rozložit na tvary") : L.T("Rozložit na jednotlivé čáry"), "Ctrl+U", () => { if (_editor.ExplodeSelection()) Refresh(); });
                // Offered only when at least one selected entity is a text.
                if (_editor.Sketch.Entities.OfType<SketchText>().Any(t => _editor.Selection.Contains(t.Id)))
                    Item(L.T("Převést text na cestu"), null, () => _editor.ConvertSelectedTextToPaths());
                Item(L.T("Okótovat výběr"), null, AutoDimensions);
                // Clears the status message along with the selection.
                Item(L.T("Zrušit výběr"), "Esc", () => { _editor.Selection.Clear(); _message.Text = ""; Refresh(); });
            }
            else
            {
                menu.Items.Add(new Separator());
                // Select all clears first and then adds every entity id, so the count shown equals
                // the number of entities in the sketch.
                Item(L.T("Vybrat vše"), "Ctrl+A", () => { _editor.Selection.Clear(); foreach (var e in _editor.Sketch.Entities) _editor.Selection.Add(e.Id); _message.Text = L.T("Vybráno {0}.", _editor.Selection.Count); Refresh(); });
                Item(L.T("Okótovat vše"), null, AutoDimensions);
            }
            menu.Items.Add(new Separator());
            Item(L.T("Celý výkres"), "Home", () => _canvas.ZoomExtents());
            Item(_editor.ShowRelations ? L.T("Skrýt značky vazeb") : L.T("Zobrazit značky vazeb"), null, () =>
            {
                SetShowRelations(!_editor.ShowRelations);
                Refresh();
            });
            // Setting IsOpen shows the menu; nothing is retained afterwards, since each
            // right-click builds a new one.
            menu.IsOpen = true;
        }

        private void CopySelection()
        {
            // The editor returns how many entities it copied; 0 means nothing was selected, which
            // gets its own prompt.
            int n = _editor.CopySelection();
            _prompt.Text = n > 0 ? L.T("Zkopírováno prvků: {0}.", n) : L.T("Nejdřív vyberte, co kopírovat.");
        }

        private void Paste()
        {
            // Switches to the pointer first, so the pasted entities are not mixed into a drawing
            // tool's pending input, then passes the fixed point (10, -10) to the editor.
            SetTool(SketchTool.Select);
            int n = _editor.Paste(new Point2D(10, -10));
            if (n == 0) _prompt.Text = L.T("Schránka kreslení je prázdná.");
        }

        /// <summary>Opens a raster image and turns it into editable vector paths (<see cref="TraceImageDialog"/>).
        /// The traced result is added beside the current content, or becomes the drawing when it is empty.</summary>
        public void TraceImage()
        {
            // Only an explicit OK continues; a cancelled dialog returns false and a closed one
            // null, and both are ignored.
            var dlg = new OpenFileDialog { Title = L.T("Trasovat obrázek"), Filter = DrawingFiles.ImageFilter };
            if (dlg.ShowDialog(this) == true) TraceImage(dlg.FileName);
        }

        private void TraceImage(string file)
        {
            TraceImageDialog.LoadedImage img;
            // Only the listed exception kinds are shown as a load error; any other exception
            // propagates to the caller.
            try { img = TraceImageDialog.Load(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException or OverflowException)
            {
                MessageBox.Show(this, L.T("Obrázek nelze načíst: {0}", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var dlg = new TraceImageDialog(img, Path.GetFileName(file)) { Owner = this };
            // Nothing is merged when the dialog is cancelled or the trace produced no entities.
            if (dlg.ShowDialog() != true || dlg.Entities.Count == 0) return;
            // Checked before the merge, so the drawing takes the image's file name only if it had
            // no entities before the import.
            bool empty = _editor.Sketch.Entities.Count == 0;
            MergeImported(Sketch.Empty.AddRange(dlg.Entities),
                nameFrom: empty ? file : null, skipped: 0);
        }

        /// <summary>Inserts a vector drawing (DXF, SVG, or LightBurn) or an image into the open sketch;
        /// connected DXF geometry is grouped into pieces.</summary>
        public void InsertFile()
        {
            var dlg = new OpenFileDialog { Title = L.T("Vložit výkres nebo obrázek"), Filter = DrawingFiles.DrawingOrImageFilter };
            if (dlg.ShowDialog(this) != true) return;
            // Image files go to the tracing path, which has its own error handling, so this try
            // block covers only vector drawings.
            if (DrawingFiles.IsImage(dlg.FileName)) { TraceImage(dlg.FileName); return; }
            bool empty = _editor.Sketch.Entities.Count == 0;
            try
            {
                Sketch other; int skipped = 0;
                if (SvgImporter.IsSvg(dlg.FileName) || LightBurnImporter.IsLightBurn(dlg.FileName))
                {
                    // SVG takes precedence when a file matches both checks. An importer either
                    // returns a whole drawing or a list of parts, and each part's geometry is
                    // placed at its own origin.
                    var imported = SvgImporter.IsSvg(dlg.FileName) ? SvgImporter.Import(dlg.FileName, null) : LightBurnImporter.Import(dlg.FileName, null);
                    var entities = new List<SketchEntity>();
                    if (imported.Drawing != null)
                        entities.AddRange(SketchDriving.FromDrawing(imported.Drawing));
                    else
                        foreach (var p in imported.Parts)
                            entities.AddRange(SketchDriving.FromGeometry(p.Geometry,
                                new Point2D(p.Origin.Item1, p.Origin.Item2), true));
                    other = Sketch.Empty.AddRange(entities);
                }
                else
                {
                    // The DXF loader reports how many entities it could not read; the count is
                    // shown later by MergeImported.
                    other = SketchDxf.Load(dlg.FileName, out skipped);
                    // Connected geometry is grouped only when the drawing has no dimensions and at
                    // most 5000 entities; otherwise the entities are kept as loaded.
                    if (!other.Entities.Any(e => e is SketchDimension) && other.Entities.Count <= 5000)
                    {
                        // Only groups with more than one member get a new group id. The matching
                        // entities are copied with ToList because the sketch is reassigned inside
                        // the loop as each Replace returns a new one.
                        foreach (var g in SketchAdvanced.Groups(other,
                            other.Entities.Where(SketchRefs.IsGeometry).Select(e => e.Id).ToList()).Where(g => g.Count > 1))
                        {
                            var gid = Guid.NewGuid();
                            foreach (var e in other.Entities.Where(e => g.Contains(e.Id)).ToList())
                                other = other.Replace(e with { Group = gid });
                        }
                    }
                }
                // An empty result leaves the sketch untouched and only shows a message.
                if (other.Entities.Count == 0)
                { _message.Text = L.T("Ve výkresu nejsou žádné tvary k vložení."); return; }
                MergeImported(other, nameFrom: empty ? dlg.FileName : null, skipped: skipped);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or ArgumentException)
            {
                MessageBox.Show(this, L.T("Výkres nelze načíst: {0}", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Merges an imported sketch into the open one – beside the current content when there
        /// is already something, or as the drawing itself when it is empty (which also takes its name).</summary>
        private void MergeImported(Sketch other, string? nameFrom, int skipped)
        {
            // The offset puts the import 30 units right of the current content with the bottoms
            // aligned. Example: current Max.X = 100, Min.Y = 0 and imported Min.X = -20, Min.Y = 5
            // give (100 + 30 + 20, 0 - 5) = (150, -5). If either sketch has no bounds, the offset
            // is zero.
            var cur = _editor.Sketch.Bounds;
            Point2D offset = cur.HasValue && other.Bounds.HasValue
                ? new Point2D(cur.Value.Max.X + 30 - other.Bounds.Value.Min.X, cur.Value.Min.Y - other.Bounds.Value.Min.Y)
                : new Point2D(0, 0);
            // Every geometry and text entity gets this one new group id, replacing any group set
            // during DXF import, so the whole insert moves as one piece; other entities keep
            // theirs. The constraints are carried over unchanged.
            var importGroup = Guid.NewGuid();
            other = Sketch.Empty.AddRange(other.Entities.Select(e =>
                (SketchRefs.IsGeometry(e) || e is SketchText) ? e with { Group = importGroup } : e))
                .AddConstraints(other.Constraints);
            SetTool(SketchTool.Select);
            _editor.Merge(other, offset);
            // The selection is cleared after the merge, and the view is then zoomed to show old
            // and new content together.
            _editor.Selection.Clear();
            if (nameFrom != null) _name.Text = Path.GetFileNameWithoutExtension(nameFrom);
            _canvas.ZoomExtents();
            // The skipped count is non-zero only for DXF input; the other paths pass 0, so the
            // status line is cleared.
            _message.Text = skipped > 0 ? L.T("Nenačteno {0} prvků (bloky, elipsy, splajny) – pro ně použijte import DXF.", skipped) : "";
        }

        // ---------------------------------------------------------------- properties

        private void BuildProperties(SketchEntity? e)
        {
            // The panel is rebuilt from scratch for the entity given; null or a dimension leaves
            // it empty.
            _propsFor = e;
            _props.Children.Clear();
            if (e == null || e is SketchDimension) return;
            var fields = new List<(string Label, TextBox Box)>();
            var others = new List<UIElement>();
            Func<string?>? apply = null;

            // Shows the value with up to three decimals in the current culture and only registers
            // the box; the rows are added after all type branches, in registration order.
            TextBox Num(string label, double value)
            {
                var box = new TextBox { Text = value.ToString("0.###", CultureInfo.CurrentCulture), Width = 90, Margin = new Thickness(2) };
                fields.Add((label, box));
                return box;
            }

            // The apply closure returns an error text or null. An error is shown and stops there;
            // success shows a confirmation and zooms to extents.
            void Apply()
            {
                if (apply == null) return;
                var error = apply();
                if (error != null) { _message.Text = error; return; }
                _message.Text = L.T("Hodnoty použity.");
                _canvas.ZoomExtents();
            }

            if (e is SketchLine l)
            {
                var len = Num(L.T("Délka"), l.Length);
                var ang = Num(L.T("Úhel °"), l.AngleDegrees);
                // A line that is not yet a perforation shows the editor's default dash, gap and
                // end settings, so ticking the box starts from those values.
                var dash = Num(L.T("Délka čárky"), l.IsPerforation ? l.Dash : _editor.PerforationDash);
                var gap = Num(L.T("Mezera"), l.IsPerforation ? l.Gap : _editor.PerforationGap);
                var perf = new CheckBox { Content = L.T("Perforace (přerušovaná řezaná čára)"), IsChecked = l.IsPerforation, Margin = new Thickness(0, 4, 0, 2) };
                var ends = new CheckBox
                {
                    Content = L.T("Začít i skončit mezerou"),
                    IsChecked = l.IsPerforation ? l.GapAtEnds : _editor.PerforationGapAtEnds,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // The perforation checkbox only enables or disables the dash, gap and ends inputs;
                // nothing changes until Apply.
                perf.Click += (_, _) => { bool on = perf.IsChecked == true; dash.IsEnabled = on; gap.IsEnabled = on; ends.IsEnabled = on; };
                // Unlike the other inputs, this checkbox takes effect at once on every selected
                // perforated entity, keeping each one's dash and gap. It then rebuilds the panel
                // for a single selected entity, or for the entity under the cursor, or empty.
                ends.Click += (_, _) => { foreach (var s in _editor.Selection.ToList()) if (_editor.Sketch.Find(s) is { IsPerforation: true } p) _editor.SetPerforation(s, p.Dash, p.Gap, ends.IsChecked == true); Refresh(); BuildProperties(_editor.Selection.Count == 1 ? _editor.Sketch.Find(_editor.Selection.First()) : _editor.Cursor.Entity is { } hit ? _editor.Sketch.Find(hit) : null); };
                // a profile edited as a 3D body gets its dimensions in the right dock — don't re-add them here
                if (_view3d is { Visibility: Visibility.Visible } v3p && v3p.ActiveIsBody) { fields.RemoveAll(f => ReferenceEquals(f.Box, perf) || (ReferenceEquals(f.Box, dash) || ReferenceEquals(f.Box, gap))); }
                else
                {
                    others.Add(perf);
                    others.Add(ends);
                }
                // The line is looked up again by id because it may have changed since the panel
                // was built. A line with equal ends and any non-finite input are rejected.
                // SetPerforation runs only when SetLine returns null, meaning no error.
                apply = () =>
                {
                    var l2 = _editor.Sketch.Find(l.Id) as SketchLine; if (l2 == null || l2.A.Equals(l2.B)) return L.T("Neplatná hodnota.");
                    if (!double.IsFinite(N(len)) || !double.IsFinite(N(ang)) || !double.IsFinite(N(dash)) || !double.IsFinite(N(gap))) return L.T("Neplatná hodnota.");
                    // The new end is measured from the current start point, so editing length or
                    // angle keeps the start fixed. The length is floored at 1e-6 so a non-positive
                    // input still gives a valid line.
                    // Dash and gap are floored at 0.001 so that a perforation pattern never has a
                    // zero or negative step; a dash of 0 makes the line solid again.
                    return _editor.SetLine(l.Id, Math.Max(N(len), 1e-6), N(ang))
                        ?? _editor.SetPerforation(l.Id, perf.IsChecked == true ? Math.Max(N(dash), 0.001) : 0, Math.Max(N(gap), 0.001), ends.IsChecked == true);
                };
            }
            else if (e is SketchCircle c)
            {
                // The panel edits the diameter while the circle stores the radius, so the value is
                // halved on apply after flooring at 1e-6; for example, an input of 0 gives radius
                // 5e-7.
                var d = Num(L.T("Průměr"), 2 * c.Radius);
                var x = Num(L.T("Střed X"), c.Center.X);
                var y = Num(L.T("Střed Y"), c.Center.Y);
                apply = () => _editor.Sketch.Find(c.Id) is SketchCircle c2 ? _editor.ReplaceEntity(c2 with { Radius = Math.Max(N(d), 1e-6) / 2, Center = new Point2D(N(x), N(y)) }) : L.T("Kružnici nelze upravit.");
            }
            else if (e is SketchArc a)
            {
                var r = Num(L.T("Poloměr"), a.Radius);
                var x = Num(L.T("Střed X"), a.Center.X);
                var y = Num(L.T("Střed Y"), a.Center.Y);
                // The radius is floored at 1e-6, so zero or negative input still gives a valid
                // arc.
                apply = () => _editor.Sketch.Find(a.Id) is SketchArc a2 ? _editor.ReplaceEntity(a2 with { Radius = Math.Max(N(r), 1e-6), Center = new Point2D(N(x), N(y)) }) : L.T("Oblouk nelze upravit.");
            }
            else if (e is SketchText t)
            {
                // The text row is added straight to the panel, ahead of the numeric rows, so it is
                // listed first.
                var text = new TextBox { Text = t.Text, Width = 180, Margin = new Thickness(2) };
                _props.Children.Add(Row(Lbl(L.T("Text")), text));
                var h = Num(L.T("Výška"), t.Height);
                var rot = Num(L.T("Natočení °"), t.RotationDegrees);
                apply = () =>
                {
                    // Blank text and text over 500 characters are rejected; the height is floored
                    // at 0.1.
                    if (string.IsNullOrWhiteSpace(text.Text) || text.Text.Length > 500) return L.T("Neplatný text.");
                    if (!double.IsFinite(N(h)) || !double.IsFinite(N(rot))) return L.T("Neplatná hodnota.");
                    return _editor.Sketch.Find(t.Id) is SketchText t2 ? _editor.ReplaceEntity(t2 with { Text = text.Text, Height = Math.Max(N(h), 0.1), RotationDegrees = N(rot) }) : L.T("Text nelze upravit.");
                };
            }
            else return;
            // Enter in any numeric box runs the same Apply as the button.
            foreach (var (Label, Box) in fields)
            {
                Box.KeyDown += (_, k) => { if (k.Key == Key.Enter) Apply(); };
                _props.Children.Add(Row(new TextBlock { Text = Label, Width = 80, VerticalAlignment = VerticalAlignment.Center }, Box));
            }
            foreach (var o in others) _props.Children.Add(o);
            _props.Children.Add(Row(SmallButton(L.T("Použít"), L.T("Změnit vybraný prvek na zadané hodnoty (Enter)"), Apply)));
        }

        // ---------------------------------------------------------------- tools

        /// <summary>Escape: close an in-progress chain first; otherwise step back to the pointer
        /// (selection).</summary>
        private void EscapeTool()
        {
            // The tool goes back to the pointer only when the editor reports that Escape did not
            // just close a pending chain.
            if (_editor.Escape()) SetTool(SketchTool.Select);
        }
        private void SetTool(SketchTool tool)
        {
            _editor.Tool = tool;
            UpdateTextBar();
            // Exactly one tool button stays checked: the one matching the new tool.
            foreach (var (t, b) in _toolButtons) b.IsChecked = t == tool;
            // The relation buttons exist only once the relations panel has been opened; until then
            // their entries hold null.
            foreach (var (k, b) in _relateButtons) if (b is not null) b.IsChecked = tool == SketchTool.Relate && k == _editor.RelateKind;
            _message.Text = "";
            _note.Text = "";
            // The arrow cursor marks the pointer tool and the crosshair marks every drawing tool.
            _canvas.Cursor = tool == SketchTool.Select ? Cursors.Arrow : Cursors.Cross;
            Refresh();
            // Keyboard focus returns to the canvas, so shortcuts and typed input reach it after a
            // toolbar click.
            _canvas.Focus();
        }

        private void ApplySnap()
        {
            bool on = _snap.IsChecked == true;
            // the step comes from the grid field, capped at 10 000
            double gridStep = N(_gridSize) is double gs && gs >= 0.01 ? Math.Min(gs, 10000) : 0;
            bool gridVisible = _gridVisible?.IsChecked == true;
            bool gridSnap = _gridSnapOn?.IsChecked == true;
            // One checkbox switches all object snaps together. Grid snap uses the step only when
            // its own checkbox is ticked.
            _editor.Snap = new SnapSettings
            {
                Endpoint = on, Midpoint = on, Center = on, Quadrant = on, Intersection = on,
                Nearest = on, Tangent = on, Perpendicular = on, Alignment = on,
                Grid = gridSnap ? gridStep : 0,
            };
            // Showing the grid is independent of grid snapping, so the grid can be visible without
            // snapping to it, or the reverse.
            _canvas.GridStep = gridVisible ? gridStep : 0; // show the grid in the canvas
            _canvas.InvalidateVisual();
        }

    }
}
