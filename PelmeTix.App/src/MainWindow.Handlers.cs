/*
 * Event handlers and wiring helpers for the main window's quick menu, stock list, thickness box,
 * check-mark menu items, step buttons, key bindings and toolbar. The quick menu is rebuilt from
 * the view model's sheet presets each time it opens, so added or removed types show up without any
 * other bookkeeping. The check-mark helpers set the item once and then re-sync it on view-model
 * property notifications. Step buttons, shortcuts and tools all route into view-model commands or
 * properties.
 */
using PelmeTix.Editor;
using PelmeTix.Persistence;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelmeTix.App
{
    public sealed partial class MainWindow : Window, IUiServices
    {
        // Rychlá nabídka typů plechu: přidat z předvolby, nový typ, smazat typ.
        private void OnQuickMenuOpened(object sender, RoutedEventArgs e)
        {
            // Rebuild before opening, so the list reflects presets added or removed since the last
            // open.
            RebuildQuickMenu();
            quickMenu.PlacementTarget = quickButton;
            quickMenu.Placement = PlacementMode.Bottom;
            quickMenu.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds on the context-menu route too, so both ways of opening show the current
        /// presets.
        /// </summary>
        private void OnQuickMenuOpening(object sender, ContextMenuEventArgs e) => RebuildQuickMenu();

        private void RebuildQuickMenu()
        {
            // Clearing first avoids duplicate entries, since this runs on every open.
            quickMenu.Items.Clear();
            var presets = _vm.SheetPresets;
            foreach (var p in presets)
                quickMenu.Items.Add(new MenuItem { Header = p.Label + " mm", CommandParameter = p, Command = _vm.AddSheetPresetCommand });

            // The separator appears only when presets exist; with none, the menu starts with the
            // new-type item.
            if (presets.Count > 0) quickMenu.Items.Add(new Separator());
            quickMenu.Items.Add(Icons.Decorate(new MenuItem { Header = L.T("+ Nový typ plechu…"), Command = _vm.AddQuickSheetTypeCommand, ToolTip = L.T("Zadat rozměr nové tabule – přidá se do projektu i do této nabídky") }));

            // The delete submenu mirrors the preset list and is disabled when that list is empty,
            // because it would have no entries.
            var remove = Icons.Decorate(new MenuItem { Header = L.T("🗑 Smazat typ plechu"), IsEnabled = presets.Count > 0 });
            foreach (var p in presets)
                remove.Items.Add(new MenuItem { Header = p.Label + " mm", CommandParameter = p, Command = _vm.RemoveQuickSheetTypeCommand });
            quickMenu.Items.Add(remove);
        }

        private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // If FindParent finds a button or text box for the click source, that control keeps
            // the double-click and no edit opens.
            if (e.OriginalSource is DependencyObject src
                && (FindParent<ButtonBase>(src) is not null || FindParent<TextBox>(src) is not null))
                return;
            // Checking CanExecute first means a row the command rejects is simply ignored.
            if (_stocksList.SelectedItem is SheetStockRowViewModel row && _vm.EditSheetStockCommand.CanExecute(row))
                _vm.EditSheetStockCommand.Execute(row);
        }

        private void OnThicknessKey(object sender, KeyEventArgs e)
        {
            // Enter applies the typed thickness and marks the key handled, so the combo box does
            // not process it further.
            if (e.Key == Key.Enter) { _vm.ApplyCustomThickness(thicknessCombo.Text); e.Handled = true; }
        }

        /// <summary>
        /// Losing focus applies the text as well, so a value typed without pressing Enter still
        /// takes effect.
        /// </summary>
        private void OnThicknessLostFocus(object sender, KeyboardFocusChangedEventArgs e) => _vm.ApplyCustomThickness(thicknessCombo.Text);

        // ---------- zaškrtávací položky ----------

        // Zaškrtnutí se přepočítá při každé změně nastavení.
        private void TrackSheetView(MenuItem item, SheetViewMode mode)
        {
            void Sync() => item.IsChecked = _vm.Settings.SheetView == mode;
            Sync();
            // Each call adds another handler, and only a "Settings" notification re-syncs the
            // check mark.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Settings") Sync();
            };
        }

        private void TrackFlySpeed(MenuItem item, int speed)
        {
            void Sync() => item.IsChecked = _vm.FlySpeed == speed;
            Sync();
            _vm.PropertyChanged += (_, e) =>
            {
                // Fly speed also re-syncs on its own "FlySpeed" notification, since it can change
                // apart from the settings object.
                if (e.PropertyName is "Settings" or "FlySpeed") Sync();
            };
        }

        private void TrackPartFill(MenuItem item, PartFillStyle style)
        {
            void Sync() => item.IsChecked = _vm.Settings.PartFill == style;
            Sync();
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Settings") Sync();
            };
        }

        private void TrackSetting(MenuItem item, Func<AppSettings, bool> isChecked)
        {
            // The predicate lets this one helper serve any boolean read from AppSettings.
            void Sync() => item.IsChecked = isChecked(_vm.Settings);
            Sync();
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Settings") Sync();
            };
        }

        // ---------- kroky ----------

        // Tlačítko kroku přepne krok a zůstane stisknuté.
        private void WireStepButton(ToggleButton button, int index)
        {
            button.Click += (_, _) =>
            {
                _vm.CurrentStep = index;
                // SetCurrentValue keeps the button pressed even when a click on an already checked
                // button toggled it off, without replacing a binding on IsChecked.
                button.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            };
        }

        private Action StepAction(int step)
        {
            var vm = _vm;
            // For example, StepAction(2) returns an action that sets step 2 each time it is
            // invoked.
            return () => vm.CurrentStep = step;
        }

        // ---------- klávesy a okno ----------

        private void AddKey(ICommand cmd, Key key, ModifierKeys mods = ModifierKeys.None)
        {
            // Bindings live on the window, so the shortcut works while focus is anywhere inside
            // it.
            InputBindings.Add(new KeyBinding(cmd, key, mods));
        }

        private void ToggleFullScreen()
        {
            if (_fullScreen)
            {
                ExitFullScreen();
                return;
            }
            EnterFullScreen();
        }

        private void OnExitFullScreen(object sender, RoutedEventArgs e) => ExitFullScreen();

        // ---------- nástroje ----------

        private static Button AddTool(WrapPanel tools, string text, ICommand command, string tip, double size = 0)
        {
            var button = Ui.Button(text, command, tip);
            // Not focusable, so clicking a tool leaves keyboard focus where it was.
            button.Focusable = false;
            button.Padding = new Thickness(12, 5, 12, 5);
            // The default size of 0 keeps the font size that Ui.Button set.
            if (size > 0) button.FontSize = size;
            tools.Children.Add(button);
            return button;
        }
    }
}
