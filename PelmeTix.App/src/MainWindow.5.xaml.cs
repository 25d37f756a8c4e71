/*
 * Supports parts of the main window: a G-code post-processor profile dialog, the toolbar and
 * bottom bar, and the sheet overview grid with its navigation. The profile editor turns each
 * control change into a non-destructive `with` copy of the profile, passed to `ckw`. Saving or
 * deleting closes the dialog with a pair of the profile and a delete flag. The overview keeps the
 * thumbnail-size slider, an auto-fit flag, the overview's visibility and the view model's selected
 * sheet in step. Size changes, layout timing and mouse panning all feed back into that shared
 * state.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Threading = System.Windows.Threading;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Wpf = System.Windows;
using PelmeTix.Dxf;
using Domain = PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Infrastructure;
using PelmeTix.Localization;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainWindow : Window, IUiServices
{
    private sealed partial class kq
    {
        internal void cla(int i)
        {
            // Each profile setter hands `ckw` a function from the current profile to an updated
            // copy, so the record itself is never mutated.
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                Decimals = i
            });
        }

        internal void clb(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                TrimZeros = v
            });
        }

        internal void clc(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                LineNumbers = v
            });
        }

        internal void cld(string t)
        {
            // `alb` falls back to the current start value when the text does not parse, and the
            // result is floored at 0, so "-5" becomes 0.
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                LineNumberStart = Math.Max(0, MainWindow.alb(t, p.LineNumberStart))
            });
        }

        internal void cle(string t)
        {
            // The step is floored at 1, so 0 or a negative entry becomes 1 and line numbers always
            // increase.
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                LineNumberStep = Math.Max(1, MainWindow.alb(t, p.LineNumberStep))
            });
        }

        internal void clf(int i)
        {
            // The combo index is cast straight to the enum, so the item order in the combo must
            // match the enum's underlying values.
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                Comments = (PelmeTix.Dxf.GCodeCommentStyle)i
            });
        }

        internal void clg(int i)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                Arcs = (PelmeTix.Dxf.GCodeArcFormat)i
            });
        }

        internal void clh(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                SplitCircles = v
            });
        }

        internal void cli(string t)
        {
            // Text that does not parse, or a tolerance outside (0, 5] mm, is ignored without
            // feedback, and the profile keeps its previous tolerance.
            if (PelmeTix.Editor.UnitFormatter.TryParseNumber(t, out double v) && v > 0.0 && v <= 5.0)
            {
                ckw((PelmeTix.Dxf.GCodePost p) => p with
                {
                    ArcToleranceMm = v
                });
            }
        }

        internal void clj(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                ModalMotion = v
            });
        }

        internal void clk(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                ModalFeed = v
            });
        }

        internal void cll(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                SpaceBetweenWords = v
            });
        }

        internal void clm(bool v)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                WindowsLineEndings = v
            });
        }

        internal TextBox cln(string value, System.Action<string> apply, int lines)
        {
            // Stored text uses bare "\n"; it is widened to the platform newline for display. The
            // minimum height allows 18 px per line plus 8 px padding, so `lines` = 3 gives 62 px.
            TextBox textBox = new TextBox
            {
                Text = value.Replace("\n", Environment.NewLine),
                FontFamily = mono,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                MinHeight = 18 * lines + 8,
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // The box is kept in its own local so the handler below reads the text of this exact
            // instance.
            TextBox box = textBox;
            box.TextChanged += (object _, TextChangedEventArgs _) =>
            {
                // Every edit is normalised back to "\n" endings ("\r\n" first, then any lone "\r")
                // before `apply` runs, so stored text never holds carriage returns.
                apply(box.Text.Replace("\r\n", "\n").Replace('\r', '\n'));
            };
            return box;
        }

        internal void clo(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                Header = t
            });
        }

        internal void clp(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                Footer = t
            });
        }

        internal void clq(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                ContourStart = t
            });
        }

        internal void clr(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                PierceOn = t
            });
        }

        internal void cls(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                BeamOn = t
            });
        }

        internal void clt(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                BeamOff = t
            });
        }

        internal void clu(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                Dwell = t
            });
        }

        internal void clv(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                CompensationLeft = t
            });
        }

        internal void clw(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                CompensationRight = t
            });
        }

        internal void clx(string t)
        {
            ckw((PelmeTix.Dxf.GCodePost p) => p with
            {
                CompensationOff = t
            });
        }

        internal void cly(object a, RoutedEventArgs b)
        {
            // A blank or whitespace-only name blocks saving, and the dialog stays open.
            if (string.IsNullOrWhiteSpace(current.Name))
            {
                ckr.ShowError(L.T("Postprocesor G-kódu"), L.T("Zadejte název profilu."));
                return;
            }

            // A name that matches a built-in profile, ignoring case, gets a localized suffix, so a
            // saved custom profile never shares a built-in's name.
            if (System.Linq.Enumerable.Any(GCodePost.BuiltIn, (GCodePost bi) => string.Equals(bi.Name, current.Name, StringComparison.OrdinalIgnoreCase)))
            {
                current = current with
                {
                    Name = current.Name + " – " + L.T("vlastní")
                };
            }

            // The false flag marks a save. Setting `DialogResult` closes the modal dialog so the
            // caller can read `result`.
            result = (current, false);
            w.DialogResult = true;
        }

        internal void cma(object a, RoutedEventArgs b)
        {
            if (!ckr.Confirm(L.T("Postprocesor G-kódu"), L.T("Smazat vlastní profil „{0}“?", post.Name)))
            {
                return;
            }

            // The true flag tells the caller to delete `post`. `post` is the profile the dialog
            // opened with, not the edited `current`.
            result = (post, true);
            w.DialogResult = true;
        }
    }
    /// <summary>
    /// Holds the state for building the main toolbar and the bottom bar, including the bar's
    /// current stacked or side-by-side layout.
    /// </summary>
    private sealed class mb
    {
        public MainWindow cnh;

        public WrapPanel tools;

        public ContextMenu moreMenu;

        public Button more;

        public WrapPanel placement;

        public bool stackedBottom;

        public DockPanel bottom;

        internal void cni()
        {
            cnh._vm.CurrentStep = 1;
        }

        /// <summary>
        /// Toolbar buttons are made non-focusable so clicking one does not take keyboard focus from
        /// the canvas.
        /// </summary>
        internal Button cnj(string text, ICommand command, string tip)
        {
            Button button = Ui.Button(text, command, tip);
            button.Focusable = false;
            button.Padding = new Thickness(10.0, 4.0, 10.0, 4.0);
            tools.Children.Add(button);
            return button;
        }

        internal void cnk()
        {
            cnh.EnterFullScreen();
        }

        internal void cnl(object a, RoutedEventArgs b)
        {
            // The overflow menu is placed below its button each time it opens, instead of relying
            // on a context-menu right-click.
            moreMenu.PlacementTarget = more;
            moreMenu.Placement = PlacementMode.Bottom;
            moreMenu.IsOpen = true;
        }

        internal void cnm(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only BridgeEditMode changes matter here. While bridge editing is on, the overflow
            // button gets the soft accent background as a visible cue.
            if (!(e.PropertyName != "BridgeEditMode"))
            {
                if (cnh._vm.BridgeEditMode)
                {
                    more.SetResourceReference(Control.BackgroundProperty, "SN.AccentSoft");
                }
                else
                {
                    more.ClearValue(Control.BackgroundProperty);
                }
            }
        }

        internal void cnn(string label, string path, double width, double step, double min, double max, string tip)
        {
            placement.Children.Add(Theme.Muted(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6.0, 0.0, 4.0, 0.0)
            }));
            placement.Children.Add(Ui.Spin(path, step, min, max, width, tip));
        }

        internal void cno(object a, SizeChangedEventArgs b)
        {
            // Hysteresis: the bar stacks when narrower than 880 px but unstacks only at 980 px or
            // more. A width of 930 therefore keeps whichever layout is current, which stops
            // flicker while resizing.
            bool stacked = stackedBottom ? (bottom.ActualWidth < 980.0) : (bottom.ActualWidth < 880.0);
            if (stacked == stackedBottom)
            {
                return;
            }

            stackedBottom = stacked;
            foreach (FrameworkElement item in cnh._bottomBarRight)
            {
                // Right-side bottom-bar items dock to the top when stacked, so they wrap onto
                // their own row above the rest.
                DockPanel.SetDock(item, stacked ? Dock.Top : Dock.Right);
            }
        }
    }
    /// <summary>
    /// Holds the state of the sheet navigation bar and the overview grid: combo sync, thumbnail
    /// size, auto-fit, and drag-panning.
    /// </summary>
    private sealed class me
    {
        public ComboBox fillCombo;

        public MainWindow cnv;

        public ComboBox viewCombo;

        public bool narrowNav;

        public DockPanel nav;

        public TextBlock viewLabel;

        public TextBlock fillLabel;

        /// <summary>
        /// True while code writes the slider, so the value-changed handler can tell that from a
        /// user drag.
        /// </summary>
        public bool settingSize;

        public Slider sizeSlider;

        /// <summary>
        /// While true, `coh` may resize thumbnails to fit the overview; a manual slider change
        /// turns it off.
        /// </summary>
        public bool autoFit;

        public ListBox overview;

        public Threading.DispatcherTimer fitTimer;

        public Border border;

        public TextBlock sizeLabel;

        public ToggleButton overviewToggle;

        public Point? panStart;

        public double panOffset;

        public bool panned;

        internal void cnw()
        {
            // When the setting has no matching entry, FindIndex gives -1, which clears the
            // selection.
            fillCombo.SelectedIndex = Array.FindIndex(MainWindow.PartFillNames, f => f.Item1 == cnv._vm.Settings.PartFill);
        }

        internal void cny(object a, SelectionChangedEventArgs b)
        {
            // The command runs only when the chosen fill differs from the setting. This stops
            // `cnw`'s programmatic sync from re-executing it and looping.
            if (fillCombo.SelectedIndex >= 0 && MainWindow.PartFillNames[fillCombo.SelectedIndex].Item1 != cnv._vm.Settings.PartFill)
            {
                cnv._vm.PartFillCommand.Execute(MainWindow.PartFillNames[fillCombo.SelectedIndex].Item1);
            }
        }

        internal void cnz(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Settings")
            {
                cnw();
            }
        }

        internal void coa()
        {
            viewCombo.SelectedIndex = Array.FindIndex(MainWindow.SheetViewNames, v => v.Item1 == cnv._vm.Settings.SheetView);
        }

        internal void coc(object a, SelectionChangedEventArgs b)
        {
            if (viewCombo.SelectedIndex >= 0 && MainWindow.SheetViewNames[viewCombo.SelectedIndex].Item1 != cnv._vm.Settings.SheetView)
            {
                cnv._vm.SheetViewCommand.Execute(MainWindow.SheetViewNames[viewCombo.SelectedIndex].Item1);
            }
        }

        internal void cod(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Settings")
            {
                coa();
            }
        }

        internal void coe(object a, SizeChangedEventArgs b)
        {
            // Same hysteresis as the bottom bar: the nav turns narrow below 620 px and wide again
            // only at 700 px.
            bool narrow = narrowNav ? (nav.ActualWidth < 700.0) : (nav.ActualWidth < 620.0);
            if (narrow == narrowNav)
            {
                return;
            }

            narrowNav = narrow;
            viewLabel.Visibility = (fillLabel.Visibility = (narrow ? Visibility.Collapsed : Visibility.Visible));
            fillCombo.MinWidth = (narrow ? 112 : 150);
            viewCombo.MinWidth = (narrow ? 128 : 96);
        }

        internal void cof(double value)
        {
            // The flag is raised around the write so `cog` does not treat it as a user change and
            // disable auto-fit. The value is clamped into the slider's range.
            settingSize = true;
            sizeSlider.Value = Math.Clamp(value, sizeSlider.Minimum, sizeSlider.Maximum);
            settingSize = false;
        }

        internal void cog(object a, RoutedPropertyChangedEventArgs<double> b)
        {
            if (!settingSize)
            {
                autoFit = false;
            }
        }

        internal void coh()
        {
            // Auto-fit runs only when enabled, with the overview shown and at least 100×100 px,
            // because smaller or collapsed sizes give meaningless results.
            if (!autoFit || overview.Visibility != Visibility.Visible || overview.ActualWidth < 100.0 || overview.ActualHeight < 100.0)
            {
                return;
            }

            // Only group-lead sheets are counted, as they are the tiles being laid out.
            int leadCount = System.Linq.Enumerable.Count(cnv._vm.Sheets, (SheetTabViewModel t) => t.IsGroupLead);
            if (leadCount == 0)
            {
                return;
            }

            ListBoxItem container = overview.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
            // The first sheet's thumbnail supplies the height-to-width ratio, or 0.5 when there is
            // none. Per-tile chrome is measured from the first container, or estimated as 40 px
            // wide and 110 px tall when it does not exist yet.
            double aspect = ((cnv._vm.Sheets[0].Thumbnail is { } thumbnail && thumbnail.Width > 0.0) ? (thumbnail.Height / thumbnail.Width) : 0.5);
            double size = sizeSlider.Value;
            double extraWidth = ((container != null && container.ActualWidth > 0.0) ? (container.ActualWidth - size) : 40.0);
            double extraHeight = ((container != null && container.ActualHeight > 0.0) ? (container.ActualHeight - size * aspect) : 110.0);
            double availableWidth = overview.ActualWidth - 24.0;
            double availableHeight = overview.ActualHeight - 8.0;
            double best = sizeSlider.Minimum;
            // Tries sizes from the largest allowed down, shrinking 3% each step, and keeps the
            // first whose row count fits the height. Example: a 1000×600 overview, 5 leads, aspect
            // 0.5 and default chrome give 976×592 usable. The search starts at min(max, 936) and
            // ends near 285 px, which gives 3 columns by 2 rows, 2×(142+110) ≤ 592. If nothing
            // fits, the slider minimum is used.
            for (double candidate = Math.Min(sizeSlider.Maximum, availableWidth - extraWidth); candidate >= sizeSlider.Minimum; candidate *= 0.97)
            {
                int columns = Math.Max(1, (int)(availableWidth / (candidate + extraWidth)));
                int rows = (leadCount + columns - 1) / columns;
                if ((double)rows * (candidate * aspect + extraHeight) <= availableHeight)
                {
                    best = candidate;
                    break;
                }
            }

            // Changes of 6 px or less are skipped, so repeated fit passes do not make the slider
            // jitter.
            if (Math.Abs(best - sizeSlider.Value) > 6.0)
            {
                cof(best);
            }
        }

        internal void coi(object a, EventArgs b)
        {
            coh();
        }

        /// <summary>
        /// Switches between the overview grid and the single-sheet canvas, keeping the window flag,
        /// the view model, the slider and the toggle in agreement. The fit timer runs only while
        /// the overview is shown.
        /// </summary>
        internal void coj(bool on)
        {
            cnv._overviewOn = on;
            if (on)
            {
                fitTimer.Start();
            }
            else
            {
                fitTimer.Stop();
            }

            cnv._vm.OverviewVisible = on;
            overview.Visibility = (on ? Visibility.Visible : Visibility.Collapsed);
            border.Visibility = (on ? Visibility.Collapsed : Visibility.Visible);
            sizeSlider.Visibility = (sizeLabel.Visibility = (on ? Visibility.Visible : Visibility.Collapsed));
            // IsChecked is written only when it differs, so the toggle's Checked/Unchecked events
            // are not raised again when it already matches.
            if (overviewToggle.IsChecked != on)
            {
                overviewToggle.IsChecked = on;
            }

            if (!on)
            {
                // The canvas fit waits until Loaded priority, so the border being shown has been
                // laid out and has a real size.
                cnv.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    cnv._canvas.FitToSheet();
                });
            }
        }

        internal void cok()
        {
            cnv._canvas.FitToSheet();
        }

        internal void com(object a, RoutedEventArgs b)
        {
            coj(on: true);
        }

        internal void con(object a, RoutedEventArgs b)
        {
            coj(on: false);
        }

        internal void coo(object a, MouseWheelEventArgs e)
        {
            ListBoxItem item = MainWindow.FindParent<ListBoxItem>((DependencyObject)e.OriginalSource);
            ScrollViewer viewer = MainWindow.FindChild<ScrollViewer>(overview);
            // Wheeling up over a tile when the slider is already at its maximum opens that sheet
            // instead of zooming further.
            if (e.Delta > 0 && sizeSlider.Value >= sizeSlider.Maximum - 1.0 && item?.DataContext is SheetTabViewModel sheet)
            {
                cnv._vm.CurrentSheetTab = sheet;
                coj(on: false);
                e.Handled = true;
                return;
            }

            Point mouse = e.GetPosition(overview);
            double relY = 0.0;
            double relX = 0.0;
            // The cursor's position is recorded as a fraction of the tile, so the same spot can be
            // found after the tile resizes.
            if (item != null)
            {
                Point point = e.GetPosition(item);
                relX = point.X / Math.Max(1.0, item.ActualWidth);
                relY = point.Y / Math.Max(1.0, item.ActualHeight);
            }

            // Each notch scales the size by 1.2 or by its inverse, so up then down returns to the
            // same value: 200 goes to 240, then back to 200.
            double factor = ((e.Delta > 0) ? 1.2 : 0.8333333333333334);
            sizeSlider.Value = Math.Clamp(sizeSlider.Value * factor, sizeSlider.Minimum, sizeSlider.Maximum);
            e.Handled = true;
            if (item == null || viewer == null)
            {
                return;
            }

            // After layout, the scroll offset is shifted by however far the remembered spot moved
            // from the cursor, so the tile under the mouse stays put while zooming.
            cnv.Dispatcher.BeginInvoke(Threading.DispatcherPriority.Loaded, () =>
            {
                if (item.IsVisible)
                {
                    Point point2 = item.TranslatePoint(new Point(relX * item.ActualWidth, relY * item.ActualHeight), overview);
                    viewer.ScrollToVerticalOffset(viewer.VerticalOffset + point2.Y - mouse.Y);
                }
            });
        }

        internal void cop(object a, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter && cnv._vm.CurrentSheetTab != null)
            {
                coj(on: false);
                e.Handled = true;
            }
        }

        internal void coq(object a, EventArgs b)
        {
            // The overview opens only when there is more than one group lead; with a single sheet
            // the canvas alone suffices.
            if (System.Linq.Enumerable.Count(cnv._vm.Sheets, (SheetTabViewModel t) => t.IsGroupLead) > 1)
            {
                coj(on: true);
            }
        }

        internal void cor(object a, SizeChangedEventArgs b)
        {
            settingSize = true;
            // The maximum follows the overview width less 60 px, but stays at least 10 above the
            // minimum. The flag stops a value coerced by the new maximum from turning off
            // auto-fit.
            sizeSlider.Maximum = Math.Max(sizeSlider.Minimum + 10.0, overview.ActualWidth - 60.0);
            settingSize = false;
            coh();
        }

        internal void cos(object a, MouseButtonEventArgs e)
        {
            // A press on a scrollbar must not start a pan, so any pending pan start is cleared.
            if (MainWindow.FindParent<ScrollBar>((DependencyObject)e.OriginalSource) != null)
            {
                panStart = null;
                return;
            }

            panStart = e.GetPosition(overview);
            panOffset = MainWindow.FindChild<ScrollViewer>(overview)?.VerticalOffset ?? 0.0;
            panned = false;
        }

        internal void cot(object a, MouseEventArgs e)
        {
            if (!(panStart is Point point) || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Point point2 = e.GetPosition(overview);
            // A move counts as a drag only after 6 px of combined X and Y travel, so small jitter
            // during a click still selects a sheet.
            if (!panned && Math.Abs(point2.Y - point.Y) + Math.Abs(point2.X - point.X) < 6.0)
            {
                return;
            }

            if (!panned)
            {
                panned = true;
                // The mouse is captured on the first real drag, so moves and the release reach the
                // overview even outside it.
                overview.CaptureMouse();
                overview.Cursor = Cursors.SizeAll;
            }

            // Scrolling is relative to the offset at press time, so dragging down by 50 px moves
            // the content down and lowers the offset by 50.
            MainWindow.FindChild<ScrollViewer>(overview)?.ScrollToVerticalOffset(panOffset - (point2.Y - point.Y));
            e.Handled = true;
        }

        internal void cou(object a, MouseButtonEventArgs e)
        {
            bool wasPanned = panned;
            panStart = null;
            panned = false;
            // A release that ends a drag only releases the capture and restores the cursor; it
            // must not also act as a click on a tile.
            if (wasPanned)
            {
                overview.ReleaseMouseCapture();
                overview.Cursor = null;
                e.Handled = true;
                return;
            }

            ListBoxItem listBoxItem = MainWindow.FindParent<ListBoxItem>((DependencyObject)e.OriginalSource);
            if (listBoxItem != null && listBoxItem.DataContext is SheetTabViewModel currentSheetTab)
            {
                cnv._vm.CurrentSheetTab = currentSheetTab;
                coj(on: false);
            }
        }

        internal void cov(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsNesting")
            {
                return;
            }

            // `renesting` is read now because the deferred check below runs later.
            bool renesting = cnv._vm.IsRenesting;
            if (cnv._vm.IsNesting)
            {
                // At nesting start, auto-fit is re-enabled and the overview opens, unless this is
                // a re-nest or the window is full screen.
                autoFit = true;
                coj(!renesting && !cnv._fullScreen);
                return;
            }

            // After nesting, the decision is deferred to Background priority and re-checks
            // IsNesting, so a run that restarted meanwhile is not overridden. Only results with
            // more than one group lead open the overview.
            cnv.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                if (!cnv._vm.IsNesting)
                {
                    coj(!renesting && !cnv._fullScreen && System.Linq.Enumerable.Count(cnv._vm.Sheets, (SheetTabViewModel t) => t.IsGroupLead) > 1);
                }
            });
        }
    }
    /// <summary>
    /// Captured state for the deferred scroll correction after a wheel zoom: the tile, its cursor
    /// fraction, the scroll viewer and the cursor point.
    /// </summary>
    private sealed class mf
    {
        public ListBoxItem item;

        public double relX;

        public double relY;

        public ScrollViewer viewer;

        public Point mouse;

        public me cow;

        internal void cox()
        {
            if (item.IsVisible)
            {
                // Same correction as in `coo`: maps the remembered fraction back into overview
                // coordinates and scrolls by its offset from the cursor.
                Point point = item.TranslatePoint(new Point(relX * item.ActualWidth, relY * item.ActualHeight), cow.overview);
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset + point.Y - mouse.Y);
            }
        }
    }

    /// <summary>
    /// Captured state for the deferred overview decision after nesting ends, holding the re-nest
    /// flag read when the change arrived.
    /// </summary>
    private sealed class mg
    {
        public bool renesting;

        public me coy;

        internal void coz()
        {
            // Rechecks at run time that nesting has not restarted before deciding on the overview.
            if (!coy.cnv._vm.IsNesting)
            {
                coy.coj(!renesting && !coy.cnv._fullScreen && System.Linq.Enumerable.Count(coy.cnv._vm.Sheets, (SheetTabViewModel t) => t.IsGroupLead) > 1);
            }
        }
    }

    private sealed partial class mx
    {
        public ContextMenu quickMenu;

        public MainWindow cqd;

        public Button quick;

        public ListBox list;

        public ComboBox thickness;
    }
}
