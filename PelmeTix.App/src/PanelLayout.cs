/*
 * Lays out a page's panels in vertical columns that the user can reorder by dragging headers,
 * resize with a bottom grip, collapse or hide. Each LayoutPanel wraps a card, keeps its own Order,
 * Hidden, Collapsed and CustomHeight state and reports changes to the PanelManager. PanelColumn
 * turns that state into grid rows in Relayout. A header drag carries the panel object itself as
 * drag data. The target column's DragOver computes an insertion index among visible panels and
 * draws a line adorner. Drop renumbers Order, relayouts and asks the manager to save the column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelmeTix.App;

/// Jeden rozmístěný panel. Za záhlaví jde chytit a přetáhnout na jiné místo.
public sealed class LayoutPanel : Grid
{
    /// <summary>
    /// Key for the drag data; a column accepts a drop only when the data under this key is a
    /// LayoutPanel of the same page.
    /// </summary>
    internal const string DragFormat = "ALVOVIK.Panel";

    private readonly Theme.CardParts _parts;
    private readonly Button _collapse;
    private readonly Thumb _grip;
    /// <summary>
    /// Set on header mouse-down and cleared on mouse-up or when the drag starts, so a drag begins
    /// only once the pressed mouse has moved past the system drag threshold.
    /// </summary>
    private Point _dragStart;
    private bool _dragArmed;
    private const double MinPanelHeight = 90;

    /// <param name="fillWeight">0 = stejná výška dle obsahu; kladné = proporcionální výplň.</param>
    public LayoutPanel(string page, string id, Border card, double fillWeight, PanelManager manager)
    {
        Page = page;
        Id = id;
        Card = card;
        FillWeight = fillWeight;
        Manager = manager;
        // The card must carry its header, title and content parts in Tag; any other Tag makes
        // construction fail with ArgumentException.
        _parts = card.Tag as Theme.CardParts
            ?? throw new ArgumentException(L.T("Panel musí mít nadpis."), nameof(card));
        Title = _parts.Title;

        // The card is added before the grip, so the grip, added last to the same grid cell, is
        // drawn and hit-tested on top of it.
        Children.Add(card);

        var ctrl = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, -4, -6, -4) };

        _collapse = HeaderButton("▾", L.T("Sbalit / rozbalit panel"));
        // Only the flag changes here; nothing visible changes until Apply runs.
        _collapse.Click += (_, _) => { Collapsed = !Collapsed; Manager.Changed(this); };

        var close = HeaderButton("✕", L.T("Skrýt panel (vrátíte ho v menu Zobrazení → Panely této stránky nebo pravým tlačítkem na záhlaví jiného panelu)"));
        close.Click += (_, _) => { Hidden = true; Manager.Changed(this); };

        ctrl.Children.Add(_collapse);
        ctrl.Children.Add(close);
        DockPanel.SetDock(ctrl, Dock.Right);
        // Inserted first with Dock.Right, so the buttons take the right edge before the header's
        // other children share the remaining space.
        _parts.Header.Children.Insert(0, ctrl);

        // Tažení za celé záhlaví (kromě tlačítek): kurzor křížku ukazuje,
        // že se panel dá přesunout.
        _parts.Header.Cursor = Cursors.SizeAll;
        _parts.Header.ToolTip = L.T("Táhněte za záhlaví = přesunout panel; pravé tlačítko = možnosti rozložení");
        _parts.Header.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Presses on the header buttons are ignored so their Click still fires; anywhere else
            // arms a drag and captures the mouse, so MouseMove keeps arriving even outside the
            // header.
            if (e.OriginalSource is DependencyObject src && FindParent<ButtonBase>(src) is not null) return;
            _dragStart = e.GetPosition(this);
            _dragArmed = true;
            _parts.Header.CaptureMouse();
            e.Handled = true;
        };
        _parts.Header.MouseLeftButtonUp += (_, _) =>
        {
            _dragArmed = false;
            if (_parts.Header.IsMouseCaptured) _parts.Header.ReleaseMouseCapture();
        };
        _parts.Header.MouseMove += (_, e) =>
        {
            if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed) return;
            // Example: with thresholds of 4 px, a move of (2, 3) returns, but (5, 0) starts the
            // drag because either axis is enough.
            var d = e.GetPosition(this) - _dragStart;
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
             && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragArmed = false;
            // Capture is released before DoDragDrop, which blocks until the drag ends; the finally
            // block restores opacity and clears the insertion line even when the drag is
            // cancelled.
            _parts.Header.ReleaseMouseCapture();
            Opacity = 0.55;
            try { DragDrop.DoDragDrop(this, new DataObject(DragFormat, this), DragDropEffects.Move); }
            finally
            {
                Opacity = 1;
                (Parent as PanelColumn)?.HideInsertion();
            }
        };

        // Kontextová nabídka záhlaví se staví až při otevření.
        _parts.Header.ContextMenuOpening += (_, _) => _parts.Header.ContextMenu = manager.BuildMenu(page, this);
        // Placeholder menu; the handler above replaces it with the manager's menu each time it
        // opens.
        _parts.Header.ContextMenu = new ContextMenu();

        // This is an invisible 8 px strip whose bottom margin is the card's bottom margin minus 4,
        // so it straddles the card's lower edge by 4 px on each side.
        _grip = new Thumb
        {
            Height = 8, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(18, 0, 18, card.Margin.Bottom - 4),
            Cursor = Cursors.SizeNS, ToolTip = L.T("Táhněte = změnit výšku panelu, dvojklik = automatická výška"),
            Template = TransparentThumb()
        };
        _grip.DragDelta += (_, e) =>
        {
            // The first delta starts from the rendered height, and each later delta adds to the
            // stored value with a floor of MinPanelHeight. Example: ActualHeight 200 dragged up
            // 150 gives max(90, 50) = 90. Relayout applies the fixed row at once, while saving
            // waits for DragCompleted.
            var h = CustomHeight > 0 ? CustomHeight : ActualHeight;
            CustomHeight = Math.Max(MinPanelHeight, h + e.VerticalChange);
            (Parent as PanelColumn)?.Relayout();
        };
        _grip.DragCompleted += (_, _) => manager.Changed(this);
        _grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A double-click sets the custom height back to 0, the value that means content or
            // fill sizing.
            if (e.ClickCount != 2) return;
            CustomHeight = 0;
            manager.Changed(this);
            e.Handled = true;
        };
        Children.Add(_grip);
    }

    /// Stránka, ke které panel patří.
    public string Page { get; }

    public string Id { get; }
    public string Title { get; }
    public Border Card { get; }

    /// Poměr rozdělení volného místa (0 = běžný panel dle obsahu).
    public double FillWeight { get; }

    public PanelManager Manager { get; }
    public int Order { get; set; }
    public bool Hidden { get; set; }
    public bool Collapsed { get; set; }

    /// Výška táhnutím uložená uživatelem; 0 = dle obsahu / poměru.
    public double CustomHeight { get; set; }

    /// <summary>
    /// Hidden removes the whole panel from layout, while Collapsed keeps only the header, swaps the
    /// arrow glyph and hides the grip.
    /// </summary>
    public void Apply()
    {
        Visibility = Hidden ? Visibility.Collapsed : Visibility.Visible;
        _parts.Content.Visibility = Collapsed ? Visibility.Collapsed : Visibility.Visible;
        _collapse.Content = Collapsed ? "▸" : "▾";
        _grip.Visibility = Collapsed ? Visibility.Collapsed : Visibility.Visible; // sbalený se neroztahuje
    }

    private static Button HeaderButton(string text, string tip)
    {
        var b = new Button
        {
            Content = text, Width = 28, Height = 26, MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 0, 0), FontSize = 13, ToolTip = tip,
            Focusable = false,
            Cursor = Cursors.Arrow
        };
        return Theme.Ghost(b);
    }

    private static ControlTemplate TransparentThumb()
    {
        // A transparent background, not a null one, keeps the whole thumb area hit-testable while
        // drawing nothing.
        var fe = new FrameworkElementFactory(typeof(Border));
        fe.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = fe };
    }

    /// <summary>
    /// Walks upward using the visual parent for Visual nodes and the logical parent otherwise, so
    /// it also works from text elements inside a button. Returns the nearest match, which may be
    /// child itself, or null if there is none.
    /// </summary>
    internal static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var p = child; p is not null;
             p = p is Visual ? VisualTreeHelper.GetParent(p)
                             : LogicalTreeHelper.GetParent(p))
            if (p is T t) return t;
        return null;
    }
}

/// Svislý sloupec panelů s drag & drop převětvováním.
public sealed class PanelColumn : Grid
{
    /// <summary>
    /// Children and rows are rebuilt from this list on every Relayout, so this list, not Children,
    /// decides which panels the column holds.
    /// </summary>
    private readonly List<LayoutPanel> _panels = [];
    /// <summary>
    /// Index among visible panels from the last DragOver; -1 means there is no target.
    /// </summary>
    private int _insertIndex = -1;
    private InsertionAdorner? _adorner;

    public PanelColumn(string page)
    {
        Page = page;
        AllowDrop = true;
        Background = Brushes.Transparent; // ať má sloupec čím chytat přetažení
        DragOver += OnDragOver;
        // DragLeave also fires when the pointer moves onto a child panel, so the line is hidden
        // only when the point really lies outside the column.
        DragLeave += (_, e) => { if (!new Rect(RenderSize).Contains(e.GetPosition(this))) HideInsertion(); };
        Drop += OnDrop;
    }

    /// Stránka, ke které tento sloupec patří (panely se sem nepřetáhnou z jiné stránky).
    public string Page { get; }

    public IReadOnlyList<LayoutPanel> Panels => _panels;

    public void Add(LayoutPanel panel) => _panels.Add(panel);

    public void Relayout()
    {
        // Hidden panels still get a row, sized Auto. A collapsed panel is sized Auto, a
        // CustomHeight gives a fixed pixel row, and a positive FillWeight gives a star row.
        // Example: weights 1 and 3 split the leftover height 25% and 75%.
        _panels.Sort((a, b) => a.Order.CompareTo(b.Order));
        Children.Clear();
        RowDefinitions.Clear();
        for (var i = 0; i < _panels.Count; i++)
        {
            var p = _panels[i];
            p.Apply();
            var height = p.Hidden || p.Collapsed
                ? GridLength.Auto
                : p.CustomHeight > 0
                    ? new GridLength(p.CustomHeight)
                    : p.FillWeight > 0
                        ? new GridLength(p.FillWeight, GridUnitType.Star)
                        : GridLength.Auto;
            RowDefinitions.Add(new RowDefinition { Height = height });
            SetRow(p, i);
            Children.Add(p);
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Refuses foreign data and panels from another page.
        if (e.Data.GetData(LayoutPanel.DragFormat) is not LayoutPanel panel || panel.Page != Page)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Move;

        // Krajní auto-scroll: při tažení těsně nad/pod viditelnou částí se stránka sama
        // posouvá (jinak by šlo panel zahodit jen do aktuálně viditelného prostoru).
        if (LayoutPanel.FindParent<ScrollViewer>(this) is { } sv)
        {
            var cy = e.GetPosition(sv).Y;
            // Within 40 px of the viewport's top or bottom, each DragOver scrolls 20 px in that
            // direction.
            if (cy < EdgeScrollBand) sv.ScrollToVerticalOffset(sv.VerticalOffset - EdgeScrollStep);
            else if (cy > sv.ViewportHeight - EdgeScrollBand) sv.ScrollToVerticalOffset(sv.VerticalOffset + EdgeScrollStep);
        }

        var py = e.GetPosition(this).Y;
        // The index counts non-hidden panels only, the same way OnDrop resolves it. Example:
        // panels at 0–100 and 100–300 with the pointer at 120. The first midpoint, 50, does not
        // match and the second, 200, does, giving index 1 with the line at 100.
        var visible = _panels.Where(pp => pp.Hidden == false).ToList();
        var index = visible.Count; // výchozí: na konec
        var lineY = visible.Count == 0 ? 0 : visible[^1].TranslatePoint(new Point(0, visible[^1].ActualHeight), this).Y;
        for (var i = 0; i < visible.Count; i++)
        {
            var mid = visible[i].TranslatePoint(new Point(0, 0), this).Y + visible[i].ActualHeight / 2;
            if (py < mid) { index = i; lineY = visible[i].TranslatePoint(new Point(0, 0), this).Y; break; }
        }
        _insertIndex = index;
        ShowInsertion(lineY);
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Read before HideInsertion, which resets the index to -1.
        var index = _insertIndex;
        HideInsertion();
        if (e.Data.GetData(LayoutPanel.DragFormat) is not LayoutPanel dragged || dragged.Page != Page || index < 0) return;

        var visible = _panels.Where(p => !p.Hidden).ToList();
        var anchor = index < visible.Count ? visible[index] : null;
        // Dropping a panel directly before itself changes nothing.
        if (anchor == dragged) return;

        // Přenos mezi sloupci v rámci stránky.
        if (dragged.Parent is PanelColumn source && source != this)
        {
            // The source column relayouts first, which clears its Children, so the panel is
            // detached from the old grid before this column adds it.
            source._panels.Remove(dragged);
            source.Relayout();
            _panels.Add(dragged);
        }

        // The panel is inserted before the anchor, or at the end when there is none, and hidden
        // panels keep their relative place. Order is then renumbered 0..n-1.
        var order = _panels.Where(p => p != dragged).ToList();
        var a = anchor is null ? order.Count : order.IndexOf(anchor);
        order.Insert(a < 0 ? order.Count : a, dragged);
        for (var i = 0; i < order.Count; i++) order[i].Order = i;
        Relayout();
        dragged.Manager.SaveColumn(this);
        e.Handled = true;
    }

    private void ShowInsertion(double y)
    {
        var layer = AdornerLayer.GetAdornerLayer(this);
        // Without an adorner layer no line is drawn, but the index from DragOver is still kept.
        if (layer is null) return;
        if (_adorner is null)
        {
            _adorner = new InsertionAdorner(this);
            // One adorner is created and reused; later calls only move it.
            layer.Add(_adorner);
        }
        _adorner.Y = y;
    }

    internal void HideInsertion()
    {
        if (_adorner is null) return;
        AdornerLayer.GetAdornerLayer(this)?.Remove(_adorner);
        _adorner = null;
        _insertIndex = -1;
    }

    /// Pásmo u okraje viewportu, ve kterém se při tažení sloupce sám posouvá stránka.
    private const double EdgeScrollBand = 40;
    /// O kolik pixelů se stránka posune za jeden event.
    private const double EdgeScrollStep = 20;

    /// Tenká vodorovná čára v místě vkládání.
    private sealed class InsertionAdorner : Adorner
    {
        private double _y;

        public InsertionAdorner(UIElement adorned) : base(adorned) => IsHitTestVisible = false;

        public double Y
        {
            get => _y;
            set { _y = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Uses the SN.Accent brush resource when it is found, otherwise a fixed blue.
            var pen = new Pen(TryFindResource("SN.Accent") as Brush ?? Brushes.DodgerBlue, 4)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var w = AdornedElement.RenderSize.Width;
            // Clamping to 2..height-2 keeps the 4 px round-capped line visible at the column
            // edges, and Max keeps the range valid for columns under 4 px tall.
            var y = Math.Clamp(_y, 2, Math.Max(2, AdornedElement.RenderSize.Height - 2));
            dc.DrawLine(pen, new Point(10, y), new Point(w - 10, y));
        }
    }
}
