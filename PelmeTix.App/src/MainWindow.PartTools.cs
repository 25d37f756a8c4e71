/*
 * Builds, in code, the issues list, the order filter bar, the bulk-edit bar for checked parts and
 * a clickable orientation-preview template for the main window. It also has helpers that turn
 * checked parts or selected grid rows into the list of part ids a command acts on. Most controls
 * bind to MainViewModel properties by name without a Source, so they rely on the view model being
 * their inherited DataContext. The view model holds the state, and the controls only mirror it
 * through two-way bindings and commands. Every part command first runs CanExecute with the id list
 * and calls Execute only if that returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;

namespace PelmeTix.App
{
    public sealed partial class MainWindow : Window, IUiServices
    {
        /// <summary>
        /// The Clear button is docked to the bottom and added before the grid. The grid is the last
        /// child, so with the DockPanel's default LastChildFill it takes all the remaining space.
        /// </summary>
        private DockPanel BuildIssuesList()
        {
            var panel = new DockPanel();
            var clear = Ui.Button(L.T("Vymazat seznam"), _vm.ClearIssuesCommand);
            clear.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            DockPanel.SetDock(clear, Dock.Bottom);
            panel.Children.Add(clear);

            // The grid is read-only and has no generated columns, so only the two columns declared
            // below appear. ItemsSource is assigned the _vm.Issues instance directly, not bound.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                ItemsSource = _vm.Issues,
            };
            StyleGrid(grid);
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("Typ"),
                Binding = new Binding(nameof(IssueRowViewModel.SeverityText)),
                Width = 70,
            });
            // The star width gives this column all the width left after the fixed 70-unit type
            // column. The element style is based on the default text style and only adds wrapping,
            // so long messages make the row taller instead of being cut off.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("Zpráva"),
                Binding = new Binding(nameof(IssueRowViewModel.Display)),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                ElementStyle = new Style(typeof(TextBlock),
                    DataGridTextColumn.DefaultElementStyle)
                {
                    Setters = { new Setter(TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap) },
                },
            });
            panel.Children.Add(grid);
            return panel;
        }

        /// <summary>
        /// Odebrání dílů: jsou-li některé zaškrtnuté, odebírají se zaškrtnuté,
        /// jinak označené řádky. Sdíleno klávesou Delete i tlačítkem 🗑.
        /// </summary>
        private void RemoveSelectedParts()
        {
            // Checked parts take priority over selected rows. For example, with two parts checked
            // and a third row selected, only the two checked parts go. With nothing checked, the
            // selected rows go. An empty list still reaches CanExecute, which decides whether
            // anything happens.
            var checkedIds = _vm.Parts.Where(p => p.IsChecked).Select(p => p.Id).ToList();
            var ids = checkedIds.Count > 0 ? checkedIds : SelectedEditIds();
            if (_vm.RemovePartsCommand.CanExecute(ids))
                _vm.RemovePartsCommand.Execute(ids);
        }

        /// <summary>
        /// Unlike RemoveSelectedParts, this ignores the check boxes and uses only the given grid's
        /// selected rows.
        /// </summary>
        private void RemoveParts(DataGrid grid)
        {
            var ids = grid.SelectedItems.OfType<PartRowViewModel>().Select(r => r.Id).ToList();
            if (_vm.RemovePartsCommand.CanExecute(ids))
                _vm.RemovePartsCommand.Execute(ids);
        }

        // ---------- Pruh zakázek ----------

        private FrameworkElement BuildOrderBar(bool withImportOrder)
        {
            // A WrapPanel lets the label and combo boxes flow onto a second line when the window
            // is narrow.
            var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 6), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = L.T("Zobrazit složku / zakázku:"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            var filter = new ComboBox
            {
                ItemsSource = _vm.OrderChoices,
                MinWidth = 200,
                Margin = new Thickness(0, 2, 12, 2),
                ToolTip = L.T("Zobrazit jen díly z jedné složky / zakázky – pro snadné zadávání kusů. Složka se vyplní při importu podle umístění DXF, lze ji přepsat přímo v seznamu."),
            };
            // The binding is two-way, so choosing an entry writes OrderFilter and a change made in
            // the view model moves the selection.
            filter.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(MainViewModel.OrderFilter))
            {
                Mode = BindingMode.TwoWay,
            });
            panel.Children.Add(filter);
            // The second, editable combo appears only when the caller asks for it, so the same bar
            // also serves views without an import target.
            if (withImportOrder)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = L.T("Zakázka pro import:"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                });
                // The editable combo binds Text instead of SelectedItem, so a typed name that is
                // not in OrderNames still reaches ImportOrder. The PropertyChanged trigger pushes
                // each keystroke instead of waiting for the default update trigger.
                var import = new ComboBox
                {
                    IsEditable = true,
                    ItemsSource = _vm.OrderNames,
                    MinWidth = 200,
                    Margin = new Thickness(0, 2, 0, 2),
                    ToolTip = L.T("Do které zakázky přidat importovaná DXF. Prázdné = podle názvu složky, ve které DXF leží."),
                };
                import.SetBinding(ComboBox.TextProperty, new Binding(nameof(MainViewModel.ImportOrder))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
                panel.Children.Add(import);
                panel.Children.Add(Theme.Muted(new TextBlock
                {
                    Text = L.T("(prázdné = podle složky)"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                }));
            }
            return panel;
        }

        /// <summary>
        /// Pás nad seznamem dílů s hromadným nastavením zaškrtnutých dílů;
        /// ovládací prvky se ukážou, až je něco zaškrtnuté.
        /// </summary>
        private Border BuildBulkBar()
        {
            // Docking order sets the layout: Select all and the count sit on the left, Remove sits
            // on the right, and the controls panel, added last, fills the middle.
            var dock = new DockPanel { LastChildFill = true };

            var all = new CheckBox
            {
                Content = L.T("Vybrat vše"),
                Margin = new Thickness(0, 2, 12, 2),
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                ToolTip = L.T("Zaškrtnout všechny zobrazené díly"),
            };
            // Two-way, so ticking the box writes AllPartsChecked and the view model can show it as
            // ticked or cleared. It is disabled while HasParts is false.
            all.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MainViewModel.AllPartsChecked)) { Mode = BindingMode.TwoWay });
            Ui.Bind(all, UIElement.IsEnabledProperty, nameof(MainViewModel.HasParts));
            DockPanel.SetDock(all, Dock.Left);
            dock.Children.Add(all);

            var count = Ui.BoundText(nameof(MainViewModel.CheckedPartsText));
            count.Margin = new Thickness(0, 2, 14, 2);
            count.TextWrapping = System.Windows.TextWrapping.NoWrap;
            count.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(count, Dock.Left);
            dock.Children.Add(count);

            var remove = new Button
            {
                Content = L.T("🗑 Odebrat"),
                Margin = new Thickness(8, 2, 0, 2),
                Padding = new Thickness(10, 3, 10, 3),
                ToolTip = L.T("Odebrat zaškrtnuté díly z projektu; když není nic zaškrtnuté, označený řádek (Delete; vrátit lze Ctrl+Z)"),
            };
            // Remove is enabled by IsEditable, not by HasCheckedParts, so it still works with
            // nothing checked by falling back to the selected rows.
            remove.Click += (_, _) => RemoveSelectedParts();
            Ui.Bind(remove, UIElement.IsEnabledProperty, nameof(MainViewModel.IsEditable));
            DockPanel.SetDock(remove, Dock.Right);
            dock.Children.Add(remove);

            // This local helper puts a caption to the left of a control with the shared right
            // margin, so the bulk controls line up in the wrap panel.
            FrameworkElement Labeled(string label, FrameworkElement control) =>
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 12, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                        control,
                    },
                };

            var controls = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // The quantity stepper writes BulkQuantity and uses the view model's down and up
            // commands for the − and + buttons.
            controls.Children.Add(Labeled(L.T("Kusy"), Stepper(nameof(MainViewModel.BulkQuantity),
                _vm.BulkQuantityDownCommand, _vm.BulkQuantityUpCommand,
                L.T("Napsané číslo se nastaví všem zaškrtnutým; − / + přidá nebo ubere kus každému. Rozsah (např. 1–5) = díly mají různé počty."),
                null, null, 92)));

            var bulkRotation = new ComboBox
            {
                ItemsSource = PartOptions.RotationChoices,
                Width = 132,
                ToolTip = L.T("Otáčení zaškrtnutých dílů (prázdné = liší se)"),
            };
            // Binding by index means BulkRotationIndex is a position in
            // PartOptions.RotationChoices, not a value. The same holds for the priority combo and
            // BulkPriorityIndex.
            bulkRotation.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.BulkRotationIndex))
            {
                Mode = BindingMode.TwoWay,
            });
            controls.Children.Add(Labeled(L.T("Otáčení"), bulkRotation));

            var bulkMirror = Ui.Check(L.T("Zrcadlit"), nameof(MainViewModel.BulkMirror),
                L.T("Zaškrtnuté díly smí nesting převrátit (plné = všechny, prázdné = žádný, ▪ = liší se)"));
            bulkMirror.Margin = new Thickness(0, 2, 12, 2);
            bulkMirror.MinWidth = 0;
            controls.Children.Add(bulkMirror);

            var bulkPriority = new ComboBox
            {
                ItemsSource = PartOptions.PriorityChoices,
                Width = 122,
                ToolTip = L.T("Priorita zaškrtnutých dílů (prázdné = liší se)"),
            };
            bulkPriority.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.BulkPriorityIndex))
            {
                Mode = BindingMode.TwoWay,
            });
            controls.Children.Add(Labeled(L.T("Priorita"), bulkPriority));

            // Zřídka potřebné úpravy (materiál, tloušťka, zakázka) se ukazují až
            // po rozkliknutí ▾.
            var moreBtn = new ToggleButton
            {
                Content = L.T("Více ▾"),
                Margin = new Thickness(0, 2, 4, 2),
                Padding = new Thickness(8, 3, 8, 3),
                ToolTip = L.T("Materiál, tloušťka a zakázka zaškrtnutých dílů"),
            };
            // The rarely used edits go in a form grid shown only inside the popup below. Material
            // and thickness are held in BulkMaterial and BulkThickness and applied together by the
            // Set button's command.
            var more = Ui.FormGrid(110);
            var materialLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            materialLine.Children.Add(Ui.Field(nameof(MainViewModel.BulkMaterial), 130,
                L.T("Např. Mild Steel, Nerez, Hliník – musí odpovídat materiálu plechu. Prázdné = libovolný plech.")));
            materialLine.Children.Add(Ui.Also(Ui.Spin(nameof(MainViewModel.BulkThickness), 0.5, 0, 1000, 56,
                L.T("Tloušťka v mm; prázdné = libovolná")), f => f.Margin = new Thickness(4, 2, 0, 2)));
            materialLine.Children.Add(new TextBlock
            {
                Text = "mm",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0),
            });
            materialLine.Children.Add(Ui.Button(L.T("Nastavit"), _vm.ApplyBulkMaterialCommand,
                L.T("Díly půjdou jen na plechy stejného materiálu a tloušťky (krok 2)")));
            Ui.AddRow(more, L.T("Materiál, tl."), materialLine);

            var bulkOrderPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var bulkOrder = new ComboBox
            {
                IsEditable = true,
                ItemsSource = _vm.OrderNames,
                Width = 200,
                Margin = new Thickness(0, 2, 8, 2),
                ToolTip = L.T("Zakázka pro zaškrtnuté díly (vyberte nebo napište novou)"),
            };
            // As with the import combo, binding Text with PropertyChanged lets the user type a new
            // order name that is not in OrderNames. It is applied only by ApplyBulkOrderCommand.
            bulkOrder.SetBinding(ComboBox.TextProperty, new Binding(nameof(MainViewModel.BulkOrder))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            bulkOrderPanel.Children.Add(bulkOrder);
            bulkOrderPanel.Children.Add(Ui.Button(L.T("Nastavit"), _vm.ApplyBulkOrderCommand,
                L.T("Přiřadit zaškrtnutým dílům složku / zakázku (přehled a protokol)")));
            Ui.AddRow(more, L.T("Zakázka:"), bulkOrderPanel);

            var card = Theme.Card(null, more);
            card.MinWidth = 460;
            // StaysOpen false closes the popup on an outside click. AllowsTransparency lets the
            // card's rounded corners show without a rectangular backdrop.
            var popup = new Popup
            {
                PlacementTarget = moreBtn,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = card,
            };
            // Two-way against the toggle's IsChecked: clicking the button opens the popup, and
            // when the popup closes itself the button is unchecked, so the next click opens it
            // again.
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(ToggleButton.IsChecked))
            {
                Source = moreBtn,
                Mode = BindingMode.TwoWay,
            });
            controls.Children.Add(moreBtn);
            // The popup is added to the panel so the card is part of this element tree and
            // inherits the DataContext that its bindings need.
            controls.Children.Add(popup);

            // The bulk controls are shown only while some part is checked, using the converter to
            // turn HasCheckedParts into Visibility.
            Ui.Bind(controls, UIElement.VisibilityProperty, nameof(MainViewModel.HasCheckedParts), BindingMode.OneWay, UpdateSourceTrigger.Default, Ui.BoolToVisibility.Instance);
            dock.Children.Add(controls);

            var bar = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 3, 6, 3),
                Margin = new Thickness(0, 2, 0, 6),
                MinHeight = 44,
                Child = dock,
            };
            // Brush and background are set through a style instead of directly on the border,
            // because local values would override the trigger's setters. Dynamic resources let a
            // theme change recolour the bar.
            var bulkBarStyle = new Style(typeof(Border));
            bulkBarStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("SN.Border")));
            bulkBarStyle.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("SN.SurfaceAlt")));
            // While any part is checked, the bar switches to the accent border and background, so
            // the user can see that bulk edits are active.
            var bulkChecked = new DataTrigger
            {
                Binding = new Binding(nameof(MainViewModel.HasCheckedParts)),
                Value = true,
            };
            bulkChecked.Setters.Add(new Setter(Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("SN.Accent")));
            bulkChecked.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("SN.AccentSoft")));
            bulkBarStyle.Triggers.Add(bulkChecked);
            bar.Style = bulkBarStyle;

            // Disabling the dock turns off Select all, Remove and all bulk controls together
            // whenever IsEditable is false.
            Ui.Bind(dock, UIElement.IsEnabledProperty, nameof(MainViewModel.IsEditable));
            return bar;
        }

        /// <summary>Cílové díly pro hromadnou akci: označené, jinak zaškrtnuté.</summary>
        private List<System.Guid> EditTargets()
        {
            // The priority is the reverse of RemoveSelectedParts: selected rows come first and
            // checked parts are the fallback. For example, with one row selected and three parts
            // checked, only the selected part is targeted.
            var ids = SelectedEditIds();
            return ids.Count > 0 ? ids
                : _vm.Parts.Where(p => p.IsChecked).Select(p => p.Id).ToList();
        }

        /// <summary>Id dílů v označených řádcích seznamu.</summary>
        private List<System.Guid> SelectedEditIds() =>
            _partsGrid.SelectedItems.OfType<PartRowViewModel>().Select(r => r.Id).ToList();

        /// <summary>Provede příkaz pro dané díly, pokud jej lze provést.</summary>
        private static void ExecuteForParts(System.Windows.Input.ICommand command, System.Collections.Generic.List<System.Guid> ids)
        {
            // If CanExecute returns false, the command is skipped with no error.
            if (command.CanExecute(ids)) command.Execute(ids);
        }

        /// <summary>
        /// The template is built with FrameworkElementFactory because it is made in code. Each
        /// preview item gets its own border tree from this one definition.
        /// </summary>
        private DataTemplate OrientationTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            // The transparent background, unlike no background, makes the empty area of the tile
            // receive clicks, so a click anywhere on the tile counts.
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // Klik na náhled nastaví preferovanou orientaci.
            border.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            // The pattern match acts only when the tile's DataContext is an OrientationPreview.
            // Any other item is ignored.
            border.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((sender, _) =>
            {
                if (sender is FrameworkElement { DataContext: OrientationPreview option } &&
                    _vm.SetPreferredOrientationCommand.CanExecute(option))
                    _vm.SetPreferredOrientationCommand.Execute(option);
            }));
            // The tiles have a fixed size of 124 by 128, so every orientation preview in the list
            // is the same size whatever the part's shape.
            border.SetValue(FrameworkElement.WidthProperty, 124.0);
            border.SetValue(FrameworkElement.HeightProperty, 128.0);
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));

            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(OrientationPreview.Label)));
            // The label is docked to the bottom. The preview, added last, fills the space above
            // it.
            label.SetValue(DockPanel.DockProperty, Dock.Bottom);
            label.SetValue(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center);
            label.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 3));
            dock.AppendChild(label);

            var preview = new FrameworkElementFactory(typeof(PartPreview));
            preview.SetBinding(PartPreview.PartProperty, new Binding(nameof(OrientationPreview.Part)));
            preview.SetBinding(PartPreview.AngleProperty, new Binding(nameof(OrientationPreview.Angle)));
            preview.SetBinding(PartPreview.MirrorProperty, new Binding(nameof(OrientationPreview.Mirror)));
            // IsPreferred drives the highlight, so after a click updates the preferred orientation
            // in the view model, the chosen tile is marked.
            preview.SetBinding(PartPreview.HighlightProperty, new Binding(nameof(OrientationPreview.IsPreferred)));
            dock.AppendChild(preview);

            border.AppendChild(dock);
            var template = new DataTemplate();
            template.VisualTree = border;
            return template;
        }
    }
}
