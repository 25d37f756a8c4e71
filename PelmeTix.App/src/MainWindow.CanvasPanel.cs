/*
 * Builds the sheet area of the main window: a navigation row, a hint shown depending on whether a
 * sheet is current, and a grid that stacks the drawing canvas and a thumbnail overview of all
 * sheets. Only one of the two is visible at a time, and the overview toggle button switches
 * between them. The delegate `_setOverview` is also set here, so the canvas zoom event, a click on
 * a thumbnail and the view model's `OverviewUnfitted` property can all open or close the overview.
 * The combo boxes and the overview selection stay in sync with `_vm` in both directions. The
 * canvas context menu rebuilds its move-to-sheet submenu every time it opens.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using PelmeTix.Editor;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using PelmeTix.Persistence;

namespace PelmeTix.App;

/// <summary>
/// Hlavní okno – část s plátnem plechu: navigace mezi plechy, přehled všech plechů a kontextové menu plátna.
/// </summary>
public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// Returns the root DockPanel and attaches the context menu to `_canvas`. `_setOverview` is
    /// assigned only at the end, which is safe because the handlers that call it run later, when
    /// events fire.
    /// </summary>
    private DockPanel BuildCanvasPanel()
    {
        DockPanel root = new();
        var nav = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var prev = Ui.Button("◀", _vm.PrevSheetCommand, L.T("Předchozí plech (PgUp)"));
        var next = Ui.Button("▶", _vm.NextSheetCommand, L.T("Další plech (PgDn)"));
        // The buttons cannot take keyboard focus, so clicking them leaves focus where it was.
        prev.Focusable = next.Focusable = false;
        prev.MinWidth = next.MinWidth = 44;
        prev.FontSize = next.FontSize = 15;
        // Both are docked left in the order they are added, so prev appears left of next.
        DockPanel.SetDock(prev, Dock.Left);
        DockPanel.SetDock(next, Dock.Left);
        nav.Children.Add(prev);
        nav.Children.Add(next);
        var overviewToggle = new ToggleButton
        {
            Content = L.T("▦  Všechny plechy"),
            Margin = new Thickness(3),
            Padding = new Thickness(12, 5, 12, 5),
            MinHeight = 34,
            FontSize = 14,
            Focusable = false,
            ToolTip = L.T("Zobrazit všechny naskládané plechy najednou ve velkých náhledech (klik na plech ho otevře)"),
        };
        Icons.Decorate(overviewToggle);
        var sizeSlider = new Slider
        {
            Minimum = 140,
            Maximum = 1100,
            Value = 480,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
            ToolTip = L.T("Velikost náhledů"),
            Focusable = false,
            Visibility = Visibility.Collapsed,
        };
        var sizeLabel = new TextBlock { Text = L.T("Velikost:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        var fillCombo = new ComboBox
        {
            ItemsSource = PartFillNames.Select(f => f.Name).ToList(),
            MinWidth = 150,
            Margin = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            ToolTip = L.T("Vzhled dílů: plné barvy, světlé barvy, nebo jen barevný obrys"),
        };
        // FindIndex returns -1 if the current fill has no entry in PartFillNames, which clears the
        // selection. The range check in the SelectionChanged handler then ignores that -1.
        void SyncFill() => fillCombo.SelectedIndex = Array.FindIndex(PartFillNames, f => f.Style == _vm.PartFill);
        SyncFill();
        // Setting SelectedIndex from SyncFill also raises this event, which writes back the same
        // style it just read.
        fillCombo.SelectionChanged += (_, _) =>
        {
            if (fillCombo.SelectedIndex >= 0 && fillCombo.SelectedIndex < PartFillNames.Length)
                _vm.PartFill = PartFillNames[fillCombo.SelectedIndex].Style;
        };
        _vm.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so the combo resyncs in
            // that case too.
            if (e.PropertyName == null || e.PropertyName == nameof(MainViewModel.PartFill))
                SyncFill();
        };
        var fillLabel = new TextBlock { Text = L.T("Díly:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 2, 0) };
        // Right-docked children are laid out from the right edge in the order they are added. The
        // result is toggle, fill combo, fill label, view combo, view label, slider, size label.
        // Each label is added after its control, so it sits to the left of that control.
        DockPanel.SetDock(overviewToggle, Dock.Right);
        DockPanel.SetDock(sizeSlider, Dock.Right);
        DockPanel.SetDock(sizeLabel, Dock.Right);
        nav.Children.Add(overviewToggle);
        DockPanel.SetDock(fillCombo, Dock.Right);
        DockPanel.SetDock(fillLabel, Dock.Right);
        nav.Children.Add(fillCombo);
        nav.Children.Add(fillLabel);
        var viewCombo = new ComboBox
        {
            ItemsSource = SheetViewNames.Select(v => v.Name).ToList(),
            MinWidth = 96,
            Margin = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            ToolTip = L.T("Pohled na plech: na výšku jako v CypCutu (jen otočené zobrazení, rozmístění se nemění), na šířku, nebo automaticky podle tvaru okna"),
        };
        // Works like SyncFill: a view mode with no entry in SheetViewNames gives -1, and the
        // selection is cleared.
        void SyncView() => viewCombo.SelectedIndex = Array.FindIndex(SheetViewNames, v => v.Mode == _vm.SheetView);
        SyncView();
        viewCombo.SelectionChanged += (_, _) =>
        {
            if (viewCombo.SelectedIndex >= 0 && viewCombo.SelectedIndex < SheetViewNames.Length)
                _vm.SheetView = SheetViewNames[viewCombo.SelectedIndex].Mode;
        };
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == null || e.PropertyName == nameof(MainViewModel.SheetView))
                SyncView();
        };
        var viewLabel = new TextBlock { Text = L.T("Plech:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 2, 0) };
        DockPanel.SetDock(viewCombo, Dock.Right);
        DockPanel.SetDock(viewLabel, Dock.Right);
        nav.Children.Add(viewCombo);
        nav.Children.Add(viewLabel);
        nav.Children.Add(sizeSlider);
        nav.Children.Add(sizeLabel);
        // Caches the last layout state so the label texts change only when the width crosses 1400.
        // For example, going from 1500 to 1300 shortens the labels, and a later change from 1300
        // to 1200 does nothing.
        bool narrowNav = false;
        nav.SizeChanged += (_, _) =>
        {
            bool narrow = nav.ActualWidth < 1400;
            if (narrow == narrowNav) return;
            narrowNav = narrow;
            // When the row is narrow, the fill label becomes empty and the view label loses its
            // colon, which frees horizontal space.
            if (narrow) { fillLabel.Text = ""; viewLabel.Text = L.T("Plech"); }
            else { fillLabel.Text = L.T("Díly:"); viewLabel.Text = L.T("Plech:"); }
        };
        var sheetName = Ui.BoundText("SheetNavText", bold: true, size: 17); // jméno plechu
        sheetName.Margin = new Thickness(10, 0, 0, 0);
        sheetName.TextWrapping = TextWrapping.NoWrap;
        sheetName.TextTrimming = TextTrimming.CharacterEllipsis;
        // The sheet name is added last, so the DockPanel's last-child fill gives it whatever width
        // remains; a long name is trimmed with an ellipsis instead of wrapping.
        nav.Children.Add(sheetName);
        DockPanel.SetDock(nav, Dock.Top);
        root.Children.Add(nav);
        var hint = Theme.Muted(new TextBlock
        {
            Text = L.T("Zatím žádný plech – spusťte nesting (▶ Spustit nesting) nebo přidejte prázdný plech a díly na něj přetáhněte."),
            Margin = new Thickness(8, 2, 8, 6),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
        });
        // Visibility follows CurrentSheetTab through the NullToVisibility converter, so it depends
        // on whether a sheet is current.
        Ui.Bind(hint, UIElement.VisibilityProperty, "CurrentSheetTab", BindingMode.OneWay, UpdateSourceTrigger.Default, MainWindow.NullToVisibility.Instance);
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        // Výkres plechu: okraj (border) + NestCanvas.
        var border = new Border { BorderThickness = new Thickness(1), ClipToBounds = true, Child = _canvas };
        border.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        _canvas.ContextMenu = BuildCanvasContextMenu();
        // Tag starts at the slider's value and is then bound to it at the next step, so it always
        // mirrors the thumbnail size setting.
        var overview = new ListBox
        {
            ItemsSource = _vm.Sheets,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
            Tag = sizeSlider.Value,
        };
        overview.SetBinding(FrameworkElement.TagProperty, new Binding(nameof(Slider.Value)) { Source = sizeSlider });
        // With horizontal scrolling disabled, the WrapPanel is measured at the list's width and
        // wraps thumbnails into rows instead of growing sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(overview, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(overview, ScrollBarVisibility.Visible);
        // The style is keyed by type, so every ScrollBar inside the list picks it up implicitly.
        overview.Resources[typeof(ScrollBar)] = VisibleScrollBarStyle();
        var wrapPanel = new FrameworkElementFactory(typeof(WrapPanel));
        overview.ItemsPanel = new ItemsPanelTemplate(wrapPanel);
        overview.ItemTemplate = SheetOverviewTemplate();

        // The new style is based on the existing ListBoxItem style, so the theme's look is kept.
        // Item visibility is bound to IsGroupLead, so only items where it is true are shown.
        var overviewItemStyle = new Style(typeof(ListBoxItem), TryFindResource(typeof(ListBoxItem)) as Style);
        overviewItemStyle.Setters.Add(new Setter(UIElement.VisibilityProperty,
            new Binding("IsGroupLead")
            {
                Converter = Ui.BoolToVisibility.Instance,
            }));
        overview.ItemContainerStyle = overviewItemStyle;

        // Vybraný plech v přehledu = aktuální plech.
        overview.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(MainViewModel.CurrentSheetTab)) { Mode = BindingMode.TwoWay });
        // Both views share one grid cell, so the visibility switching in the toggle handlers
        // decides which one fills the area.
        var stack = new Grid();
        stack.Children.Add(border);        // pohled vybraného plechu
        stack.Children.Add(overview);      // nebo přes celou plochu všechny plechy
        root.Children.Add(stack);

        // Starts true. Any slider change, by drag or by the wheel handler below, clears it, and
        // after that a resize of the overview no longer schedules a fit.
        bool autoFit = true;
        bool settingSize = false;
        sizeSlider.ValueChanged += (_, _) => { if (!settingSize) autoFit = false; };
        // Debounces fitting: each overview resize restarts the timer, so FitCommand runs once, 400
        // ms after the last resize, and the Tick handler stops the timer.
        var fitTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
        fitTimer.Tick += (_, _) => { fitTimer.Stop(); _vm.FitCommand.Execute(null); };
        // Checked hides the canvas and shows the overview together with the size controls;
        // Unchecked reverses each change.
        overviewToggle.Checked += (_, _) =>
        {
            _canvas.Visibility = Visibility.Collapsed;
            sizeSlider.Visibility = Visibility.Visible;
            sizeLabel.Visibility = Visibility.Visible;
            overview.Visibility = Visibility.Visible;
        };
        overviewToggle.Unchecked += (_, _) =>
        {
            overview.Visibility = Visibility.Collapsed;
            _canvas.Visibility = Visibility.Visible;
            sizeSlider.Visibility = Visibility.Collapsed;
            sizeLabel.Visibility = Visibility.Collapsed;
        };
        overview.PreviewMouseWheel += (_, e) =>
        {
            // Each wheel notch changes the size by 30, clamped to the slider's 140–1100 range. For
            // example, 1090 plus one notch up gives 1100, not 1120.
            sizeSlider.Value = Math.Max(sizeSlider.Minimum, Math.Min(sizeSlider.Maximum, sizeSlider.Value + (e.Delta > 0 ? 30 : -30)));
            e.Handled = true; // kolečko jen mění velikost náhledů, neposune seznam omylem
        };
        // Index checks keep navigation within the list. Keys not handled here return without
        // setting Handled, so the list still gets them.
        overview.PreviewKeyDown += (_, e) =>
        {
            // šipky = předchozí/další plech, Home/End = první/poslední, PageUp/PageDown = předchozí/další.
            if ((e.Key is Key.Up or Key.Left) && _vm.CurrentSheetIndex > 0) _vm.CurrentSheetTab = _vm.Sheets[_vm.CurrentSheetIndex - 1];
            else if ((e.Key is Key.Down or Key.Right) && _vm.CurrentSheetIndex < _vm.Sheets.Count - 1) _vm.CurrentSheetTab = _vm.Sheets[_vm.CurrentSheetIndex + 1];
            else if (e.Key == Key.Home && _vm.Sheets.Count > 0) _vm.CurrentSheetTab = _vm.Sheets[0];
            else if (e.Key == Key.End && _vm.Sheets.Count > 0) _vm.CurrentSheetTab = _vm.Sheets[^1];
            else if (e.Key == Key.PageUp) _vm.PrevSheetCommand.Execute(null);
            else if (e.Key == Key.PageDown) _vm.NextSheetCommand.Execute(null);
            else return;
            e.Handled = true;
        };
        // Zooming the canvas out past its fit level switches to the overview.
        _canvas.ZoomedOutBeyondFit += (_, _) => _setOverview(true);
        overview.SizeChanged += (_, _) => { if (autoFit) { fitTimer.Stop(); fitTimer.Start(); } };
        // tažením myší lze přehled posouvat svisle
        Point? panStart = null;
        double panOffset = 0;
        bool panned = false;
        // Finds the ScrollViewer inside the ListBox template, expected as the Child of its first
        // visual Border. If the template differs, it returns null and panning does nothing.
        ScrollViewer OverviewScroll() =>
            VisualTreeHelper.GetChildrenCount(overview) > 0 && VisualTreeHelper.GetChild(overview, 0) is Border b ? b.Child as ScrollViewer : null;
        // Remembers where the press started and the current scroll offset, and resets the drag
        // flag for this press.
        overview.PreviewMouseLeftButtonDown += (_, e) => { panStart = e.GetPosition(overview); panOffset = OverviewScroll()?.VerticalOffset ?? 0; panned = false; };
        overview.PreviewMouseMove += (_, e) =>
        {
            if (panStart is { } s && e.LeftButton == MouseButtonState.Pressed)
            {
                Vector d = e.GetPosition(overview) - s;
                // Movement of more than 3 px on either axis counts as a drag, which stops the
                // release from opening the sheet.
                if (Math.Abs(d.X) > 3 || Math.Abs(d.Y) > 3) panned = true;
                // Dragging down (positive d.Y) lowers the offset so the content follows the
                // pointer; the offset never goes below 0.
                OverviewScroll()?.ScrollToVerticalOffset(Math.Max(0, panOffset - d.Y));
            }
        };
        // A release without a drag on a thumbnail closes the overview. The selection binding has
        // already made that sheet current, so the canvas then shows it.
        overview.PreviewMouseLeftButtonUp += (_, e) => { if (!panned && e.OriginalSource is DependencyObject src && ItemsControl.ContainerFromElement(overview, src) is ListBoxItem) _setOverview(false); panStart = null; }; // klik do prostoru pod/mezi plechy nechá přehled otevřený
        // Opens or closes the overview to follow the view model's OverviewUnfitted flag.
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.OverviewUnfitted)) _setOverview(_vm.OverviewUnfitted); };
        // IsChecked is written only when it differs, so requesting the state already shown raises
        // no Checked or Unchecked event.
        _setOverview = v => { if (overviewToggle.IsChecked != v) overviewToggle.IsChecked = v; };
        return root;
    }

    /// <summary>Viditelný svislý posuvník pro přehled plechů – šedý, zřetelný na světlém i tmavém motivu.</summary>
    private static Style VisibleScrollBarStyle()
    {
        // The trigger restyles only vertical scroll bars; horizontal ones keep the default look.
        // IsDirectionReversed puts the minimum at the top, and the invisible repeat buttons still
        // page up and down when the track is clicked.
        const string xaml = """
            <Style TargetType="ScrollBar" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                   xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <Style.Triggers>
                <Trigger Property="Orientation" Value="Vertical">
                  <Setter Property="Width" Value="16" />
                  <Setter Property="MinWidth" Value="16" />
                  <Setter Property="Template">
                    <Setter.Value>
                      <ControlTemplate TargetType="ScrollBar">
                        <Border Background="#1F808080" CornerRadius="8" Margin="1,2">
                          <Track x:Name="PART_Track" IsDirectionReversed="True">
                            <Track.DecreaseRepeatButton>
                              <RepeatButton Command="ScrollBar.PageUpCommand" Focusable="False" Opacity="0" />
                            </Track.DecreaseRepeatButton>
                            <Track.IncreaseRepeatButton>
                              <RepeatButton Command="ScrollBar.PageDownCommand" Focusable="False" Opacity="0" />
                            </Track.IncreaseRepeatButton>
                            <Track.Thumb>
                              <Thumb MinHeight="30">
                                <Thumb.Template>
                                  <ControlTemplate TargetType="Thumb">
                                    <Border x:Name="Bar" Background="#C0707070" CornerRadius="6" Margin="2,0" />
                                    <ControlTemplate.Triggers>
                                      <Trigger Property="IsMouseOver" Value="True">
                                        <Setter TargetName="Bar" Property="Background" Value="#E0707070" />
                                      </Trigger>
                                      <Trigger Property="IsDragging" Value="True">
                                        <Setter TargetName="Bar" Property="Background" Value="#FF2F7FD8" />
                                      </Trigger>
                                    </ControlTemplate.Triggers>
                                  </ControlTemplate>
                                </Thumb.Template>
                              </Thumb>
                            </Track.Thumb>
                          </Track>
                        </Border>
                      </ControlTemplate>
                    </Setter.Value>
                  </Setter>
                </Trigger>
              </Style.Triggers>
            </Style>
            """;
        // Each call parses the markup again and returns a new Style instance.
        return (Style)XamlReader.Parse(xaml);
    }

    /// <summary>Kontextové menu plátna: otáčení, zrcadlení, schránka, zámek, přesun na jiný plech a odebrání.</summary>
    private ContextMenu BuildCanvasContextMenu()
    {
        // Captures the view model in a local so the Opened handler below uses the same instance.
        var vm = _vm;
        var moveTo = new MenuItem { Header = L.T("Přesunout na plech") };
        var menu = new ContextMenu();
        menu.Items.Add(Ui.Item(L.T("Otočit proti směru hodin"), vm.RotateCcwCommand, "R"));
        menu.Items.Add(Ui.Item(L.T("Otočit po směru hodin"), vm.RotateCwCommand, "Shift+R"));
        menu.Items.Add(Ui.Item(L.T("Zrcadlit zleva doprava"), vm.MirrorCommand, "M"));
        menu.Items.Add(Ui.Item(L.T("Zrcadlit shora dolů"), vm.MirrorVerticalCommand, "Shift+M"));
        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.Item(L.T("Kopírovat"), vm.CopyCommand, "Ctrl+C"));
        menu.Items.Add(Ui.Item(L.T("Vložit"), vm.PasteCommand, "Ctrl+V"));
        menu.Items.Add(Ui.Item(L.T("Duplikovat"), vm.DuplicateCommand, "Ctrl+D"));
        menu.Items.Add(Ui.Item(L.T("Zamknout / odemknout"), vm.ToggleLockCommand, "L"));
        menu.Items.Add(moveTo);
        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.Item(L.T("Odebrat z plechu"), vm.DeleteCommand, "Delete"));
        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.Item(L.T("Vybrat vše"), vm.SelectAllCommand, "Ctrl+A"));
        menu.Items.Add(Ui.Item(L.T("Přizpůsobit"), vm.FitCommand, "F"));
        // Rebuilds the move-to submenu on every open so it matches the current sheet count and
        // index.
        menu.Opened += (_, _) =>
        {
            // všechny plechy kromě aktuálního
            moveTo.Items.Clear();
            for (int i = 0; i < vm.Sheets.Count; i++)
            {
                // For example, with 3 sheets and current index 1, the submenu gets items with
                // parameters 0 and 2, labelled with the 1-based numbers 1 and 3.
                if (i == vm.CurrentSheetIndex) continue;
                moveTo.Items.Add(new MenuItem
                {
                    Header = L.T("Plech {0}", i + 1),
                    Command = vm.MoveToSheetCommand,
                    CommandParameter = i,
                });
            }
            // Disabled when no other sheet is listed, for example with no sheets, or a single
            // sheet that is the current one.
            moveTo.IsEnabled = moveTo.Items.Count > 0;
        };
        return menu;
    }
}
