/*
 * Builds two pieces of the G-code settings UI: a form section bound by property name to
 * MainViewModel options, and a modal dialog that edits a GCodePost record. In the dialog, the
 * working profile lives in one local `current` record. Every field callback replaces it through a
 * `with` expression. Refresh rebuilds the preview from `current` and the export options whenever a
 * text, check or selection event bubbles up to the left panel. The Save, Delete and Cancel buttons
 * set the captured `result` (Cancel leaves it null) and close the window, and the method returns
 * `result` once ShowDialog unblocks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using PelmeTix.Dxf;

namespace PelmeTix.App;

public sealed partial class MainWindow
{
    /// <summary>Pořadí dílů, řezné pásy a rychlost přejezdů v postu.</summary>
    internal FrameworkElement GCodeOrderSection()
    {
        // Each control below is bound to a MainViewModel property by its name, so renaming a
        // view-model property without updating the matching nameof breaks only that row's binding.
        var grid = Ui.FormGrid(170);

        Ui.AddRow(grid, L.T("Pořadí dílů:"), Choice(
            MainViewModel.GCodeOrderChoices, nameof(MainViewModel.GCodeOrderIndex),
            L.T("Vždy platí: gravírování napřed, díly v otvorech jiných dílů napřed, u dílu otvory před obrysem, ořez zbytku a kostra nakonec")));

        var stripWidth = WithUnit(Ui.Spin(nameof(MainViewModel.GCodeStripWidthText), 10, 10, 10000, 72,
            L.T("Šířka pásu napříč směrem skládání – v pásu se řeže tam, v dalším zpět")));
        // The strip-width spinner is enabled only while the GCodeStrips property is true, so a
        // width can be typed only when strips are switched on.
        Ui.Bind(stripWidth, IsEnabledProperty, nameof(MainViewModel.GCodeStrips));
        Ui.AddRow(grid, L.T("Šířka pásu:"), stripWidth);

        Ui.AddRow(grid, L.T("Směr řezu:"), Choice(
            MainViewModel.CutDirectionChoices, nameof(MainViewModel.CutDirectionIndex),
            L.T("Směr, kterým stroj obrys objede – většina strojů řeže vnější obrys po směru hodinových ručiček a otvory proti")));

        Ui.AddRow(grid, L.T("Nulový bod:"), Choice(
            MainViewModel.GCodeOriginChoices, nameof(MainViewModel.GCodeOriginIndex),
            L.T("Roh plechu, ve kterém má program nulu (X0 Y0)")));

        // Posun počátku po osách – bývá potřeba, když ve stroji neleží nula v rohu plechu.
        var offset = new StackPanel { Orientation = Orientation.Horizontal };
        // The X and Y labels sit in one horizontal panel with their spinners, so both offsets
        // share a single form row and a single unit suffix from WithUnit.
        offset.Children.Add(new TextBlock
        {
            Text = "X", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
        });
        offset.Children.Add(Ui.Spin(nameof(MainViewModel.GCodeOffsetXText), 1, -100000, 100000, 64,
            L.T("Připočte se ke všem souřadnicím X")));
        offset.Children.Add(new TextBlock
        {
            Text = "Y", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
        });
        offset.Children.Add(Ui.Spin(nameof(MainViewModel.GCodeOffsetYText), 1, -100000, 100000, 64,
            L.T("Připočte se ke všem souřadnicím Y")));
        Ui.AddRow(grid, L.T("Posun nuly:"), WithUnit(offset));

        // Otočení plechu – když jeho delší strana vede v X, ale stroj bere delší stranu v Y.
        var sheetOrientation = Choice(
            MainViewModel.SheetOrientationChoices, nameof(MainViewModel.SheetOrientationIndex),
            L.T("Plech se v programu otočí o 90°, aby ležel jako na stroji"));
        Ui.AddRow(grid, L.T("Orientace plechu:"), sheetOrientation);

        // The row label is empty, so the checkbox text carries the whole meaning of the option.
        Ui.AddRow(grid, "", Ui.Check(L.T("Shodné plechy jen jednou (počet v názvu souboru)"),
            nameof(MainViewModel.GCodeMergeIdentical),
            L.T("Program_01_3x.nc = plech se pálí třikrát; vypnuto = soubor pro každý plech")));

        var rapid = new StackPanel { Orientation = Orientation.Horizontal };
        // The rapid speed gets an explicit "mm/min" label here rather than WithUnit. Its tooltip
        // ties the value only to time estimates, not to the emitted motion.
        rapid.Children.Add(Ui.Spin(nameof(MainViewModel.GCodeRapidText), 1000, 100, 1_000_000, 80,
            L.T("Jen pro odhad času v souhrnu a v {TIME}")));
        rapid.Children.Add(new TextBlock
        {
            Text = "mm/min", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        Ui.AddRow(grid, L.T("Rychlost přejezdů:"), rapid);
        // The caller places the returned grid, and this method keeps no other reference to its
        // controls.
        return grid;
    }

    /// <summary>
    /// Úpravy postprocesoru G-kódu – formát a šablony rozsekané do polí s živým náhledem ukázkového programu.
    /// </summary>
    /// <returns>Vybraný postprocesor a příznak, že se má uložit jako vlastní profil,
    /// nebo <c>null</c> při zrušení.</returns>
    public (GCodePost Post, bool Saved)? EditGCodePost(GCodePost post, GCodeExportOptions options,
        IReadOnlyList<GCodePost> customPosts)
    {
        // Only `post` is null-checked. `customPosts` is used right away by ContainsPost and by the
        // catalog assignment.
        ArgumentNullException.ThrowIfNull(post);
        // Sets shared catalog state before the dialog opens, so the later PostCatalog.DeleteCustom
        // and PostCatalog.All calls work on this same list of custom profiles.
        PostCatalog.Custom = customPosts;

        bool ContainsPost(IReadOnlyList<GCodePost> list) => list.Any(p => p.Name == post.Name);

        // Profiles are matched by Name only, so two profiles with equal names count as the same
        // one.
        var currentIsCustom = ContainsPost(customPosts);
        // Vestavěný profil se upravuje pod vlastním jménem, aby se s ním nepletl.
        var currentIsBuiltIn = ContainsPost(GCodePost.BuiltIn);
        // A profile found among the built-ins but not among the custom profiles is edited as a
        // renamed copy with a localized suffix. In every other case the passed record is edited as
        // is. `post` itself is never modified, because each edit produces a new record.
        var current = currentIsBuiltIn && !currentIsCustom
            ? post with { Name = post.Name + " – " + L.T("vlastní") }
            : post;
        (GCodePost Post, bool Saved)? result = null;

        // The monospaced family is shared by the preview box and the placeholder markers, so
        // G-code columns and the brace markers line up the same way.
        var mono = new FontFamily("Consolas");

        // Živý náhled programu, který opravdu vyletí – stejný emitter jako při exportu, včetně čísel řádků.
        TextBox preview = new() { IsReadOnly = true, FontFamily = mono, FontSize = 12, AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };

        var form = Ui.FormGrid(170);
        // Each field callback rebinds the captured `current`, so Save and Refresh always read the
        // latest combination of edits.
        var nameBox = TextField(current.Name, value => current = current with { Name = value }, 280);
        Ui.AddRow(form, L.T("Název profilu:"), nameBox);
        Ui.AddRow(form, L.T("Přípona souboru:"),
            TextField(current.Extension, value => current = current with { Extension = value }, 90));
        Ui.AddRow(form, "", CheckBox(L.T("Palce (G20) místo milimetrů (G21)"), current.Inches, value => current = current with { Inches = value }));
        // The index is clamped to 0–6 so the initial selection always falls within the seven
        // listed items. For example, a stored value of 9 shows as "6".
        Ui.AddRow(form, L.T("Desetinná místa:"), NumberPicker(new[] { "0", "1", "2", "3", "4", "5", "6" }, Math.Clamp(current.Decimals, 0, 6), value => current = current with { Decimals = value }));
        Ui.AddRow(form, "", CheckBox(L.T("Vynechat koncové nuly (X10.5 místo X10.500)"), current.TrimZeros, value => current = current with { TrimZeros = value }));
        var lineNumbers = new StackPanel { Orientation = Orientation.Horizontal };
        lineNumbers.Children.Add(CheckBox(L.T("Čísla řádků N, od"), current.LineNumbers, value => current = current with { LineNumbers = value }));
        // Text that does not parse as an integer leaves LineNumberStart at its last valid value
        // instead of resetting it. The step field below follows the same rule.
        lineNumbers.Children.Add(TextField(current.LineNumberStart.ToString(CultureInfo.CurrentCulture), value =>
        { if (int.TryParse(value, out var number)) current = current with { LineNumberStart = number }; }, 60));
        lineNumbers.Children.Add(new TextBlock { Text = L.T("krok"), Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        lineNumbers.Children.Add(TextField(current.LineNumberStep.ToString(CultureInfo.CurrentCulture), value =>
        { if (int.TryParse(value, out var number)) current = current with { LineNumberStep = number }; }, 50));
        Ui.AddRow(form, "", lineNumbers);
        // The picker index is cast straight to `GCodeCommentStyle`, so this item order must match
        // that enum's order.
        Ui.AddRow(form, L.T("Komentáře:"), NumberPicker(
            new[] { L.T("(komentář) – ISO, Fanuc, LinuxCNC"), L.T("; komentář – Siemens, GRBL"), L.T("bez komentářů") },
            (int)current.Comments, value => current = current with { Comments = (GCodeCommentStyle)value }));
        // The item order here must also match the order of `GCodeArcFormat`, because the index is
        // cast directly.
        Ui.AddRow(form, L.T("Oblouky:"), NumberPicker(
            new[] { L.T("G2/G3 se středem I J (relativně)"), L.T("G2/G3 se středem I J (absolutně)"), L.T("G2/G3 s poloměrem R"), L.T("jen úsečky G1") },
            (int)current.Arcs, value => current = current with { Arcs = (GCodeArcFormat)value }, L.T("Nejčastěji I J relativně. Úsečky jen pro řízení, která oblouky neumí.")));
        Ui.AddRow(form, "", CheckBox(L.T("Kružnice jako dva půloblouky"), current.SplitCircles, value => current = current with { SplitCircles = value }, L.T("Některá řízení neumí celou kružnici jedním G2/G3")));
        // The value is shown with up to three decimals and parsed with the current culture. For
        // example, 0.0125 is displayed as "0.013", and a Czech culture expects a comma as the
        // separator. Unparseable text keeps the previous tolerance.
        Ui.AddRow(form, L.T("Tolerance úseček (mm):"),
            TextField(current.ArcToleranceMm.ToString("0.###", CultureInfo.CurrentCulture),
                value => { if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var number)) current = current with { ArcToleranceMm = number }; }, 70));
        Ui.AddRow(form, "", CheckBox(L.T("Modální G0 / G1 (neopakovat)"), current.ModalMotion, value => current = current with { ModalMotion = value }));
        Ui.AddRow(form, "", CheckBox(L.T("Posuv F jen při změně"), current.ModalFeed, value => current = current with { ModalFeed = value }));
        Ui.AddRow(form, "", CheckBox(L.T("Mezery mezi slovy (G1 X10 Y20)"), current.SpaceBetweenWords, value => current = current with { SpaceBetweenWords = value }));
        Ui.AddRow(form, "", CheckBox(L.T("Konce řádků Windows (CR LF)"), current.WindowsLineEndings, value => current = current with { WindowsLineEndings = value }));

        // The templates use their own form grid so they can be grouped separately from the format
        // options. The last argument of each EditableTemplate differs per template.
        var templates = Ui.FormGrid(170);
        Ui.AddRow(templates, L.T("Začátek programu:"), EditableTemplate(current.Header, value => current = current with { Header = value }, 6));
        Ui.AddRow(templates, L.T("Konec programu:"), EditableTemplate(current.Footer, value => current = current with { Footer = value }, 3));
        Ui.AddRow(templates, L.T("Před obrysem:"), EditableTemplate(current.ContourStart, value => current = current with { ContourStart = value }, 1));
        Ui.AddRow(templates, L.T("Zapálení s propalem:"), EditableTemplate(current.PierceOn, value => current = current with { PierceOn = value }, 2));
        Ui.AddRow(templates, L.T("Zapnutí bez propalu:"), EditableTemplate(current.BeamOn, value => current = current with { BeamOn = value }, 1));
        Ui.AddRow(templates, L.T("Vypnutí paprsku:"), EditableTemplate(current.BeamOff, value => current = current with { BeamOff = value }, 1));
        Ui.AddRow(templates, L.T("Prodleva (chlazení):"), EditableTemplate(current.Dwell, value => current = current with { Dwell = value }, 1));
        // The three compensation templates share one row as a single-row, three-column grid, in
        // the order left, right, off.
        Ui.AddRow(templates, L.T("Korekce vlevo / vpravo / vyp.:"), new UniformGrid
        {
            Rows = 1, Columns = 3,
            Children =
            {
                EditableTemplate(current.CompensationLeft, value => current = current with { CompensationLeft = value }, 1),
                EditableTemplate(current.CompensationRight, value => current = current with { CompensationRight = value }, 1),
                EditableTemplate(current.CompensationOff, value => current = current with { CompensationOff = value }, 1),
            },
        });

        var placeholders = new StackPanel();
        placeholders.Children.Add(Note(L.T("Pohyby G0 / G1 / G2 / G3 zapisuje program sám. Šablony obsahují vše, čím se řízení liší; prázdná šablona = nic. Značky ve složených závorkách se nahradí:")));
        // Each placeholder becomes one wrapping line: the marker in bold monospace, then a dash
        // and its meaning.
        foreach (var (marker, meaning) in GCodePost.Placeholders)
        {
            var row = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
            row.Inlines.Add(new Run(marker) { FontFamily = mono, FontWeight = FontWeights.SemiBold });
            row.Inlines.Add(new Run(" – " + meaning));
            placeholders.Children.Add(row);
        }

        var left = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        left.Children.Add(Ui.Group(L.T("Formát"), form));
        left.Children.Add(Ui.Group(L.T("Šablony"), templates));
        left.Children.Add(Ui.Group(L.T("Zástupné značky"), placeholders));

        var previewBox = Ui.Group(L.T("Náhled – ukázkový program (2 příruby)"), preview);

        var content = new Grid { Margin = new Thickness(10, 8, 10, 0) };
        // The left settings column gets a 1.1 star width against 1 star for the preview, so it
        // takes slightly more than half of the dialog width.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(previewBox, 1);
        content.Children.Add(previewBox);

        // The width is capped at 1300 but shrinks to the work area minus 40 on smaller screens,
        // and the height follows the work area minus 60.
        var window = new Window
        {
            Title = L.T("Postprocesor G-kódu"),
            Owner = this,
            Width = Math.Min(1300, SystemParameters.WorkArea.Width - 40),
            Height = SystemParameters.WorkArea.Height - 60,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            FontFamily = Theme.UiFont,
            FontSize = 14.5,
        };
        // Resource references instead of fixed brushes let the dialog follow the application's
        // theme resources if they change while it is open.
        window.SetResourceReference(BackgroundProperty, "SN.Background");
        window.SetResourceReference(ForegroundProperty, "SN.Text");

        var save = new Button { Content = L.T("💾 Uložit jako vlastní profil"), IsDefault = true, MinWidth = 140, MinHeight = 34, Margin = new Thickness(4), Padding = new Thickness(12, 4, 12, 4) };
        Theme.Accented(save);
        save.Click += (_, _) =>
        {
            // The returned record is the edited `current`, including any renamed built-in, with
            // Saved true so the caller stores it as a custom profile.
            result = (current, true);
            window.Close();
        };
        var delete = new Button { Content = L.T("🗑 Smazat vlastní profil"), MinWidth = 110, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4), IsEnabled = currentIsCustom };
        delete.Click += (_, _) =>
        {
            // Deletion uses the name of the profile passed in, not the possibly edited name in the
            // form. This is why the button is enabled only when that name was found among the
            // custom profiles.
            PostCatalog.DeleteCustom(post.Name);
            // After a delete, the caller gets the first catalog entry with Saved false, so
            // nothing new is saved.
            result = (PostCatalog.All[0], false);
            window.Close();
        };
        // IsCancel lets the button close the dialog without any handler. `result` then stays null,
        // which is also what the caller gets when the window is closed from its title bar.
        var cancel = new Button { Content = L.T("Zrušit"), IsCancel = true, MinWidth = 90, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };

        var buttons = new DockPanel { Margin = new Thickness(8) };
        buttons.LastChildFill = false;
        DockPanel.SetDock(delete, Dock.Left);
        DockPanel.SetDock(cancel, Dock.Right);
        // With LastChildFill off, Delete stays at the left edge. Cancel, added first with
        // Dock.Right, takes the far right, and Save sits to its left.
        DockPanel.SetDock(save, Dock.Right);
        buttons.Children.Add(delete);
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        var bottom = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        bottom.Children.Add(buttons);
        // The buttons are docked to the bottom first, so `content`, as the last child, fills the
        // remaining space above them.
        bottom.Children.Add(content);
        window.Content = bottom;

        void Refresh()
        {
            // The preview calls the same post processor as the export, with the live `current`
            // profile and the caller's options.
            var (rows, notes) = GCodePostProcessor.PreviewExample(current, options);
            // Notes are appended only when present, separated from the program by one blank line.
            // For example, 20 rows and 2 notes produce 23 lines.
            preview.Text = string.Join(Environment.NewLine, rows)
                + (notes.Count == 0 ? "" : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, notes));
        }
        // The preview is filled before the dialog is shown and rebuilt after each field edit.
        Refresh();
        // The handlers sit on the left panel and catch bubbling events from every field inside it.
        // Refresh reads `current`, so it relies on each field's own callback having replaced the
        // record before the event reaches this panel.
        left.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Refresh()));
        left.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => Refresh()));
        left.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => Refresh()));
        left.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => Refresh()));

        // ShowDialog blocks until one of the buttons or the title bar closes the window. Only then
        // does `result` hold its final value.
        window.ShowDialog();
        return result;
    }
}
