/*
 * Builds the main window's interface in code and switches its layout as the window is resized.
 * DataGrid columns, sheet cards, row and cell styles and the page panels menu are all made from
 * FrameworkElementFactory trees, bindings and resource references. The constructor fixes the
 * order: view model, canvas, theme, panels, pages, then the docked shell with the home view
 * overlaid on it. After that, size, key, drag-and-drop and theme events keep the window in step
 * with the view model. UpdateLayoutMode compares each size-derived flag with its cached value and
 * only reapplies visibility, widths and panel stacking when a flag flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Editor;
using PelmeTix.Licensing;

namespace PelmeTix.App;

public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// Each cell holds a delete button. Its DataContext is the row's PartRowViewModel, but
    /// enablement must follow the main view model, so IsEnabled binds to _vm through an explicit
    /// Source instead of the cell's DataContext.
    /// </summary>
    private DataGridTemplateColumn DeleteColumn(DataGrid grid)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(Button.ContentProperty, "🗑");
        button.SetValue(FrameworkElement.WidthProperty, 34d);
        button.SetValue(FrameworkElement.MinHeightProperty, 30d);
        button.SetValue(Control.PaddingProperty, new Thickness(0));
        button.SetValue(Control.FontSizeProperty, 15d);
        button.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        button.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        // Stops the button from taking keyboard focus when clicked.
        button.SetValue(UIElement.FocusableProperty, false);
        button.SetValue(FrameworkElement.ToolTipProperty, L.T("Odebrat díl z projektu (vrátit lze Ctrl+Z)"));
        button.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(MainViewModel.IsEditable)) { Source = _vm });
        button.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, _) =>
        {
            // Only rows backed by a PartRowViewModel act; any other DataContext makes the click do
            // nothing.
            if ((s as FrameworkElement)?.DataContext is not PartRowViewModel clicked) return;

            var selected = grid.SelectedItems.OfType<PartRowViewModel>().ToList();
            // Deletes the whole selection only when several rows are selected and the clicked row
            // is one of them. With A, B and C selected, clicking B removes all three. Clicking an
            // unselected D removes only D. With only A selected, clicking A also removes only A.
            var ids = selected.Count > 1 && selected.Contains(clicked)
                    ? selected.Select(r => r.Id).ToList()
                    : new List<Guid> { clicked.Id };

            // The same id list is checked and then executed, so the command never runs for a list
            // it would refuse.
            if (_vm.RemovePartsCommand.CanExecute(ids))
                _vm.RemovePartsCommand.Execute(ids);
        }));

        // The 46-pixel fixed and minimum width leaves room around the 34-pixel button. The column
        // is read-only, so the grid does not try to enter edit mode in it.
        return new DataGridTemplateColumn
        {
            Header = "",
            Width = 46,
            MinWidth = 46,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = button }
        };
    }

    private static DataTemplate RotationTemplate() =>
        ChoiceTemplate(PartOptions.RotationChoices, nameof(PartRowViewModel.RotationIndex),
            L.T("O kolik stupňů smí nesting díl otáčet. Jemnější krok = lepší využití, ale delší výpočet. Vlastní krok nebo seznam úhlů: vlastnosti dílu v kroku 1."));

    private static DataTemplate PriorityTemplate(string path, string tooltip) =>
        ChoiceTemplate(PartOptions.PriorityChoices, path, tooltip);

    /// <summary>
    /// Each cell is a ComboBox whose SelectedIndex binds two-way to path. The bound property
    /// therefore holds a position in items, and the order of items must match what that property
    /// expects. PropertyChanged pushes each pick to the source at once instead of waiting for lost
    /// focus. Resource references for background and foreground are resolved again when the theme
    /// resources change.
    /// </summary>
    private static DataTemplate ChoiceTemplate(IReadOnlyList<string> items, string path, string tooltip)
    {
        var combo = new FrameworkElementFactory(typeof(ComboBox));
        combo.SetValue(ItemsControl.ItemsSourceProperty, items);
        combo.SetBinding(Selector.SelectedIndexProperty,
            new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        combo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        combo.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        combo.SetResourceReference(Control.BackgroundProperty, "SN.Surface");
        combo.SetResourceReference(Control.ForegroundProperty, "SN.Text");
        combo.SetValue(FrameworkElement.ToolTipProperty, tooltip);
        return new DataTemplate { VisualTree = combo };
    }

    /// <summary>
    /// An iterator, so each enumeration builds fresh column objects for quantity, rotation and
    /// mirroring, in that order.
    /// </summary>
    private static IEnumerable<DataGridColumn> PartOptionColumns(string quantityHeader)
    {
        // The quantity header comes from the caller, so different grids can label the same stepper
        // column differently.
        yield return TemplateColumn(quantityHeader, 136,
            StepperTemplate(nameof(PartRowViewModel.QuantityText), nameof(PartRowViewModel.DecrementCommand),
                nameof(PartRowViewModel.IncrementCommand),
                L.T("Počet kusů (0 = díl se nenestuje). Šipky ↑ ↓ přidají / uberou kus, Enter potvrdí.")));
        yield return TemplateColumn(L.T("Otáčení"), 134, RotationTemplate());
        yield return CheckColumn(L.T("Zrcadlit"), nameof(PartRowViewModel.MirrorAllowed),
            L.T("Nesting smí díl zrcadlit (převrátit). Nepovolujte u dílů, kde záleží na líci a rubu (fólie, broušený povrch)."), 84);
    }

    /// <summary>
    /// Width is also used as the minimum width, so the user cannot shrink the checkbox column below
    /// it. The default is 40.
    /// </summary>
    private static DataGridTemplateColumn CheckColumn(string header, string path, string tooltip, double width = 40)
    {
        var check = new FrameworkElementFactory(typeof(CheckBox));
        // Two-way with PropertyChanged writes every tick straight to the row property.
        check.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        check.SetValue(FrameworkElement.ToolTipProperty, tooltip);

        return new DataGridTemplateColumn
        {
            Header = header,
            Width = width,
            MinWidth = width,
            CellTemplate = new DataTemplate { VisualTree = check }
        };
    }

    /// <summary>
    /// The tab card stacks a thumbnail, a title and a subtitle inside a border that draws only a
    /// 3-pixel bottom edge. The edge brush comes from HasProblem through a converter.
    /// </summary>
    private static DataTemplate SheetTabTemplate()
    {
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2));

        var thumb = new FrameworkElementFactory(typeof(Image));
        thumb.SetBinding(Image.SourceProperty, new Binding(nameof(SheetTabViewModel.Thumbnail)));
        thumb.SetBinding(UIElement.OpacityProperty, new Binding(nameof(SheetTabViewModel.ThumbnailOpacity)));
        // A fixed 140 height with a 240 maximum width and uniform stretch keeps every tab the same
        // height whatever the sheet's aspect ratio.
        thumb.SetValue(FrameworkElement.HeightProperty, 140d);
        thumb.SetValue(FrameworkElement.MaxWidthProperty, 240d);
        thumb.SetValue(Image.StretchProperty, Stretch.Uniform);
        thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 3));
        stack.AppendChild(thumb);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetTabViewModel.Title)));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetValue(TextBlock.FontSizeProperty, 14d);
        name.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        stack.AppendChild(name);

        var size = new FrameworkElementFactory(typeof(TextBlock));
        size.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetTabViewModel.Subtitle)));
        size.SetValue(TextBlock.FontSizeProperty, 12d);
        size.SetValue(UIElement.OpacityProperty, 0.8);
        size.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        stack.AppendChild(size);

        var card = new FrameworkElementFactory(typeof(Border));
        card.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 3));
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        card.SetValue(Border.PaddingProperty, new Thickness(2));
        card.SetBinding(Border.BorderBrushProperty,
            new Binding(nameof(SheetTabViewModel.HasProblem)) { Converter = Ui.BoolToBrush.ErrorRed });
        card.AppendChild(stack);

        return new DataTemplate { VisualTree = card };
    }

    /// <summary>
    /// The overview card's width binds to Tag on the nearest ListBox ancestor (level 1). Whatever
    /// hosts the list can therefore size every card at once by setting that Tag.
    /// </summary>
    private static DataTemplate SheetOverviewTemplate()
    {
        var widthSource = new Binding("Tag")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBox), 1)
        };
        var card = new FrameworkElementFactory(typeof(StackPanel));
        card.SetBinding(FrameworkElement.WidthProperty, widthSource);

        // The title is docked left and the subtitle fills the rest right-aligned. Both trim with
        // an ellipsis when the card is too narrow.
        var head = new FrameworkElementFactory(typeof(DockPanel));
        head.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 6));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetTabViewModel.Title)));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetValue(TextBlock.FontSizeProperty, 15d);
        name.SetValue(DockPanel.DockProperty, Dock.Left);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        head.AppendChild(name);
        var size = new FrameworkElementFactory(typeof(TextBlock));
        size.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetTabViewModel.Subtitle)));
        size.SetValue(TextBlock.FontSizeProperty, 12.5);
        size.SetValue(UIElement.OpacityProperty, 0.8);
        size.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
        size.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        size.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
        size.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        head.AppendChild(size);
        card.AppendChild(head);

        var thumb = new FrameworkElementFactory(typeof(Image));
        thumb.SetBinding(Image.SourceProperty, new Binding(nameof(SheetTabViewModel.Thumbnail)));
        thumb.SetBinding(UIElement.OpacityProperty, new Binding(nameof(SheetTabViewModel.ThumbnailOpacity)));
        thumb.SetValue(Image.StretchProperty, Stretch.Uniform);
        thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        card.AppendChild(thumb);

        // In a DockPanel the docked children are measured first and the last child fills what is
        // left. BurnText, docked right and added first, keeps its full width, and FormatText takes
        // the remainder and is trimmed if needed.
        var foot = new FrameworkElementFactory(typeof(DockPanel));
        foot.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 5, 2, 0));
        var usage = new FrameworkElementFactory(typeof(TextBlock));
        usage.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetTabViewModel.BurnText)));
        usage.SetValue(TextBlock.FontSizeProperty, 15d);
        usage.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        usage.SetValue(DockPanel.DockProperty, Dock.Right);
        usage.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        usage.SetResourceReference(TextBlock.ForegroundProperty, "SN.Accent");
        foot.AppendChild(usage);
        var fmt = new FrameworkElementFactory(typeof(TextBlock));
        fmt.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetTabViewModel.FormatText)));
        fmt.SetValue(TextBlock.FontSizeProperty, 12d);
        fmt.SetValue(UIElement.OpacityProperty, 0.7);
        fmt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        fmt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        foot.AppendChild(fmt);
        card.AppendChild(foot);

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.PaddingProperty, new Thickness(9));
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        // The bottom edge is 4 pixels against 1 on the other sides, so the HasProblem-driven brush
        // shows mostly as a bar under the card.
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 4));
        border.SetResourceReference(Border.BackgroundProperty, "SN.Surface");
        border.SetBinding(Border.BorderBrushProperty,
            new Binding(nameof(SheetTabViewModel.HasProblem)) { Converter = Ui.BoolToBrush.ErrorRed });
        border.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        border.SetValue(FrameworkElement.ToolTipProperty, L.T("Klik = otevřít plech k úpravám · kolečko myši = přiblížit / oddálit · tažení = posun"));
        border.AppendChild(card);

        return new DataTemplate { VisualTree = border };
    }

    /// <summary>
    /// The row style is BasedOn whatever implicit DataGridRow style the application resources hold
    /// at call time, or none if there is none. Because that base is captured here, the theme-change
    /// handler in the constructor builds new styles instead of reusing old ones. Rows show
    /// IssueText as a tooltip and switch to IndianRed text while HasError is true.
    /// </summary>
    private static Style CreatePartRowStyle()
    {
        var baseStyle = Application.Current?.TryFindResource(typeof(DataGridRow)) as Style;
        var style = new Style(typeof(DataGridRow), baseStyle);
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
            new Binding(nameof(PartRowViewModel.IssueText))));
        var problem = new DataTrigger
        {
            Binding = new Binding(nameof(PartRowViewModel.HasError)),
            Value = true
        };
        problem.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.IndianRed));
        style.Triggers.Add(problem);
        return style;
    }

    /// <summary>
    /// Cells of rows whose IsChecked is true get the SN.AccentSoft background. A
    /// DynamicResourceExtension as the setter value is resolved as a resource reference where the
    /// style is applied, not fixed when the style is built.
    /// </summary>
    private static Style CreatePartCellStyle()
    {
        var baseStyle = Application.Current?.TryFindResource(typeof(DataGridCell)) as Style;
        var style = new Style(typeof(DataGridCell), baseStyle);

        var marked = new DataTrigger
        {
            Binding = new Binding(nameof(PartRowViewModel.IsChecked)),
            Value = true
        };
        marked.Setters.Add(new Setter(Control.BackgroundProperty,
            new DynamicResourceExtension("SN.AccentSoft")));
        style.Triggers.Add(marked);
        return style;
    }

    /// <summary>
    /// The empty placeholder gives the item a child, so WPF treats it as a submenu and raises
    /// SubmenuOpened. The real entries are then rebuilt on every open for whichever page is
    /// current.
    /// </summary>
    private MenuItem PanelsMenu()
    {
        var item = new MenuItem { Header = L.T("_Panely této stránky") };
        item.Items.Add(new MenuItem());
        item.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened is a routed event that also bubbles up from nested submenus. Without
            // this check, opening a child submenu would clear the list it belongs to.
            if (!ReferenceEquals(e.OriginalSource, item)) return;
            item.Items.Clear();
            // Clamping keeps the lookup inside PageIds. With four ids, a step of 5 reads index 3
            // and a step of -1 reads index 0.
            var pageId = PageIds[Math.Clamp(_vm.CurrentStep, 0, PageIds.Length - 1)];
            foreach (var entry in _panels.MenuItems(pageId, null))
                item.Items.Add(entry);
        };
        return item;
    }

    /// <summary>
    /// A depth-first, pre-order search. Each child is tested before its subtree, so the first match
    /// in document order wins; null means no descendant matches.
    /// </summary>
    private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindChild<T>(child);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>
    /// The walk starts with the node itself, so a child that already is a T is returned. Visual and
    /// Visual3D nodes step to their visual parent. Other nodes, such as content elements, use the
    /// logical parent, because VisualTreeHelper.GetParent accepts only visuals.
    /// </summary>
    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var node = child;
        while (node != null)
        {
            if (node is T match) return match;
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        // The window is handed to the view model as its IUiServices before any page is built.
        vm.AttachUi(this);

        // Width and Height only take effect as the restored size, because the window starts
        // maximized.
        Width = 1500;
        Height = 920;
        MinWidth = 640;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        Ui.Bind<MainWindow>(this, TitleProperty, nameof(MainViewModel.WindowTitle), BindingMode.OneWay);

        _canvas = new NestCanvas(vm);
        ApplyTheme();
        // Besides reapplying the theme, every part grid gets new row and cell styles, because the
        // old ones are BasedOn styles found before the switch.
        vm.ThemeChanged += (_, _) =>
        {
            ApplyTheme();
            foreach (var grid in _partGrids)
            {
                grid.RowStyle = CreatePartRowStyle();
                grid.CellStyle = CreatePartCellStyle();
            }
        };

        // The panel manager must exist before the canvas panel and the pages are built, and before
        // UpdateLayoutMode calls SetStacked on it.
        _panels = new PanelManager(vm);
        _canvasPanel = BuildCanvasPanel();

        _pages.Add(BuildPartsPage());
        _pages.Add(BuildSheetsPage());
        _pages.Add(BuildNestingPage());
        _pages.Add(BuildExportPage());

        FontFamily = Theme.UiFont;
        FontSize = 14.5;
        Icon = Logo.Image;
        SetResourceReference(BackgroundProperty, "SN.Background");
        SetResourceReference(ForegroundProperty, "SN.Text");

        // DockPanel lays out docked children in the order they are added. The rail, added first,
        // spans the full height. Header and step strip stack at the top to its right, the
        // navigation bar sits at the bottom, and _stepHost, added last, fills the rest.
        var dock = new DockPanel();
        _rail = BuildRail();
        DockPanel.SetDock(_rail, Dock.Left);
        dock.Children.Add(_rail);
        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        _stepStrip = BuildStepStrip();
        DockPanel.SetDock(_stepStrip, Dock.Top);
        dock.Children.Add(_stepStrip);
        var nav = BuildNavigationBar();
        DockPanel.SetDock(nav, Dock.Bottom);
        dock.Children.Add(nav);
        dock.Children.Add(_stepHost);

        // The dock and the home view share one Grid cell, so the home view, added later, covers
        // the whole shell while it is visible.
        var root = new Grid();
        root.Children.Add(dock);
        _home = new HomeView(vm, HideHome);
        root.Children.Add(_home);
        Content = root;

        // The home view starts hidden when the project already has parts.
        if (vm.State.Parts.Count > 0) _home.Visibility = Visibility.Collapsed;

        ShowStep(vm.CurrentStep);

        vm.PropertyChanged += OnViewModelPropertyChanged;
        // Both events call UpdateLayoutMode. Before layout the actual size is zero and the method
        // returns without doing anything.
        SizeChanged += (_, _) => UpdateLayoutMode();
        Loaded += (_, _) => UpdateLayoutMode();
        BuildInputBindings();
        // Escape leaves full screen only when no TextBox has focus and no drag or selection is
        // active, so Escape still reaches those. The event is marked handled only when full screen
        // is actually exited.
        PreviewKeyDown += (_, e) =>
        {
            if (!_fullScreen || e.Key != System.Windows.Input.Key.Escape) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
            if (_vm.Drag != null || _vm.Selection.Count > 0) return;
            ExitFullScreen();
            e.Handled = true;
        };
        Closing += OnClosing;

        AllowDrop = true;
        // Only file drops are accepted. The cursor shows Copy while the project is editable and
        // None otherwise.
        DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Effects = _vm.IsEditable ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += async (_, e) =>
        {
            // Handled is set before the await, because the event routing finishes while the files
            // are still opening.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            e.Handled = true;
            await _vm.OpenFilesAsync(paths);
        };
        RefreshRecentMenu();
    }

    /// <summary>
    /// Passed to HomeView as its close callback. It also clears the flag that ShowHome sets.
    /// </summary>
    private void HideHome()
    {
        _homeShownByUser = false;
        _home.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Worked example: at 1000×800 the window is neither tall nor narrow but is compact (under
    /// 1200), so the rail hides and the step strip shows while pages stay side by side. At 800×1000
    /// it is tall, narrow and compact, so both the part pages and the canvas pages stack.
    /// </summary>
    private void UpdateLayoutMode()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;

        var tall = height > width;
        var narrow = width < 900;

        var compact = tall || width < 1200;
        if (compact != _compactLayout)
        {
            _compactLayout = compact;
            _rail.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _stepStrip.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _navCursor.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _navStatus.MaxWidth = compact ? 300 : 560;
            _navNext.MinWidth = compact ? 150 : 190;
        }
        // Evaluated on every call, independent of the compact switch: below 760 pixels wide the
        // status text is hidden.
        _navStatus.Visibility = width < 760 ? Visibility.Collapsed : Visibility.Visible;

        var stackPartPages = tall || narrow;
        if (stackPartPages != _stackedParts)
        {
            _stackedParts = stackPartPages;
            _panels.SetStacked("parts", stackPartPages);
            _panels.SetStacked("sheets", stackPartPages);
        }

        var canvasStackingChanged = false;
        if (narrow != _stackedCanvasPages)
        {
            _stackedCanvasPages = narrow;
            _panels.SetStacked("nesting", narrow);
            _panels.SetStacked("export", narrow);
            canvasStackingChanged = true;
        }

        // The canvas refit is queued at Loaded priority so it runs after layout has applied the
        // new arrangement. It is triggered only by a change of orientation or of canvas stacking.
        var orientationChanged = tall != _tallWindow;
        _tallWindow = tall;
        if (orientationChanged || canvasStackingChanged)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => _canvas.FitToSheet()));
    }

    /// <summary>
    /// Refreshes the home view before showing it, and records that the user opened it, unlike the
    /// automatic state at startup.
    /// </summary>
    private void ShowHome()
    {
        _home.Refresh();
        _homeShownByUser = true;
        _home.Visibility = Visibility.Visible;
    }
}
