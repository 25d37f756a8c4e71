/*
 * Lets the user pick drawing files to import, working in three panes: a strip of places (desktop,
 * documents, downloads, this computer and the ready drives), a list of the current folder's
 * visible subfolders and drawing files, and a preview of the parts in the last file picked.
 * Navigation always goes through Load or LoadComputer, which rebuild the list, clear the preview
 * and refresh the buttons through UpdateOk. Selection changes go through OnSelection, which
 * removes folders from the selection and starts ShowPreview. ShowPreview imports on a worker
 * thread, caches each result by path and uses _previewFile to drop results for a file no longer
 * wanted. The dialog closes with DialogResult true only after Files and Folder are set, either by
 * Accept from the list or by BrowseFiles from the standard file dialog.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using PelmeTix.Dxf;
using PelmeTix.Domain;
using PelmeTix.Editor;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeTix.App;

/// <summary>
/// Vlastní průzkumník vstupních výkresů. Nahrazuje klasický dialog tím, co systém
/// nedokáže – ukazuje skutečný tvar dílu (ne jen obrázek) a umí pracovat s celou
/// složkou i jejími podsložkami najednou. Složky jsou vidět v seznamu.
/// </summary>
public sealed class DxfBrowserDialog : Window
{
    /// <summary>
    /// Import options handed unchanged to DxfImporter.Import for every preview.
    /// </summary>
    private readonly DxfImportOptions _options;
    private readonly UnitFormatter _units;
    private readonly TextBox _folder;
    private readonly CheckBox _subfolders;
    private readonly ListBox _list;
    private readonly ListBox _places;
    private readonly WrapPanel _previews;
    private readonly TextBlock _info;
    private readonly Button _ok;
    private Button? _selectAll;
    // Načtené výkresy se pamatují, aby se při návratu k souboru nemusely načítat znovu.
    private readonly ConcurrentDictionary<string, DxfImportResult> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Path of the file whose preview is shown or still loading; null after every list rebuild. It
    /// lets ShowPreview discard late results and lets OnSelection skip reloading the same file.
    /// </summary>
    private string? _previewFile;
    /// <summary>
    /// True while the list shows drives instead of a folder; GoUp and the subfolder checkbox do
    /// nothing in that state, since the path box is then empty.
    /// </summary>
    private bool _atComputer;

    /// <summary>
    /// Set only when the dialog is accepted; otherwise it stays empty.
    /// </summary>
    public IReadOnlyList<string> Files { get; private set; } = [];
    public string Folder { get; private set; } = "";

    /// <summary>
    /// Okno začne ve složce <paramref name="folder"/> (neexistující = Dokumenty); náhledy čte
    /// s volbami importu <paramref name="options"/>.
    /// </summary>
    public DxfBrowserDialog(string title, string folder, DxfImportOptions options, UnitFormatter units)
    {
        _options = options;
        _units = units;
        Title = title;
        // The size is capped at 1400 × 860 but always leaves 40 px of the work area free.
        Width = Math.Min(1400, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(860, SystemParameters.WorkArea.Height - 40);
        Ui.DialogLook(this);

        // Horní lišta: o složku výš, cesta, procházet, obnovit, podsložky.
        var up = new Button { Content = "⬆", MinWidth = 36, Margin = new Thickness(0, 0, 6, 0), ToolTip = L.T("O složku výš (Backspace)") };
        up.Click += UpButton_Click;
        _folder = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        _folder.KeyDown += File_KeyDown;
        var browse = new Button { Content = L.T("Složka…"), Margin = new Thickness(0, 0, 6, 0) };
        browse.Click += BrowseFolder_Click;
        var refresh = new Button { Content = "⟳", MinWidth = 36, Margin = new Thickness(0, 0, 6, 0), ToolTip = L.T("Načíst složku znovu") };
        refresh.Click += Refresh_Click;
        _subfolders = new CheckBox { Content = L.T("Včetně podsložek"), VerticalAlignment = VerticalAlignment.Center };
        // The checkbox changes which files are listed, so the current folder is read again, except
        // in the drives view.
        _subfolders.Click += (_, _) => { if (!_atComputer) Load(_folder.Text); };
        var top = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(up, Dock.Left);
        top.Children.Add(up);
        // Right-docked children stack inward in the order they are added, so the checkbox sits at
        // the far right, then refresh, then browse. The path box is added last and fills what
        // remains.
        foreach (UIElement e in new UIElement[] { _subfolders, refresh, browse })
        {
            DockPanel.SetDock(e, Dock.Right);
            top.Children.Add(e);
        }
        top.Children.Add(_folder);

        // Vlevo místa, uprostřed složky a výkresy, vpravo náhled dílů.
        _places = new ListBox { Width = 210, Margin = new Thickness(8, 0, 4, 0) };
        // A preview mouse-down opens the place even when it is already selected, a case where
        // SelectionChanged would not fire.
        _places.PreviewMouseLeftButtonDown += Place_MouseDown;
        _places.KeyDown += Place_KeyDown;
        _list = new ListBox { SelectionMode = SelectionMode.Extended, Margin = new Thickness(4, 0, 4, 0) };
        // The built-in text search is turned off; List_PreviewTextInput replaces it with its own
        // prefix search.
        _list.IsTextSearchEnabled = false;
        _list.SelectionChanged += File_SelectionChanged;
        _list.MouseDoubleClick += File_MouseDoubleClick;
        _list.KeyDown += File_KeyDown_Folder;
        _list.PreviewTextInput += List_PreviewTextInput;
        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 8) };
        _previews = new WrapPanel();
        var preview = new StackPanel();
        preview.Children.Add(_info);
        preview.Children.Add(_previews);

        var body = new Grid();
        // The places column sizes to the strip's fixed 210 px; the list and preview share the rest
        // 1 : 1.4.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        var scroll = new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4, 0, 8, 0) };
        Grid.SetColumn(_list, 1);
        Grid.SetColumn(scroll, 2);
        body.Children.Add(_places);
        body.Children.Add(_list);
        body.Children.Add(scroll);

        // Dole výběr všech výkresů, klasický výběr souborů, import a zrušení.
        _selectAll = new Button { Margin = new Thickness(0, 0, 6, 0), MinWidth = 150 };
        _selectAll.Click += SelectAll_Click;
        var files = new Button { Content = L.T("Vybrat soubory…"), Margin = new Thickness(0, 0, 6, 0) };
        files.Click += (_, _) => BrowseFiles(title);
        _ok = Theme.Accented(new Button { IsDefault = true, MinWidth = 150, Margin = new Thickness(0, 0, 6, 0) });
        _ok.Click += Ok_Click;
        var cancel = new Button { Content = L.T("Zrušit"), IsCancel = true, MinWidth = 100 };
        // With LastChildFill off, the first two buttons stay at the left. Cancel, added first on
        // the right, ends up rightmost, with the import button just left of it.
        var bottom = new DockPanel { Margin = new Thickness(8), LastChildFill = false };
        bottom.Children.Add(_selectAll);
        bottom.Children.Add(files);
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(_ok, Dock.Right);
        bottom.Children.Add(cancel);
        bottom.Children.Add(_ok);

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(body);
        Content = root;

        FillPlaces();
        // The import button gets its text and disabled state here, before any folder is loaded.
        UpdateOk();
        string start = Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The first folder is loaded only once the window is shown, so that ShowStart can move
        // focus into the list.
        Loaded += (_, _) => ShowStart(start);
    }

    private void FillPlaces()
    {
        _places.Items.Clear();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        AddPlace(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "🖥 " + L.T("Plocha"));
        AddPlace(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "📄 " + L.T("Dokumenty"));
        // Downloads is only guessed from the profile folder, so it is skipped when no profile path
        // is known and, through AddPlace, when the folder is missing.
        if (home.Length > 0)
        {
            AddPlace(Path.Combine(home, "Downloads"), "⬇ " + L.T("Stažené soubory"));
        }
        // The empty path marks the This computer entry, and Open treats it that way.
        AddPlace("", "💻 " + L.T("Tento počítač"));
        foreach (var drive in Drives())
        {
            _places.Items.Add(new Place(drive.Path, "💽 " + drive.Text));
        }
    }

    /// <summary>Místo se do pásu přidá, jen když jeho složka existuje (prázdná cesta je Tento počítač).</summary>
    private void AddPlace(string path, string text)
    {
        if (path.Length == 0 || Directory.Exists(path))
        {
            _places.Items.Add(new Place(path, text));
        }
    }

    /// <summary>
    /// Samotné disky.
    /// </summary>
    private static List<Place> Drives()
    {
        var places = new List<Place>();
        // Drives that are not ready are skipped. The label is the volume name plus the letter, for
        // example "Data (D:)", or just "(D:)" when there is no volume name.
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady) continue;
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "" : drive.VolumeLabel + " ";
                places.Add(new Place(drive.RootDirectory.FullName, label + "(" + drive.Name.TrimEnd('\\') + ")"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // CD mechanika bez disku, nedostupná síťová jednotka – prostě není kam.
            }
        }
        return places;
    }

    private void Open(Place place)
    {
        // An empty path opens the drives view; any other path is loaded as a folder.
        if (place.Path.Length == 0) LoadComputer();
        else Load(place.Path);
    }

    /// <summary>
    /// O složku výš; z kořene disku se jde na "Tento počítač".
    /// </summary>
    private void GoUp()
    {
        if (_atComputer) return;
        // At a drive root such as C:\, GetParent returns null, so going up leads to the drives
        // view.
        var parent = _folder.Text.Length == 0 ? null : Directory.GetParent(_folder.Text);
        if (parent is not null) Load(parent.FullName);
        else LoadComputer();
    }

    /// <summary>
    /// "Tento počítač": v seznamu jsou disky.
    /// </summary>
    private void LoadComputer()
    {
        _atComputer = true;
        _folder.Text = "";
        _list.Items.Clear();
        foreach (var drive in Drives())
        {
            // Drives are entered as folder entries, so double-click and Enter open their root like
            // any subfolder.
            _list.Items.Add(new Entry(drive.Path, true, "💽 " + drive.Text));
        }
        _info.Text = L.T("Tento počítač");
        _previews.Children.Clear();
        _previewFile = null;
        UpdateOk();
    }

    private void Load(string folder)
    {
        // For a missing folder only the message changes; the list, the path box and the view state
        // stay as they were.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            _info.Text = L.T("Složka neexistuje.");
            return;
        }
        _atComputer = false;
        // The path is normalized to an absolute one, and the path box shows that form, which
        // Accept later returns as Folder.
        folder = Path.GetFullPath(folder);
        _folder.Text = folder;
        _list.Items.Clear();
        string? error = null;
        try
        {
            // Složky jsou vidět vždy, ale skryté, systémové a ty začínající tečkou ne.
            // Výkresy se nefiltrují.
            foreach (var directory in Directory.EnumerateDirectories(folder).OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase))
            {
                var name = Path.GetFileName(directory);
                try
                {
                    if (name.StartsWith('.') || (File.GetAttributes(directory) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                _list.Items.Add(new Entry(directory, true, "📁 " + name));
            }
            // The option affects drawing files only. Subfolder entries always come from the top
            // level of the folder.
            var search = _subfolders.IsChecked == true ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var file in DrawingFiles.Enumerate(folder, search).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
            {
                // The shown text is the path relative to the folder, so in recursive mode a file
                // appears as, say, "sub\part.dxf".
                _list.Items.Add(new Entry(file, false, Path.GetRelativePath(folder, file)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure part-way keeps the entries already added and shows the error instead of
            // the file count.
            error = ex.Message;
        }
        var files = _list.Items.OfType<Entry>().Count(x => !x.IsFolder);
        _info.Text = error ?? (files == 0
            ? L.T("Ve složce nejsou žádné výkresy DXF, SVG ani LightBurn.")
            : L.T("Výkresů (DXF, SVG, LightBurn): {0}. Klikněte na soubor – zobrazí se náhled jeho dílů.", files));
        _previews.Children.Clear();
        _previewFile = null;
        UpdateOk();
    }

    /// <summary>
    /// Guards OnSelection against itself, because removing items from SelectedItems raises
    /// SelectionChanged again while it is running.
    /// </summary>
    private bool _fixingSelection;

    private void UpdateOk()
    {
        // Only files count. For example, three selected files give the label with "(3 …)", one
        // file gives the plain label, and none disables the button.
        var picked = _list.SelectedItems.OfType<Entry>().Count(x => !x.IsFolder);
        _ok.Content = picked <= 1 ? L.T("Importovat") : L.T("Importovat ({0} souborů)", picked);
        _ok.IsEnabled = picked > 0;
        if (_selectAll is not null)
        {
            var files = _list.Items.OfType<Entry>().Count(x => !x.IsFolder);
            // The select-all button turns into "clear selection" once every listed file is
            // selected, matching the toggle in SelectAll_Click.
            _selectAll.Content = files > 0 && picked == files ? L.T("Zrušit výběr") : L.T("Vybrat všechny výkresy");
            _selectAll.IsEnabled = files > 0;
        }
    }

    private void OnSelection(SelectionChangedEventArgs e)
    {
        // Folders are never left selected, since they are opened by double-click or Enter instead.
        // The nested SelectionChanged raised by the removal runs with the guard set, so it skips
        // this block but still updates the buttons.
        if (!_fixingSelection && _list.SelectedItems.OfType<Entry>().Any(x => x.IsFolder))
        {
            _fixingSelection = true;
            foreach (var folder in _list.SelectedItems.OfType<Entry>().Where(x => x.IsFolder).ToList())
            {
                _list.SelectedItems.Remove(folder);
            }
            _fixingSelection = false;
        }
        UpdateOk();
        // The newest file added to the selection is preferred for the preview; otherwise the last
        // selected entry is used. Nothing reloads when that file is already the one previewed.
        var picked = e.AddedItems.OfType<Entry>().LastOrDefault(x => !x.IsFolder)
                     ?? _list.SelectedItems.OfType<Entry>().LastOrDefault();
        if (picked is null || picked.IsFolder || string.Equals(picked.Path, _previewFile, StringComparison.OrdinalIgnoreCase)) return;
        ShowPreview(picked.Path);
    }

    private async void ShowPreview(string file)
    {
        _previewFile = file;
        _previews.Children.Clear();
        _info.Text = L.T("Načítám {0}…", Path.GetFileName(file));

        DxfImportResult result;
        try
        {
            // A cached result is used directly; otherwise the import runs on the thread pool so
            // the window stays responsive.
            result = _cache.TryGetValue(file, out var cached) ? cached
                : await Task.Run(() => DxfImporter.Import(file, _options));
        }
        catch (Exception ex)
        {
            // A failed import shows its message only if the user has not moved on to another file.
            if (_previewFile == file) _info.Text = ex.Message;
            return;
        }
        // The result is cached even when it arrives too late to be shown, so returning to that
        // file is instant.
        _cache[file] = result;
        // Mezitím mohl být vybrán jiný soubor – starý výsledek už nikoho nezajímá.
        if (!string.Equals(_previewFile, file, StringComparison.OrdinalIgnoreCase)) return;

        var parts = result.Parts;
        if (parts.Count == 0)
        {
            // With no parts, the first error from the import is shown; without one, the generic
            // message about no closed outline is shown.
            var error = result.AllIssues.FirstOrDefault(i => i.Severity == ImportSeverity.Error)?.Message;
            _info.Text = Path.GetFileName(file) + "\n" + (error ?? L.T("Soubor neobsahuje žádný uzavřený obrys dílu."));
            return;
        }

        // The summary gives the part count, the width and height of the part with the largest
        // area, the drawing units and, when present, the error and warning counts.
        var biggest = parts.MaxBy(p => p.Geometry.AreaMm2)!;
        var errors = result.AllIssues.Count(i => i.Severity == ImportSeverity.Error);
        var warnings = result.AllIssues.Count(i => i.Severity == ImportSeverity.Warning);
        _info.Text = L.T("{0}\nDílů: {1} · největší {2} × {3} · jednotky {4}",
            Path.GetFileName(file), parts.Count, _units.Format(biggest.Geometry.WidthMm), _units.Format(biggest.Geometry.HeightMm), result.UnitsDescription)
            + (errors + warnings > 0 ? "\n" + L.T("Problémy: chyb {0}, upozornění {1}", errors, warnings) : "");

        // A single part gets one large preview with dimensions. Several parts get small cards with
        // a caption, at most 60 of them; for example, 75 parts show 60 cards and a note about 15
        // more.
        var single = parts.Count == 1;
        foreach (var imported in parts.Take(60))
        {
            // The Part is built only to feed PartPreview.
            var part = Part.Create(imported.Name, imported.Geometry, 1, 0xFF4A90D9);
            var card = new StackPanel { Margin = new Thickness(4), Width = single ? 600 : 190 };
            card.Children.Add(new PartPreview { Part = part, ShowDimensions = single, Units = _units, Height = single ? 420 : 150, ToolTip = imported.Name });
            if (!single)
            {
                card.Children.Add(new TextBlock
                {
                    Text = $"{imported.Name}\n{_units.FormatValue(imported.Geometry.WidthMm)} × {_units.Format(imported.Geometry.HeightMm)}",
                    FontSize = 12, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            _previews.Children.Add(card);
        }
        if (parts.Count > 60)
        {
            _previews.Children.Add(new TextBlock { Text = L.T("… a další díly ({0})", parts.Count - 60), Margin = new Thickness(8) });
        }
    }

    /// <summary>Vybrat úplně všechny výkresy v aktuální složce (skryté podsložky se nechytají),
    /// a když už vybrány jsou, výběr zrušit.</summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the selection: when every listed file is already selected it is cleared,
        // otherwise all files are selected. Folders are never added.
        var files = _list.Items.OfType<Entry>().Where(x => !x.IsFolder).ToList();
        bool all = files.Count > 0 && files.All(x => _list.SelectedItems.Contains(x));
        _list.SelectedItems.Clear();
        if (!all)
        {
            foreach (var f in files) _list.SelectedItems.Add(f);
        }
    }

    private void UpButton_Click(object sender, RoutedEventArgs e) => GoUp();

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = L.T("Složka s výkresy"),
            InitialDirectory = Directory.Exists(_folder.Text) ? _folder.Text : ""
        };
        if (dialog.ShowDialog(this) == true)
        {
            Load(dialog.FolderName);
        }
    }

    private void BrowseFiles(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = DrawingFiles.OpenFilter,
            Multiselect = true,
            CheckFileExists = true,
            InitialDirectory = Directory.Exists(_folder.Text) ? _folder.Text : ""
        };
        // Files picked this way bypass the list; Folder is taken from the directory of the first
        // chosen file.
        if (dialog.ShowDialog(this) != true) return;
        Files = dialog.FileNames;
        Folder = Path.GetDirectoryName(dialog.FileNames[0])!;
        DialogResult = true;
    }

    private void Accept()
    {
        var picked = _list.SelectedItems.OfType<Entry>().Where(x => !x.IsFolder).Select(x => x.Path).ToList();
        // With no file selected, accepting does nothing and the dialog stays open.
        if (picked.Count == 0) return;
        Files = picked;
        Folder = _folder.Text;
        DialogResult = true;
    }

    private void ShowStart(string start)
    {
        Load(start);
        _list.Focus();
    }

    private void File_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Load(_folder.Text);
        e.Handled = true;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Load(_folder.Text);

    private void Ok_Click(object sender, RoutedEventArgs e) => Accept();

    // --- Pás míst ---

    private void Place_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement maps the clicked element to its list item, so clicks on empty space
        // in the strip do nothing.
        if (ItemsControl.ContainerFromElement(_places, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: Place place })
        {
            Open(place);
        }
    }

    private void Place_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (_places.SelectedItem is Place place)
        {
            Open(place);
            e.Handled = true;
        }
    }

    // --- Seznam ---

    private void File_SelectionChanged(object sender, SelectionChangedEventArgs e) => OnSelection(e);

    private void File_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only folder entries react to a double-click; double-clicking a file leaves it to the
        // normal selection.
        if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: Entry entry } && entry.IsFolder)
        {
            Load(entry.Path);
            e.Handled = true;
        }
    }

    private void File_KeyDown_Folder(object sender, KeyEventArgs e)
    {
        // Enter opens the focused entry only when it is a folder or drive.
        if (e.Key == Key.Enter
            && Keyboard.FocusedElement is ListBoxItem { DataContext: Entry entry } && entry.IsFolder)
        {
            Load(entry.Path);
            e.Handled = true;
        }
        // Backspace always goes up a level while the list has the keyboard.
        if (e.Key == Key.Back)
        {
            GoUp();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Psaním se skáče na položku, jejíž název tak začíná; písmena napsaná rychle
    /// za sebou se skládají.
    /// </summary>
    private void List_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Control characters are left to the list.
        if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        // Mezera je mezi slovy dost běžná – tedy písmeno.
        if (e.Text == " " && (DateTime.UtcNow - _typedAt).TotalMilliseconds > TypingGap) return;
        if (JumpTo(e.Text)) e.Handled = true;
    }

    #region Hledání psaním

    /// <summary>Odmlka v milisekundách, po které se psaný text začíná znovu.</summary>
    private const int TypingGap = 900;

    private string _typed = "";
    private DateTime _typedAt;

    /// <summary>U složek se před porovnáním vynechá ikona před názvem.</summary>
    private static string SearchName(Entry entry)
    {
        // Folder and drive texts begin with an icon and a space, for example "📁 Drawings" becomes
        // "Drawings". The icon takes two characters, so the space falls within the first four.
        // File texts are compared whole.
        var name = entry.Text;
        if (!entry.IsFolder) return name;
        var space = name.IndexOf(' ');
        if (space is >= 0 and <= 3) name = name[(space + 1)..];
        return name;
    }

    /// <summary>
    /// Skočí na první položku, jejíž název začíná napsaným textem.
    /// </summary>
    private bool JumpTo(string text)
    {
        var now = DateTime.UtcNow;
        // Keys within the gap are appended; after a pause the search starts over with the new
        // text.
        _typed = now - _typedAt > TimeSpan.FromMilliseconds(TypingGap) ? text : _typed + text;
        _typedAt = now;

        var entries = _list.Items.OfType<Entry>().ToList();
        if (entries.Count == 0) return false;
        // The search starts from the focused item; with none focused, start is -1.
        var start = Keyboard.FocusedElement is ListBoxItem { DataContext: Entry item } ? entries.IndexOf(item) : -1;
        // Opakované stejné písmeno hledá jen podle něj a přechází na další položku.
        var needle = _typed.Length > 1 && _typed.All(c => char.ToUpperInvariant(c) == char.ToUpperInvariant(_typed[0]))
            ? _typed[..1]
            : _typed;
        // Jedno písmeno hledá od další položky, delší text od té aktuální.
        var first = needle.Length == 1 ? start + 1 : Math.Max(start, 0);
        // Bez ohledu na velikost písmen a diakritiku.
        var comparison = CultureInfo.CurrentCulture.CompareInfo;

        for (var i = 0; i < entries.Count; ++i)
        {
            // The modulo wraps the search past the end, so every entry is checked once.
            var entry = entries[(i + first) % entries.Count];
            if (comparison.IsPrefix(SearchName(entry), needle, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace))
            {
                // Scrolling and updating the layout first make sure the item's container exists
                // before it is focused.
                _list.ScrollIntoView(entry);
                _list.UpdateLayout();
                if (_list.ItemContainerGenerator.ContainerFromItem(entry) is ListBoxItem container)
                {
                    container.Focus();
                }
                // Returns true once a match is found, even if no container could be focused, so
                // the key is marked as handled.
                return true;
            }
        }
        return false;
    }
    #endregion

    /// <summary>
    /// One list row: a file, a subfolder or, in the drives view, a drive, with drives marked as
    /// folders. ToString supplies the shown text.
    /// </summary>
    private sealed record Entry(string Path, bool IsFolder, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// A place in the left strip; an empty Path means This computer.
    /// </summary>
    private sealed record Place(string Path, string Text)
    {
        public override string ToString() => Text;
    }
}
