using System.Text.RegularExpressions;
using System.Xml.Linq;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

public static partial class SvgImporter
{
    /// <summary>
    /// Projde prvek a jeho potomky: skryté prvky, vynechané vrstvy a prvky, které nekreslí, přeskočí; barvy čáry a výplně
    /// (atributy, styl, třídy z &lt;style&gt;) dědí dětem; ve značkové vrstvě kreslí do značek. Tvary předá kontextu v mm.
    /// </summary>
    /// <param name="render">False pro obsah vložený přes <c>use</c>: přeskočené prvky se pak znovu nepočítají.</param>
    private static void Walk(XElement e, Affine2D m, bool marking, int depth, Context ctx, bool render)
    {
        if (depth > MaxDepth || Hidden(e))
            return;
        string name = e.Name.LocalName;
        if (Skipped.Contains(name))
        {
            if (render) ctx.Ignore(name);
            return;
        }

        var saved = (ctx.Stroke, ctx.Fill, ctx.Marking, ctx.LayerAttr);
        try
        {
            if (Prop(e, "stroke", ctx) is { } stroke) ctx.Stroke = stroke;
            if (Prop(e, "fill", ctx) is { } fill) ctx.Fill = fill;
            // Vrstva Inkscape (nebo Illustratoru s data-name): vynechaná se přeskočí, značková přepne na značky,
            // název „C12" (vrstva LightBurn) určí číslo vrstvy.
            if (IsLayer(e) || name == "g" && Attr(e, "data-name") != null)
            {
                string? layerName = LayerName(e);
                if (ctx.LayerExcluded(layerName)) return;
                if (ctx.IsMarkingName(layerName)) marking = true;
                if (LayerNumber(layerName) is { } number) ctx.LayerAttr = number;
            }
            if (LayerNumber(Attr(e, "layer")) is { } own) ctx.LayerAttr = own;
            ctx.Marking = marking;

            var t = m * ParseTransform(Attr(e, "transform"));
            // Vnořené svg posune počátek na x, y a svůj viewBox roztáhne na width × height.
            if (name == "svg" && depth > 0)
            {
                t = t * Affine2D.Translation(Num(e, "x"), Num(e, "y"));
                if (ParseViewBox(Attr(e, "viewBox")) is { } vb && Num(e, "width") > 0 && Num(e, "height") > 0)
                    t = t * Affine2D.Scale(Num(e, "width") / vb.Width, Num(e, "height") / vb.Height)
                          * Affine2D.Translation(-vb.MinX, -vb.MinY);
            }
            switch (name)
            {
                case "svg" or "g" or "a" or "switch":
                    foreach (var child in e.Elements())
                        Walk(child, t, marking, depth + 1, ctx, render);
                    break;
                case "use":
                    WalkUse(e, t, marking, depth, ctx);
                    break;
                case "path":
                    AddPath(Attr(e, "d"), t, ctx);
                    break;
                case "rect":
                    AddRect(e, t, ctx);
                    break;
                case "circle":
                    AddEllipse(Num(e, "cx"), Num(e, "cy"), Num(e, "r"), Num(e, "r"), t, ctx);
                    break;
                case "ellipse":
                    AddEllipse(Num(e, "cx"), Num(e, "cy"), Num(e, "rx"), Num(e, "ry"), t, ctx);
                    break;
                case "line":
                    AddLine(new Point2D(Num(e, "x1"), Num(e, "y1")), new Point2D(Num(e, "x2"), Num(e, "y2")), t, ctx);
                    break;
                case "polyline" or "polygon":
                    AddPoly(Numbers(Attr(e, "points")), name == "polygon", t, ctx);
                    break;
                case "text":
                    AddText(e, t, ctx);
                    break;
                default:
                    if (render) ctx.Ignore(name);
                    break;
            }
        }
        finally
        {
            (ctx.Stroke, ctx.Fill, ctx.Marking, ctx.LayerAttr) = saved;
        }
    }

    /// <summary>Barva z atributu style, jinak z pravidla třídy, jinak z atributu prvku (CSS pořadí).</summary>
    private static string? Prop(XElement e, string property, Context ctx)
    {
        if (Declaration(Attr(e, "style"), property) is null && Attr(e, "class") is { } classes)
        {
            string? value = null;
            foreach (var c in classes.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                if (ctx.ClassStyles.TryGetValue(c, out var css) && Declaration(css, property) is { } v)
                    value = v;
            if (value != null)
                return value == "inherit" ? null : value.ToLowerInvariant();
        }
        return Paint(e, property);
    }

    /// <summary>Poslední hodnota vlastnosti v seznamu deklarací CSS.</summary>
    private static string? Declaration(string? css, string property)
    {
        string? value = null;
        foreach (var decl in (css ?? "").Split(';'))
        {
            int c = decl.IndexOf(':');
            if (c > 0 && decl[..c].Trim() == property)
                value = decl[(c + 1)..].Trim();
        }
        return value;
    }

    /// <summary>Pravidla <c>.třída { … }</c> ze stylu (složitější selektory se nečtou).</summary>
    private static void AddClassStyles(string css, Dictionary<string, string> classes)
    {
        css = Regex.Replace(css, @"/\*.*?\*/", "", RegexOptions.Singleline);
        foreach (var rule in css.Split('}'))
        {
            int open = rule.IndexOf('{');
            if (open < 0) continue;
            string body = rule[(open + 1)..];
            foreach (var selector in rule[..open].Split(','))
            {
                var sel = selector.Trim();
                if (sel.Length > 1 && sel[0] == '.' && sel.IndexOfAny([' ', '.', ':', '>', '[', '#'], 1) < 0)
                    classes[sel[1..]] = classes.TryGetValue(sel[1..], out var before) ? before + ";" + body : body;
            }
        }
    }

    /// <summary>Číslo vrstvy z názvu „C00"–„C29" (vrstvy LightBurnu), jinak <c>null</c>.</summary>
    private static int? LayerNumber(string? name) =>
        name is { Length: 3 } && (name[0] is 'C' or 'c') && int.TryParse(name.AsSpan(1), out int n)
        && n >= 0 && n < LightBurnPalette.Colors.Count ? n : null;
}
