/*
 * Builds the sketch window's top toolbar: a WrapPanel of titled button groups, while the drawing
 * tools go into the separate _drawBar panel. A local `group` variable names the panel that
 * receives the next button. AddGroupHeading replaces it with a new panel, and the build points it
 * at _drawBar for the drawing tools before restoring the file group. Buttons come in three kinds:
 * tool toggles that select a SketchTool and may open its options, action buttons that close the
 * flyout and run a command, and menu toggles that open or close the one shared _flyout. The flyout
 * is remembered with its owning button in _flyoutOwner, and it is added to the bar last.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelmeTix.Editor.Sketching;
using SketchToolDef = PelmeTix.Editor.Sketching.SketchTool;
using Tool3D = PelmeTix.App.Part3DView.Tool3D;

namespace PelmeTix.App;

public sealed partial class SketchWindow
{
    // Horní panel: skupiny s nadpisem (soubor, výběr, kóty, pohled, mřížka, nastavení);
    // kreslicí nástroje jdou do samostatného panelu _drawBar.
    UIElement BuildToolbar()
    {
        // Outer panel holding every heading group; it wraps onto further rows when the window is
        // too narrow.
        var bar = new WrapPanel { Margin = new Thickness(8, 4, 8, 2) };
        // Starts as null, so calling any Add* helper before AddGroupHeading (or before group is
        // assigned) would throw on group.Children.
        WrapPanel group = null;

        // Each heading becomes a StackPanel with the buttons above and the muted title below; the
        // new inner WrapPanel becomes the target for every following Add* call.
        void AddGroupHeading(string title)
        {
            group = new WrapPanel();
            bar.Children.Add(new StackPanel { Margin = new Thickness(4, 0, 4, 0), Children =
            {
                group,
                Theme.Muted(new TextBlock { Text = title, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center })
            } });
        }
        // These local helpers capture the variable `group` itself, not its value at this point, so
        // each call adds to whichever panel `group` refers to at that moment; that is why
        // reassigning it below redirects them.
        void AddTool(SketchToolDef tool, string icon, string name, string tip) => group.Children.Add(ToolButton(tool, icon, name, tip));
        void AddAction(string icon, string name, string tip, Action action) => group.Children.Add(ActionButton(icon, name, tip, action));
        void AddMenu(string icon, string name, string tip, Func<UIElement> content) => group.Children.Add(MenuButton(icon, name, tip, content));
        void AddTool3D(Tool3D tool, string icon, string name, string tip) => group.Children.Add(Tool3DButton(tool, icon, name, tip));

        // --- Soubor ---
        AddGroupHeading(L.T("Soubor"));
        AddMenu("M5 3h11l3 3v15H5zM8 3v5h7V3M8 21v-6h8v6",
            L.T("Výkres"), L.T("Uložit a otevřít DXF, vložit DXF / SVG, nový výkres"), FileOptions);
        AddAction("M9 14 4 9l5-5M4 9h11a5 5 0 0 1 0 10h-4", L.T("Zpět"), L.T("Zpět (Ctrl+Z)"), () => _editor.Undo());
        AddAction("M15 14l5-5-5-5M20 9H9a5 5 0 0 0 0 10h4", L.T("Znovu"), L.T("Znovu (Ctrl+Y)"), () => _editor.Redo());
        AddAction("M3 8V3h5M21 8V3h-5M3 16v5h5M21 16v5h-5M7.5 8.5h9v7h-9z", L.T("Celý výkres"), L.T("Zobrazit celý výkres (Home)"), () => _canvas.ZoomExtents());
        // Kept so the build can return to this panel after the drawing tools have been routed into
        // _drawBar.
        var fileGroup = group;

        // --- Kreslení (vlastní panel) ---
        group = _drawBar;
        // Select is the first item in the drawing panel, above the separator, apart from the
        // creation tools.
        AddTool(SketchToolDef.Select, "M6 3l12 9-5.5 1 3 6.5-2.5 1.2-3-6.6L6 17.5z",
            L.T("Výběr (V)"), L.T("Vybrat čáru, kótu, text nebo značku vazby – tažením oknem, Shift přidá; tažení koncového bodu / středu mění tvar s vazbami; tažením vybraného posun (Ctrl = kopie); Delete smaže. Ve 3D: klik do tvaru a tažení šipky = vytáhnout."));
        // A thin horizontal rule in the vertical drawing panel. SetResourceReference is a dynamic
        // lookup, so the colour follows later changes to the "SN.Border" resource, such as a theme
        // switch.
        var separator = new Border { Height = 1, Width = 36, Margin = new Thickness(2, 5, 2, 5) };
        separator.SetResourceReference(Border.BackgroundProperty, "SN.Border");
        // The separator is added straight to _drawBar rather than through a helper, so the size
        // loop further down skips it because it is not a ButtonBase.
        _drawBar.Children.Add(separator);
        // Kreslení – 2D
        AddTool(SketchTool.Line, "M6 18 18 6M3.5 16.5h5v5h-5zM15.5 2.5h5v5h-5z",
            L.T("Úsečka"), L.T("Úsečky v řetězu – body kliknutím nebo číslem (x,y · @dx,dy · @délka<úhel · délka); A = navazující oblouk, L = zpět na úsečku; U uzavře"));
        AddTool(SketchTool.Arc, "M4 18a8 8 0 0 1 16 0M2.5 16.5h3v3h-3zM18.5 16.5h3v3h-3z",
            L.T("Oblouk"), L.T("Oblouk třemi body: začátek, bod na oblouku, konec"));
        AddTool(SketchTool.Rectangle, "M4 6h16v12H4z",
            L.T("Obdélník"), L.T("Dva protější rohy, nebo roh a rozměr šířka,výška; R5 = zaoblené rohy"));
        AddTool(SketchTool.Circle, "M12 4a8 8 0 1 1 0 16a8 8 0 1 1 0-16zM11 12h2M12 11v2",
            L.T("Kruh"), L.T("Střed a poloměr (D50 = průměr 50)"));
        AddTool(SketchTool.Slot, "M8 8h8a4 4 0 0 1 0 8H8a4 4 0 0 1 0-8z",
            L.T("Drážka"), L.T("Drážka (ovál): středy obou konců (W10 = šířka 10)"));
        AddTool(SketchTool.Polygon, "M12 3l7.8 4.5v9L12 21l-7.8-4.5v-9z",
            L.T("Mnohoúhelník"), L.T("Pravidelný mnohoúhelník: střed a vrchol (N8 = 8 stran)"));
        AddTool(SketchTool.Ellipse, "M12 6c5 0 9 2.7 9 6s-4 6-9 6-9-2.7-9-6 4-6 9-6z",
            L.T("Elipsa"), L.T("Elipsa: střed a roh opsaného obdélníku, nebo poloosy a,b"));
        AddTool(SketchTool.Star, "M12 3l2.6 5.6 6.1.7-4.5 4.2 1.2 6L12 16.6 6.6 19.5l1.2-6L3.3 9.3l6.1-.7z",
            L.T("Hvězda"), L.T("Hvězda: střed a vnější cíp (N5 = 5 cípů)"));
        AddTool(SketchTool.Text, "M5 7V4h14v3M12 4v16M9 20h6",
            L.T("Text"), L.T("Text gravírování – napište text, Enter, pak klikněte na místo (H5 = výška 5 mm)"));
        AddTool(SketchTool.Perforation, "M3 21l4-4M10 14l4-4M17 7l4-4",
            L.T("Perforace (ohyb)"), L.T("Přerušovaná řezaná čára pro ruční ohyb plechu: čárky se vyřežou naskrz, mezery (můstky) drží díl pohromadě – po vypálení jde plech ohnout v ruce"));
        // Standardní tvary se vloží i s kótami.
        AddAction("M4 4h9v6h7v10H4zM9 14.5a2 2 0 1 1 0 .1",
            L.T("Standardní tvar…"), L.T("Vložit přírubu, trojúhelník, prstenec, profil L/U… i s kótami – dál jde upravovat"),
            InsertStandardShape);
        // Second rule, between the shape-creating tools and the tools that modify existing
        // geometry.
        var separatorEdit = new Border { Height = 1, Width = 36, Margin = new Thickness(2, 5, 2, 5) };
        separatorEdit.SetResourceReference(Border.BackgroundProperty, "SN.Border");
        _drawBar.Children.Add(separatorEdit);

        // Kreslení – modifikace
        AddTool(SketchTool.Fillet, "M5 20v-7a8 8 0 0 1 8-8h7",
            L.T("Zaoblení"), L.T("Zaoblit roh mezi dvěma úsečkami – klik na roh (poloměr číslem)"));
        AddTool(SketchTool.Chamfer, "M5 20v-9l6-6h9",
            L.T("Sražení"), L.T("Srazit roh mezi dvěma úsečkami – klik na roh (velikost číslem)"));
        AddTool(SketchTool.Trim, "M6 3.5a2.5 2.5 0 1 1 0 5a2.5 2.5 0 1 1 0-5zM6 15.5a2.5 2.5 0 1 1 0 5a2.5 2.5 0 1 1 0-5zM8.2 7.4 20 16M8.2 16.6 20 8",
            L.T("Oříznout"), L.T("Odstřihnout úsek čáry mezi průsečíky – klik na úsek"));
        AddTool(SketchTool.TrimCorner, "M4 8h10v12M17.5 8H20M14 4.5V3",
            L.T("Oříznout roh"), L.T("Dvě úsečky se zkrátí / prodlouží do společného rohu – klik na části, které zůstanou"));
        AddTool(SketchTool.Extend, "M3 12h11M11 9l3 3-3 3M19 4v16",
            L.T("Prodloužit"), L.T("Prodloužit úsečku k nejbližší čáře – klik u konce úsečky"));
        AddTool(SketchTool.Split, "M3 12h6M15 12h6M10 17l4-10",
            L.T("Rozdělit"), L.T("Rozdělit úsečku, oblouk nebo kruh v místě kliknutí"));
        AddTool(SketchTool.Stretch, "M3 8h7v8H3zM13 12h8M18 9l3 3-3 3",
            L.T("Protáhnout"), L.T("Okno přes body, které se posunou; napojené čáry se protáhnou (vazby platí)"));
        // Offset, wand and the boolean operations are menu toggles, not editor tools: clicking one
        // opens a flyout of options and leaves the current tool unchanged.
        AddMenu("M8 8h8v8H8zM4 4h16v16H4z",
            L.T("Offset"), L.T("Ekvidistanta vybraných uzavřených tvarů ven / dovnitř"),
            OffsetOptions);
        AddMenu("M4 20L15 9M13 7l4 4M18 3v4M16 5h4M8 3v2M7 4h2M20 12v2M19 13h2",
            L.T("Kouzelná hůlka"), L.T("Kostrbatý tvar překreslí co nejmenším počtem úseček a oblouků (bez výběru celý výkres)"),
            WandOptions);
        AddMenu("M9 6a6 6 0 1 1 0 12a6 6 0 1 1 0-12zM15 6a6 6 0 1 1 0 12a6 6 0 1 1 0-12z",
            L.T("Sloučit / odečíst"), L.T("Sloučit, odečíst nebo průnik vybraných uzavřených tvarů"),
            BooleanOptions);

        // Kreslení – 3D (oddělovač a tlačítka jsou skryté, dokud není zapnutý 3D pohled).
        _sep3d = new Border { Height = 1, Width = 36, Margin = new Thickness(2, 5, 2, 5), Visibility = Visibility.Collapsed };
        // Kept as a field, unlike the other separators, so its Visibility can be changed after the
        // build along with the 3D buttons.
        _sep3d.SetResourceReference(Border.BackgroundProperty, "SN.Border");
        _drawBar.Children.Add(_sep3d);
        // 3D tool buttons come from Tool3DButton and are stored by Tool3D rather than SketchTool,
        // so they take no part in the 2D tool registry kept by ToolButton.
        AddTool3D(Tool3D.Extrude, "M4 15l8 4 8-4M4 15l8-4 8 4M12 11V3M9 6l3-3 3 3",
            L.T("Vytáhnout (E)"), L.T("Klik dovnitř nakresleného tvaru a tažení šipky nahoru = těleso, dolů = vyříznutí; Ctrl + kolečko mění výšku, samotné kolečko přibližuje"));
        AddTool3D(Tool3D.EdgeRound, "M4 20V10a6 6 0 0 1 6-6h10M4 20h16V4",
            L.T("Zaoblit hranu tělesa"), L.T("Klik na horní hranu tělesa – zaoblí se; poloměr v bublině (Enter)"));
        AddTool3D(Tool3D.EdgeChamfer, "M4 20V9l5-5h11M4 20h16V4",
            L.T("Srazit hranu tělesa"), L.T("Klik na horní hranu tělesa – srazí se; velikost v bublině (Enter)"));
        AddTool3D(Tool3D.Shell, "M3 8l9-4 9 4v9l-9 4-9-4zM7 10l5 2 5-2v6l-5 2-5-2z",
            L.T("Skořepina (H)"), L.T("Klik na horní plochu tělesa – vydlabe se, zůstane stěna; tloušťka v bublině (Enter)"));
        AddTool3D(Tool3D.MoveBody, "M12 2v20M2 12h20M12 2l-3 3M12 2l3 3M12 22l-3-3M12 22l3-3M2 12l3-3M2 12l3 3M22 12l-3-3M22 12l-3 3",
            L.T("Přesunout těleso (M)"), L.T("Táhnout těleso po rovině; se Shiftem otáčet kolem středu"));
        AddTool3D(Tool3D.Face, "M3 17l9 4 9-4-9-4zM12 13l6-9 2 1-6 9",
            L.T("Kreslit na plošku"), L.T("Klik na horní plochu plechu nebo tělesa – nová vrstva, do které kreslíte"));
        AddTool3D(Tool3D.Flange, "M4 20h10l6-6V4",
            L.T("Příruba"), L.T("Chytit hranu plechu a táhnout ven – vznikne příruba s ohybem"));
        AddTool3D(Tool3D.Hem, "M4 20h12a4 4 0 0 0 0-8H8",
            L.T("Lem"), L.T("Chytit hranu plechu a táhnout ven – okraj se přehne o 180° (lem); číslo je délka přehnutí"));
        AddTool3D(Tool3D.Measure, "M3 16 16 3l5 5L8 21zM7 12l2 2M10 9l2 2M13 6l2 2",
            L.T("Kóta (2 body)"), L.T("Klik na dva body ve 3D (přichytí se k rohu) = kóta. Rohy plechu / tělesa = kóta náčrtu (přepsáním se změní tvar i 2D), jinak 3D kóta vzdálenosti (klik na číslo ji smaže)."));
        AddTool3D(Tool3D.Offset, "M4 4h16v16H4zM8 8h8v8H8z",
            L.T("Odsazení (F)"), L.T("Klik na plochu tělesa nebo plechu – obrys se odsadí dovnitř (záporné číslo) nebo ven; vzniklý tvar jde vytáhnout"));
        AddTool3D(Tool3D.Tape, "M3 17h18M3 13h18M6 13v4M10 13v2M14 13v4M18 13v2M3 7h18",
            L.T("Pásmo – vodicí čára (T)"), L.T("Klik na plochu u hrany = vodicí čára rovnoběžně s hranou; vzdálenost v bublině (Enter). Kreslení se na ni přichytává."));
        AddTool3D(Tool3D.Split, "M3 5h8v14H3zM13 5h8v14h-8zM12 2v20",
            L.T("Rozdělit těleso"), L.T("Klik na horní plochu tělesa a druhý klik = čára řezu; těleso se rozdělí na dvě (Shift = vodorovně / svisle)"));
        // Hotová tělesa zadaná rozměry se volí v bublině.
        _primButton = IconToggle("M12 3l8 4.5v9L12 21l-8-4.5v-9L12 3zM4 7.5l8 4.5 8-4.5M12 12v9",
            L.T("Tělesa…"), L.T("Hotová tělesa zadaná rozměry: kvádr, válec, kužel, komolý kužel, jehlan"));
        // Collapsed like _sep3d. Its click handler calls ShowPrimitiveMenu directly instead of
        // going through MenuButton, so the second-click-closes check that MenuButton adds does not
        // apply here.
        _primButton.Visibility = Visibility.Collapsed;
        _primButton.Click += (_, _) => ShowPrimitiveMenu(_primButton);
        _drawBar.Children.Add(_primButton);

        // Tlačítka v kreslicím panelu mají jednotnou velikost.
        foreach (var element in _drawBar.Children.OfType<FrameworkElement>())
            if (element is ButtonBase)
            {
                // Only ButtonBase children are resized, which covers tool toggles, menu toggles,
                // the standard-shape action button and the solids button, but not the Border
                // separators. For example, the 39×40 set by ActionButton becomes 38 wide and 34
                // high inside the drawing panel; buttons in the heading groups keep their own
                // sizes.
                element.Height = 34;
                element.Width = 38;
            }
        // Restores the file group as the target; the next AddGroupHeading replaces it with a fresh
        // panel.
        group = fileGroup;

        // Úpravy výběru
        AddGroupHeading(L.T("Výběr"));
        // Action buttons run at once and close any open flyout first, so Delete never leaves an
        // options panel open over a selection that no longer exists.
        AddAction("M4 7h16M9 7V4.5h6V7M6.5 7l1 13h9l1-13M10.5 11v5.5M13.5 11v5.5",
            L.T("Smazat"), L.T("Smazat vybrané (Delete)"), () => _editor.DeleteSelection());
        AddMenu("M12 3v18M3 12h18M9 6l3-3 3 3M9 18l3 3 3-3M6 9l-3 3 3 3M18 9l3 3-3 3",
            L.T("Posunout / kopírovat"), L.T("Posunout výběr o X, Y, nebo kopie výběru"), MoveOptions);
        AddMenu("M20 11a8 8 0 1 0-2.3 5.7M20 4v7h-7", L.T("Otočit"), L.T("Otočit výběr kolem jeho středu"), RotateOptions);
        AddMenu("M12 3v18M9 7 4 17h5zM15 7l5 10h-5z", L.T("Zrcadlit"), L.T("Zrcadlit výběr vlevo ↔ vpravo, nahoru ↕ dolů nebo podle úsečky"), MirrorOptions);
        AddMenu("M4 12h8v8H4zM12 12l8-8M14 4h6v6", L.T("Měřítko"), L.T("Zvětšit / zmenšit výběr kolem jeho středu"), ScaleOptions);
        AddMenu("M4 4h5v5H4zM15 4h5v5h-5zM4 15h5v5H4zM15 15h5v5h-5z",
            L.T("Pole"), L.T("Kopie výběru v řadách a sloupcích nebo dokola (otvory příruby)"), ArrayOptions);
        AddMenu("M4 3v18M8 7h12M8 12h7M8 17h10", L.T("Zarovnat"), L.T("Zarovnat vybrané tvary"), AlignOptions);

        // Kóty a vazby
        AddGroupHeading(L.T("Kóty a vazby"));
        // SmartDimension goes into the heading group, not _drawBar, so the uniform 38×34 sizing
        // above does not reach it.
        AddTool(SketchTool.SmartDimension, "M4 13v7M20 13v7M4 16.5h16M7.5 14.5 4 16.5l3.5 2M16.5 14.5l3.5 2-3.5 2M8 4h8v6H8z",
            L.T("Inteligentní kóta"), L.T("Úsečka = délka, kruh = průměr, oblouk = poloměr, dvě úsečky = úhel, dva body = vzdálenost; kóta řídí tvar"));
        AddAction("M4 13v7M20 13v7M4 16.5h16M7.5 14.5 4 16.5l3.5 2M16.5 14.5l3.5 2-3.5 2M12 3v7M8.5 6.5h7",
            L.T("Automatické kóty"), L.T("Doplní celkovou šířku a výšku (u kruhového obrysu průměr), průměry a polohu otvorů – hned je můžete přepsat"), AutoDimensions);
        AddTool(SketchTool.DimensionOrdinate, "M4 4v16h16M8 20v-3M12 20v-3M16 20v-3M4 16h3M4 12h3M4 8h3",
            L.T("Souřadnicová"), L.T("Souřadnicová kóta: počátek, pak body – text nad / pod bodem = X, vedle = Y"));
        AddTool(SketchTool.Measure, "M3 16 16 3l5 5L8 21zM7 12l2 2M10 9l2 2M13 6l2 2",
            L.T("Měřit"), L.T("Změřit vzdálenost dvou bodů (s přichytáváním)"));
        AddMenu("M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7l-1 1M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1-1",
            L.T("Vazby"), L.T("Geometrické vazby (vodorovně, svisle, tečně, shodně…), asistent vazeb"), RelationOptions);
        // Kept in a field so SetShowRelations can update its checked state when the setting
        // changes from elsewhere.
        _relationsToggle = IconToggle("M3 5h9v8H3zM6 7v4M9 7v4M6 9h3M17 17a2 2 0 1 0 0.1 0M14 20l7-7",
            L.T("Značky vazeb"), L.T("Zobrazit / skrýt značky vazeb na výkrese (H, V, ∥, ⊥, =, tečky Spojit) – vazby platí dál"));
        // Starts in step with the editor flag; the click goes through SetShowRelations so that the
        // canvas is also redrawn.
        _relationsToggle.IsChecked = _editor.ShowRelations;
        _relationsToggle.Click += (_, _) => SetShowRelations(_relationsToggle.IsChecked == true);
        group.Children.Add(_relationsToggle);

        // Pohled – přepínání mezi 2D plátnem a 3D pohledem
        AddGroupHeading(L.T("Pohled"));
        _toggle3d = IconToggle("M12 3l8 4.5v9L12 21l-8-4.5v-9zM12 12l8-4.5M12 12v9M12 12L4 7.5",
            L.T("2D / 3D"), L.T("Přepnout díl mezi 2D plátnem a 3D pohledem (stejný výkres): ve 3D jde kreslit na rovinu plechu, ohýbat přes čárkované čáry, měnit kóty a uložit model do STL nebo JPEG"));
        // Reads IsChecked after the toggle has already flipped itself on click, so Set3D receives
        // the new state.
        _toggle3d.Click += (_, _) => Set3D(_toggle3d.IsChecked == true);
        group.Children.Add(_toggle3d);

        // Mřížka a přichytávání
        AddGroupHeading(L.T("Mřížka"));
        _gridVisible = IconToggle("M4 4h16v16H4zM4 9.3h16M4 14.7h16M9.3 4v16M14.7 4v16",
            L.T("Mřížka"), L.T("Zobrazit / skrýt mřížku na plátně"));
        // The grid starts visible; snapping to the grid starts with whatever default the toggle
        // has.
        _gridVisible.IsChecked = true;
        // These toggles only change how the canvas looks or how it snaps; ApplySnap reads their
        // IsChecked into the snap settings and the canvas grid and redraws.
        _gridVisible.Click += (_, _) => ApplySnap();
        group.Children.Add(_gridVisible);
        // Like the grid toggle, this only feeds ApplySnap, which reads its IsChecked.
        _gridSnapOn = IconToggle("M3 3h18v18H3zM3 12h18M12 3v18M10 12a2 2 0 1 0 4 0a2 2 0 1 0-4 0",
            L.T("Přichytit k mřížce"), L.T("Kurzor se přichytává na body mřížky (velikost mřížky je vedle)"));
        _gridSnapOn.Click += (_, _) => ApplySnap();
        group.Children.Add(_gridSnapOn);
        _objectSnapOn = IconToggle("M5 3v9a7 7 0 0 0 14 0V3h-4v9a3 3 0 0 1-6 0V3z",
            L.T("Přichytit k objektům"), L.T("Kurzor se přichytává ke koncům, středům, průsečíkům a dalším bodům čar (F3)"));
        // Mirrors the existing _snap control both ways. Setting IsChecked from code raises
        // Checked/Unchecked but never Click, so a click here updates _snap, and _snap's handlers
        // set this toggle back without looping.
        _objectSnapOn.IsChecked = _snap.IsChecked == true;
        _objectSnapOn.Click += (_, _) => _snap.IsChecked = _objectSnapOn.IsChecked == true;
        _snap.Checked += (_, _) => _objectSnapOn.IsChecked = true;
        _snap.Unchecked += (_, _) => _objectSnapOn.IsChecked = false;
        group.Children.Add(_objectSnapOn);
        // An arrow steps the value as read back through ReadGridSize, so what gets stored is the
        // value as parsed, not raw text.
        var grid = Spin(_gridSize, dir => SetGridSize(ReadGridSize().size + dir * StepOf(_gridSize)));
        // The tooltip sits on the spin control, not on the "mm" label beneath it.
        grid.ToolTip = Tip(L.T("Velikost mřížky"), L.T("Rozteč mřížky v mm – napište číslo nebo použijte šipky (Shift = po 10, Ctrl = po 0,1)"));
        group.Children.Add(new StackPanel { Margin = new Thickness(6, 8, 2, 0), Children =
        {
            grid,
            Theme.Muted(new TextBlock { Text = "mm", FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center })
        } });
        // Síla mřížky na plátně.
        var strength = new Slider { Minimum = 0, Maximum = 100, Width = 80, Value = SketchCanvas.GridStrength,
            Margin = new Thickness(2, 8, 2, 0), VerticalAlignment = VerticalAlignment.Center };
        // Range 0–100. The initial value is read from SketchCanvas.GridStrength, so the slider
        // opens at the strength the canvas already uses.
        strength.ToolTip = Tip(L.T("Síla mřížky"), L.T("Jak výrazná je mřížka na plátně (0 = skoro nevidět, 100 = výrazná). Mřížka má tři úrovně: každý krok, každý 5. a každý 25."));
        // The canvas reads the strength when it draws the grid, so a change is copied there and
        // redrawn.
        strength.ValueChanged += (_, _) => { SketchCanvas.GridStrength = strength.Value; ApplySnap(); };
        // Label under the slider, matching the layout of the other grouped controls.
        group.Children.Add(new StackPanel { Children =
        {
            strength,
            Theme.Muted(new TextBlock { Text = L.T("síla mřížky"), FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center })
        } });

        // Nastavení (dialog: ortogonální, přichytávání, úhly …)
        AddGroupHeading(L.T("Nastavení"));
        // The settings flyout is built by SettingsOptions each time it opens, as with every menu
        // button.
        AddMenu("M4 6h10M18 6h2M4 12h4M12 12h8M4 18h12M20 18h0M16 4a2 2 0 1 1 0 4a2 2 0 1 1 0-4zM10 10a2 2 0 1 1 0 4a2 2 0 1 1 0-4zM18 16a2 2 0 1 1 0 4a2 2 0 1 1 0-4z",
            L.T("Nastavení kreslení"), L.T("Přichytávání, ortogonálně, mřížka, úhly, vazby automaticky, konstrukční čáry"), SettingsOptions);

        // Vzhled: světlý / tmavý režim
        _themeButton = ActionButton(_dark
            ? "M12 8a4 4 0 1 1 0 8a4 4 0 1 1 0-8zM12 2v2M12 20v2M2 12h2M20 12h2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4"
            : "M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5z",
            L.T("Světlý / tmavý režim"), L.T("Přepnout světlý nebo tmavý vzhled kreslení"),
            () => SetDark(!_dark));
        // The icon path is chosen once from _dark when the button is built; the field keeps the
        // button so it stays reachable after SetDark flips the mode.
        group.Children.Add(_themeButton);

        // The shared options flyout is added as the bar's last child, after every group, so each
        // button's ShowFlyout works with this one instance.
        bar.Children.Add(_flyout);
        return bar;
    }

    /// <summary>
    /// Used both by the toggle's click and by other callers. The null check covers calls made
    /// before BuildToolbar has created the toggle. Setting IsChecked from code does not raise
    /// Click, so this never re-enters itself. InvalidateVisual forces the canvas to redraw with or
    /// without the relation marks.
    /// </summary>
    void SetShowRelations(bool show)
    {
        _editor.ShowRelations = show;
        if (_relationsToggle != null) _relationsToggle.IsChecked = show;
        _canvas.InvalidateVisual();
    }

    // Nástroj kreslení: klik vybere nástroj a otevře jeho volby; druhý klik na aktivní nástroj volby zavře.
    ToggleButton ToolButton(SketchToolDef tool, string icon, string name, string tip)
    {
        // If the tool has an entry in ToolShortcuts, the default tooltip from IconToggle is
        // replaced just below with one whose heading adds the shortcut's Hint in brackets.
        var button = IconToggle(icon, name, tip);
        // If the tool has a shortcut, the tooltip heading also shows its key, taken from the Hint
        // of the ToolShortcuts entry.
        if (ToolShortcuts.TryGetValue(tool, out var shortcut)) button.ToolTip = Tip(name + " (" + shortcut.Hint + ")", tip);
        // When the 3D view is showing with an active 3D tool, that tool is cleared and the 3D
        // buttons are resynced, so only the chosen 2D tool reacts to the next drag.
        button.Click += (_, _) => { if (_view3d is { } v3 && v3.Visibility == Visibility.Visible && v3.CurrentTool3D != Tool3D.None) { v3.SetTool3D(Tool3D.None); SyncTools3D(); }   // 2D nástroj vypne aktivní 3D nástroj, jinak by oba chytali stejný drag
            // Worked out before SetTool changes _editor.Tool. It is true only when this tool was
            // already active and its own flyout is open, so a second click just closes the
            // options. If the tool is active but its flyout is closed, the click reopens the
            // options.
            var wasActivated = _editor.Tool == tool && ReferenceEquals(_flyoutOwner, button) && _flyout.IsOpen;
            // The tool is selected whether the flyout opens or closes; the final branch closes any
            // other button's flyout when this tool has no options to show.
            SetTool(tool);
            if (wasActivated) CloseFlyout();
            else if (ToolOptions(tool) is { } content) ShowFlyout(button, name, content, false);
            else CloseFlyout();
        };
        // Registry of 2D tool buttons keyed by tool; if two buttons were made for the same tool,
        // the later one would replace the earlier entry.
        _toolButtons[tool] = button;
        return button;
    }

    Button ActionButton(string icon, string name, string tip, Action action)
    {
        // A plain Button, not a toggle, so it shows no checked state; the 25-unit icon is drawn by
        // Icons.Image.
        var button = new Button { Content = Icons.Image(icon, 25, false, 2.5), ToolTip = Tip(name, tip), Width = 39, Height = 40,
            Padding = new Thickness(0), MinHeight = 0, Margin = new Thickness(0.5, 1, 0.5, 1) };
        // Dynamic style reference, so the ghost button look follows later changes to the
        // "SN.GhostButton" resource.
        button.SetResourceReference(FrameworkElement.StyleProperty, "SN.GhostButton");
        // Gives assistive technology the short name, since the visible content is only an icon.
        AutomationProperties.SetName(button, name);
        // The flyout is closed before the action runs, so an action that opens its own dialog or
        // flyout starts from a clean state.
        button.Click += (_, _) => { CloseFlyout(); action(); };
        return button;
    }

    // Tlačítko s vysouvacím panelem voleb; druhý klik panel zavře.
    ToggleButton MenuButton(string icon, string name, string tip, Func<UIElement> content)
    {
        // The content factory is called on each opening, so the options panel is rebuilt every
        // time rather than reused.
        var button = IconToggle(icon, name, tip);
        button.Click += (_, _) =>
        {
            // A second click on the button that owns the open flyout closes it and stops there; a
            // click while another button owns the flyout moves the flyout to this button.
            if (ReferenceEquals(_flyoutOwner, button) && _flyout.IsOpen) { CloseFlyout(); return; }
            ShowFlyout(button, name, content(), true);
        };
        return button;
    }
}
