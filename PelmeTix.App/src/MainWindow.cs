/*
 * Builds the window's reusable pieces in code: three-column split layouts, a flat text-box
 * template with a focus accent, part grids that filter by order and start drag-and-drop, and
 * numeric steppers (a text box between − and + buttons). Each stepper's text box uses a delayed
 * two-way binding. Shared static handlers give it select-all, commit and revert on keys, and
 * arrow-key stepping, and restore the value when the box is left blank. The many fields hold
 * layout and mode state for the window, and the drag fields are shared by the mouse handlers in
 * EnablePartDrag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelmeTix.Domain;
using PelmeTix.Infrastructure;
using PelmeTix.Persistence;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Licensing;

namespace PelmeTix.App;

public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// Debounce for stepper bindings in milliseconds: with UpdateSourceTrigger.PropertyChanged the
    /// source is written only after typing pauses this long, so typing "12" quickly pushes 12
    /// rather than 1 and then 12.
    /// </summary>
    const int StepperDelayMs = 400;
    readonly MainViewModel _vm;
    readonly NestCanvas _canvas;
    readonly ContentControl _stepHost = new();
    readonly ContentControl _canvasSlotNesting = new();
    readonly ContentControl _canvasSlotExport = new();
    readonly List<FrameworkElement> _pages = new();
    readonly PanelManager _panels;
    /// <summary>
    /// Every grid made by CreatePartsGrid is added here, so this list holds all the part grids
    /// built so far.
    /// </summary>
    readonly List<DataGrid> _partGrids = new();
    DockPanel _canvasPanel = null!;
    HomeView? _home;
    bool _homeShownByUser;
    DataGrid _partsGrid = null!;
    ListBox _stocksList = null!;
    MenuItem _recentMenu = null!;
    /// <summary>
    /// Press position relative to the window root, taken on mouse down and compared on mouse move
    /// against the system drag thresholds.
    /// </summary>
    Point _dragStart;
    /// <summary>
    /// True only when the press landed inside a row and not on a scroll bar; it is cleared when a
    /// drag starts, so one press starts at most one drag.
    /// </summary>
    bool _dragFromRow;
    Border _rail = null!;
    Border _stepStrip = null!;
    Button _navNext = null!;
    TextBlock _navStatus = null!;
    TextBlock _navCursor = null!;
    bool _compactLayout;
    bool _tallWindow;
    readonly List<FrameworkElement> _bottomBarRight = new();
    bool _stackedParts;
    bool _stackedCanvasPages;
    bool _fullScreen;
    object? _normalContent;
    WindowStyle _normalStyle;
    WindowState _normalState;
    DockPanel? _fullScreenRoot;
    readonly ContentControl _fullScreenHost = new();
    Grid? _nestingGrid;
    GridLength[]? _savedColumns;
    double[]? _savedMinWidths;
    Action<bool>? _setOverview;
    bool _overviewOn;
    SketchWindow? _drawing;
    /// <summary>
    /// Columns 0 and 2 hold content and each keeps at least 260 wide, so the layout needs at least
    /// 525 with the 5-wide splitter in the Auto middle column; callers fill the outer columns with
    /// Place.
    /// </summary>
    static Grid ThreeColumns(GridLength left, GridLength right)
    {
        var g = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition { Width = left, MinWidth = 260 },
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = right, MinWidth = 260 }
        }};
        AddSplitter(g, 1);
        return g;
    }
    static void AddSplitter(Grid grid, int column)
    {
        // PreviousAndNext makes a drag resize the two neighbouring columns, not the splitter's own
        // Auto column, and Focusable false keeps the splitter out of keyboard focus.
        var s = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Focusable = false
        };
        Grid.SetColumn(s, column);
        grid.Children.Add(s);
    }
    static void Place(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
    static TextBlock PageHeader(string title, string subtitle) => new() { Text = subtitle, Visibility = Visibility.Collapsed };
    static Style CreateCenteredText()
    {
        // Based on the text column's default element style, so those defaults are kept while text
        // is centred vertically and cut with an ellipsis; sealing lets one instance be shared.
        var style = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle);
        style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Seal();
        return style;
    }
    /// <summary>
    /// Built once and sealed, so every text box that uses it shares one template instance.
    /// </summary>
    internal static readonly ControlTemplate PlainBoxTemplate = CreatePlainBoxTemplate();
    static ControlTemplate CreatePlainBoxTemplate()
    {
        // The border is named "Bd" so the focus trigger's setters can target it by name.
        var borderFactory = new FrameworkElementFactory(typeof(Border), "Bd");
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

        // PART_ContentHost is the named part where a TextBox puts its editable text; its scroll
        // bars are hidden and it takes no focus of its own, so focus stays on the TextBox.
        var contentFactory = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        contentFactory.SetValue(UIElement.FocusableProperty, false);
        contentFactory.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        contentFactory.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        contentFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        borderFactory.AppendChild(contentFactory);

        var template = new ControlTemplate(typeof(TextBox)) { VisualTree = borderFactory };
        // While focus is inside the box, the border takes the SN.Accent resource and a 2-thick
        // bottom edge; otherwise it shows the template-bound brush and thickness.
        var accent = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        accent.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SN.Accent"), "Bd"));
        accent.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 2), "Bd"));
        template.Triggers.Add(accent);
        template.Seal();
        return template;
    }
    static TextBlock Note(string text) =>
        Theme.Muted(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 2) });
    static TextBlock Big(string path) =>
        Ui.BoundText(path, size: 15);
    PartPreview CreatePartPreview(bool showDimensions, string emptyText)
    {
        var preview = new PartPreview { ShowDimensions = showDimensions, EmptyText = emptyText, MinHeight = 120 };
        Ui.Bind(preview, PartPreview.PartProperty, nameof(MainViewModel.PreviewPart));
        Ui.Bind(preview, PartPreview.UnitsProperty, nameof(MainViewModel.Units));
        return preview;
    }
    DataGrid CreatePartsGrid()
    {
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowStyle = CreatePartRowStyle(), CellStyle = CreatePartCellStyle(),
            IsSynchronizedWithCurrentItem = false };
        // Each grid gets its own view over the shared Parts collection, and rows show only when
        // MatchesOrderFilter accepts them; a filter is not re-run on its own, so
        // OrderFilterChanged calls Refresh.
        var view = new System.Windows.Data.ListCollectionView(_vm.Parts) { Filter = o => o is PartRowViewModel r && _vm.MatchesOrderFilter(r) };
        grid.ItemsSource = view;
        _vm.OrderFilterChanged += (_, _) => view.Refresh();
        StyleGrid(grid);
        // Only a selected row is passed on by Id; clearing the selection sends nothing to the view
        // model.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is PartRowViewModel row) _vm.SelectPart(row.Id);
        };
        _partGrids.Add(grid);
        return grid;
    }
    void EnablePartDrag(DataGrid grid)
    {
        grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _dragStart = e.GetPosition(null);
            // A press on the grid's scroll bar is excluded, so dragging a scroll thumb never
            // starts a part drag.
            _dragFromRow = e.OriginalSource is DependencyObject o && FindParent<DataGridRow>(o) != null
                           && FindParent<System.Windows.Controls.Primitives.ScrollBar>(o) == null;
        };
        grid.PreviewMouseMove += (_, e) =>
        {
            // The dragged part is the grid's selected row, which the row press has selected by the
            // time the mouse moves.
            if (!_dragFromRow || e.LeftButton != MouseButtonState.Pressed
                || grid.SelectedItem is not PartRowViewModel row) return;
            var delta = _dragStart - e.GetPosition(null);
            // The drag waits until movement passes the system minimum on at least one axis; a move
            // that stays under both minimums is ignored.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Cleared before DoDragDrop, which blocks until the drop ends, so later moves of the
            // same press cannot start a second drag.
            _dragFromRow = false;
            // The part is carried only as its Id string under the "PelmeTix.PartId" format. Drop
            // targets must read that format and parse it back.
            DragDrop.DoDragDrop(grid, new DataObject(NestCanvas.PartDragFormat, row.Id.ToString()), DragDropEffects.Copy);
        };
    }
    /// <summary>
    /// MinWidth equals Width, so the user cannot shrink the column below its set width; cells are
    /// display-only.
    /// </summary>
    static DataGridTemplateColumn TemplateColumn(string header, double width, DataTemplate template) =>
        new() { Header = header, Width = width, MinWidth = width, CellTemplate = template, IsReadOnly = true };
    /// <summary>
    /// Shows the image found at the given binding path on the row, scaled uniformly to fit the
    /// cell.
    /// </summary>
    static DataTemplate ImageTemplate(string path)
    {
        var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        factory.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding(path));
        factory.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        return new DataTemplate { VisualTree = factory };
    }
    /// <summary>
    /// An 8-wide rounded strip whose fill is bound to the row's ColorBrush.
    /// </summary>
    static DataTemplate ColorTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("ColorBrush"));
        factory.SetValue(FrameworkElement.WidthProperty, 8.0);
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 6, 2, 6));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        return new DataTemplate { VisualTree = factory };
    }
    static DataTemplate ColorChoiceTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // An empty binding path binds the text to the item itself.
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        panel.AppendChild(text);
        return new DataTemplate { VisualTree = panel };
    }
    /// <summary>
    /// When a stepper box loses focus while blank, RefreshFromSession is queued at Background
    /// priority so it runs after the current focus change. If the window or its MainViewModel
    /// DataContext is missing, nothing happens.
    /// </summary>
    static void RestoreBlankStepper(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || !string.IsNullOrWhiteSpace(box.Text)) return;
        var vm = Window.GetWindow(box)?.DataContext as MainViewModel;
        box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => vm?.RefreshFromSession()));
    }
    /// <summary>
    /// Template form of Stepper, where commands are bound by name against each item's data context.
    /// Children are added in the order −, box, +, and StepperKeyDown uses that order: the first
    /// button is decrement and the last is increment.
    /// </summary>
    static DataTemplate StepperTemplate(string textPath, string decrementCommand, string incrementCommand, string tooltip)
    {
        FrameworkElementFactory SmallButton(string text, string command, string tip)
        {
            var factory = new FrameworkElementFactory(typeof(Button));
            factory.SetValue(ContentControl.ContentProperty, text);
            factory.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new System.Windows.Data.Binding(command));
            factory.SetValue(FrameworkElement.MinHeightProperty, 26.0);
            factory.SetValue(FrameworkElement.WidthProperty, 28.0);
            factory.SetValue(Control.PaddingProperty, new Thickness(0, 0, 0, 0));
            factory.SetValue(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0));
            factory.SetValue(FrameworkElement.ToolTipProperty, tip);
            // The buttons take no focus, so clicking them leaves keyboard focus where it was, and
            // Tab skips them.
            factory.SetValue(UIElement.FocusableProperty, false);
            return factory;
        }
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        panel.AppendChild(SmallButton("−", decrementCommand, L.T("O kus méně")));
        var box = new FrameworkElementFactory(typeof(TextBox));
        box.SetBinding(TextBox.TextProperty,
            new System.Windows.Data.Binding(textPath) { Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged, Delay = StepperDelayMs });
        // Handlers added to the factory are attached to every TextBox the template creates.
        box.AddHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(RestoreBlankStepper));
        box.SetValue(FrameworkElement.WidthProperty, 52.0);
        box.SetValue(FrameworkElement.MinWidthProperty, 0.0);
        box.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center);
        box.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
        box.SetValue(FrameworkElement.ToolTipProperty, tooltip);
        box.SetResourceReference(Control.BackgroundProperty, "SN.Surface");
        box.SetResourceReference(Control.ForegroundProperty, "SN.Text");
        box.SetResourceReference(Control.BorderBrushProperty, "SN.Border");
        box.SetValue(Control.BorderThicknessProperty, new Thickness(1));
        box.SetValue(Control.TemplateProperty, PlainBoxTemplate);
        box.SetValue(FrameworkElement.HeightProperty, 28.0);
        box.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(StepperKeyDown));
        // Selecting all on focus makes typing replace the whole value.
        box.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, _) => ((TextBox)s).SelectAll()));
        box.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SelectAllOnFirstClick));
        panel.AppendChild(box);
        panel.AppendChild(SmallButton("+", incrementCommand, L.T("O kus více")));
        return new DataTemplate { VisualTree = panel };
    }
    /// <summary>
    /// Code-built stepper taking ICommand objects directly, with the same children order and
    /// keyboard handling as the template form; the box defaults to 60 wide against 52 in the
    /// template.
    /// </summary>
    static StackPanel Stepper(string textPath, ICommand decrement, ICommand increment, string tooltip, string? decrementTip = null, string? incrementTip = null, double width = 60)
    {
        Button SmallButton(string text, ICommand? command, string tip) => new()
        {
            Content = text, Command = command, MinHeight = 26, Width = 28, Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 1, 0), ToolTip = tip, Focusable = false
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        panel.Children.Add(SmallButton("−", decrement, decrementTip ?? L.T("O kus méně")));
        var box = new TextBox
        {
            Width = width,
            MinWidth = 0,
            Height = 28,
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = tooltip,
            Template = PlainBoxTemplate,
            BorderThickness = new Thickness(1)
        };
        box.SetResourceReference(Control.BackgroundProperty, "SN.Surface");
        box.SetResourceReference(Control.ForegroundProperty, "SN.Text");
        box.SetResourceReference(Control.BorderBrushProperty, "SN.Border");
        box.SetBinding(TextBox.TextProperty,
            new System.Windows.Data.Binding(textPath) { Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged, Delay = StepperDelayMs });
        // Same shared handlers as the template form, so both steppers behave alike on blank text,
        // keys and first click.
        box.LostKeyboardFocus += RestoreBlankStepper;
        box.PreviewKeyDown += StepperKeyDown;
        box.GotKeyboardFocus += (_, _) => box.SelectAll();
        box.PreviewMouseLeftButtonDown += SelectAllOnFirstClick;
        panel.Children.Add(box);
        panel.Children.Add(SmallButton("+", increment, incrementTip ?? L.T("O kus více")));
        return panel;
    }
    /// <summary>
    /// The first click into an unfocused box focuses it and selects all, and marking the click
    /// handled stops it from placing a caret and dropping that selection. Clicks made after the box
    /// has focus pass through as normal.
    /// </summary>
    static void SelectAllOnFirstClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox box || box.IsKeyboardFocusWithin) return;
        box.Focus();
        box.SelectAll();
        e.Handled = true;
    }
    /// <summary>
    /// Enter writes the text now instead of waiting for the binding delay, and Escape reloads the
    /// value from the source, dropping typed text. Up and Down first commit the text, then run the
    /// command of the last button (Up) or the first (Down) when it can run.
    /// </summary>
    static void StepperKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        switch (e.Key)
        {
            case Key.Enter:
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                box.SelectAll();
                e.Handled = true;
                break;
            case Key.Escape:
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                e.Handled = true;
                break;
            case Key.Up:
            case Key.Down:
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // Stepping happens only when the box's Parent is a Panel; otherwise the key still
                // commits, selects all and is handled.
                if (box.Parent is Panel panel)
                {
                    var buttons = panel.Children.OfType<Button>().ToList();
                    var target = e.Key == Key.Up ? buttons.LastOrDefault() : buttons.FirstOrDefault();
                    var command = target?.Command;
                    if (command is not null && command.CanExecute(target!.CommandParameter))
                        command.Execute(target.CommandParameter);
                }
                // Selecting all after each key leaves the new value ready to be typed over.
                box.SelectAll();
                e.Handled = true;
                break;
        }
    }
}
