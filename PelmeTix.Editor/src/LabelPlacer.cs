namespace PelmeTix.Editor;

/// <summary>Rozhodne, jak se do části vejde její identifikace.</summary>
public sealed class LabelPlacer
{
    /// <summary>Pod touhle velikostí už nedávejte text, který se stejně nepřečte.</summary>
    public const double MinSize = 8;

    /// <summary>Místa, kam už text byl.</summary>
    private readonly List<(double x1, double y1, double x2, double y2)> _used = [];

    /// <summary>
    /// Najde místo pro plné, jinak pro krátké jméno. Text se zmenšuje po jedné až na <see cref="MinSize"/>.
    /// Vrátí null, když se nevejde žádné.
    /// </summary>
    /// <param name="full">Plné jméno.</param>
    /// <param name="shortText">Krátké jméno bez přípony.</param>
    /// <param name="cx">Vodorovná souřadnice středu části.</param>
    /// <param name="cy">Svislá souřadnice středu části.</param>
    /// <param name="width">Šířka dostupného prostoru.</param>
    /// <param name="height">Výška dostupného prostoru.</param>
    /// <param name="size">Velikost textu v milimetrech.</param>
    /// <param name="measure">Změří text.</param>
    public Label? Place(string full, string shortText, double cx, double cy, double width, double height, double size, Func<string, double, (double w, double h)> measure)
    {
        // The full name is tried at every size first; only when it fits nowhere does the short
        // name get a turn.
        foreach (var text in new[] { full, shortText })
        {
            // Steps down by one but lands exactly on MinSize, e.g. 10.5, 9.5, 8.5, 8; the epsilon
            // keeps 8 from being lost to rounding.
            for (var s = size; s >= MinSize - 1e-9; s = s > MinSize && s - 1 < MinSize ? MinSize : s - 1)
            {
                var (w, h) = measure(text, s);
                // Keeps a 2 mm margin on each side horizontally; too big at this size means try
                // the next smaller one.
                if (w > width - 4 || h > height)
                {
                    continue;
                }

                /*
                    Nejdřív střed, pak řádky na střídačku pod ním i nad ním.
                */
                for (var k = 0; k < 16; k++)
                {
                    // Integer division pairs the rows: k=0,1,2,3,4 gives 0, +1, -1, +2, -2 row
                    // heights, each row being h plus a 1 mm gap.
                    var offset = (k + 1) / 2 * (h + 1) * (k % 2 == 1 ? 1 : -1);
                    // A row whose text would stick out above or below the available height is
                    // skipped, but later rows are still tried.
                    if (Math.Abs(offset) + h / 2 > height / 2)
                    {
                        continue;
                    }

                    var x = cx - w / 2;
                    var y = cy + offset - h / 2;
                    // Rectangles that only touch along an edge do not count as overlapping,
                    // because the comparisons are strict.
                    var taken = _used.Any(r => x < r.x2 && x + w > r.x1 && y < r.y2 && y + h > r.y1);
                    if (taken)
                    {
                        continue;
                    }

                    // The spot is reserved, so later labels from the same placer avoid it; nothing
                    // here ever releases it.
                    _used.Add((x, y, x + w, y + h));
                    return new Label(text, s, x, y);
                }

                // If the text fits by size but every row is taken, a smaller size would not help
                // here, so the search moves to the short name.
                break;
            }
        }

        return null;
    }

    /// <summary>Text na místě.</summary>
    public readonly record struct Label(string Text, double Size, double X, double Y);
}
