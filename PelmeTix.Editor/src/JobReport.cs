/*
 * Produces production reports for a nesting layout: per-sheet summaries, per-order and per-part
 * shares of sheet material, machine time and price, and two HTML pages, a full protocol and a
 * price quote. Summarize is the core calculation. It counts pierces, estimates nearest-neighbour
 * travel, turns cut length, travel and pierces into minutes, and adds remnant length, weight,
 * material price and burn cost. OrderSummaries and PartSummaries walk the sheets, take each
 * sheet's totals from Summarize, and split consumed sheet area by part area and split time and
 * cost by each part's own work minutes. The HTML builders only format these results. Speeds,
 * pierce times and prices come from the rate table by material and thickness, and fall back to the
 * uniform settings in JobReportOptions.
 */
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using System.Globalization;
using System.Net;
using System.Text;

namespace PelmeTix.Editor;

/// <summary>
/// Výrobní protokol rozpracovaného nestingu: kusovník, spotřeba plechu
/// a odhad doby řezání podle jednoduchého časového modelu – řez po délce
/// řezu, přejezdy mezi kusy a propal na každé kontuře. Rychlost, propal
/// a přejezdy jsou parametry, výchozí hodnoty nejsou ověřeny na stroji.
/// Čas je odhad pro plánování výroby, ne program stroje.
/// </summary>
public static class JobReport
{
    /// <summary>
    /// Shrnutí jednoho plechu: využití, délka řezu a odhad času.
    /// </summary>
    public static SheetJobSummary Summarize(
        ProjectState state, int sheetIndex, LayoutMetrics metrics, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(options);

        // The same sheetIndex selects from both state.Layout.Sheets and metrics.Sheets, so the
        // metrics must come from this same layout. The stock lookup below may yield null, and
        // every later step handles that.
        var sheet = state.Layout.Sheets[sheetIndex];
        var stock = state.FindSheetStock(sheet.SheetStockId);
        var item = metrics.Sheets[sheetIndex];

        // Propal pro každou konturu kusu: obrys, díry a řezné čáry.
        int pierces = 0;
        var centers = new List<Point2D>();
        foreach (var placement in sheet.Placements)
        {
            // A placement whose part cannot be found adds no pierces and no travel point.
            var part = state.FindPart(placement.PartId);
            if (part == null)
            {
                continue;
            }
            // Each contour is pierced once: the outline, every hole and every cut line. For
            // example, a part with 3 holes and 1 cut line adds 5 pierces for each placed piece.
            pierces += 1 + part.Geometry.Holes.Count + part.Geometry.CutLines.Count;
            var b = ProjectOperations.BoundsOf(part, placement);
            // The centre of the placed piece's bounding box serves as its waypoint for the travel
            // estimate.
            centers.Add(new Point2D((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2));
        }

        double travel = Travel(centers); // hrubá heuristika, ne optimální trasa
        // The result is in minutes: cut mm divided by cut speed, plus travel mm divided by rapid
        // speed, plus pierces times seconds divided by 60. Math.Max floors both speeds at 1
        // mm/min, so a zero or negative setting cannot divide by zero. Example: 12,000 mm at 3,000
        // mm/min is 4 min, 6,000 mm of travel at 12,000 mm/min is 0.5 min, and 20 pierces at 1.5 s
        // are 0.5 min, giving 5 min in total.
        double cutting = item.CutLengthMm / Math.Max(1.0, CutSpeedOf(stock, options))
                       + travel / Math.Max(1.0, options.RapidSpeedMmPerMin)
                       + pierces * PierceSecondsOf(stock, options) / 60.0;
        TimeSpan time = TimeSpan.FromMinutes(cutting);

        // Zbytek plechu za využitou délkou, pokud je dost dlouhý.
        double? remnant = null;
        // A remnant is reported only when the stock is known and the used extent along the gravity
        // axis can be measured. Otherwise RemnantMm stays null and the reports show a dash.
        if (stock is not null)
        {
            var gravity = SheetGeometry.SheetGravity(state, sheet, options.Gravity);
            var extent = SheetGeometry.UsedExtent(state, sheet, gravity);
            // With horizontal gravity the parts are packed along the width, so the free length is
            // measured along the width; otherwise it is measured along the height.
            double available = gravity.IsHorizontal() ? stock.WidthMm : stock.HeightMm;
            if (extent.HasValue)
            {
                // Example: a 3,000 mm long sheet with 2,100 mm used and a 10 mm gap leaves 890 mm.
                // That length is kept only if it reaches MinRemnantLengthMm.
                double unused = available - extent.Value - options.RemnantGapMm;
                if (unused >= options.MinRemnantLengthMm)
                {
                    remnant = unused;
                }
            }
        }

        // This size text is used only to compare against the stock name. When stock is null the
        // nullable values format as empty, but the name then becomes "?" anyway.
        string size = FormattableString.Invariant($"{stock?.WidthMm:0.##} × {stock?.HeightMm:0.##}");
        // The stock name is left out when it differs from the size only by spaces, which avoids
        // output such as "1500 × 3000 – 1500 × 3000 mm". The comparison is ordinal, so it is
        // case-sensitive.
        string name = stock is null ? "?"
            : (stock.Name.Replace(" ", "", StringComparison.Ordinal)
               == size.Replace(" ", "", StringComparison.Ordinal) ? "" : stock.Name + " – ")
              + FormattableString.Invariant(
                  $"{stock.WidthMm:0.##} × {stock.HeightMm:0.##} mm, {stock.Material} {stock.ThicknessMm:0.##} mm")
              + (stock.IsRemnant ? " " + L.T("(zbytek)") : "");

        // The material figures follow a chain: consumed area gives weight, and weight gives
        // material price. The burn cost, by contrast, comes from the estimated time and the
        // stock's hourly rate.
        double consumedArea = ConsumedArea(state, sheet, stock, options);
        double materialKg = MaterialKg(stock, consumedArea, options);
        return new SheetJobSummary(
            sheetIndex + 1,
            name,
            item.PartCount,
            item.Utilization,
            item.CutLengthMm,
            pierces,
            travel,
            time,
            remnant)
        {
            MaterialKg = materialKg,
            MaterialPrice = MaterialPriceOf(stock, materialKg, options),
            Cost = CostOf(time, stock, options)
        };
    }

    /// <summary>
    /// Výrobní zakázky: díly sdílejí zakázku v poli <see cref="Part.Order"/>.
    /// U každé se sčítá počet druhů dílů, požadované množství, počet skutečně
    /// umístěných kusů, plocha a délka řezu jejich geometrie.
    ///
    /// <para>
    /// Spotřeba plechu je plocha PLECHU, ne součet ploch dílů: na každém plechu se
    /// spočítá plocha bez odříznutého zbytku a rozdělí se mezi zakázky podle podílu
    /// ploch jejich dílů. Čas a cena pálení plechu se rozdělují podle času řezu
    /// a propalů dílů jednotlivých zakázek.
    /// </para>
    /// </summary>
    public static IReadOnlyList<OrderSummary> OrderSummaries(ProjectState state, JobReportOptions? options = null)
    {
        // Options get their defaults before state is checked. Metrics are computed once here and
        // passed to every Summarize call inside the loop.
        options ??= new JobReportOptions();
        ArgumentNullException.ThrowIfNull(state);
        var metrics = LayoutAnalysis.ComputeMetrics(state);

        // Klíč je trimnutý název, aby mezera na konci ("Jména  " ≠ "Jména")
        // nevytvořila dvě zakázky, z nichž jedna umístěné kusy vůbec neuvidí.
        var totals = new Dictionary<string, (int n, int pieces, int placed,
            double area, double sheetShare, double cutMm, double minutes,
            double materialKg, double materialPrice, double cost,
            SortedSet<int> sheets)>(StringComparer.OrdinalIgnoreCase);
        // Parts are grouped by trimmed order name, ignoring case. Each group's count is the number
        // of part kinds, and the quantity sum is the required number of pieces. Placed pieces,
        // area and shares start at zero and are filled in from the sheets.
        foreach (var group in state.Parts.GroupBy(p => p.Order.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            totals[group.Key] = (group.Count(), group.Sum(p => p.Quantity), 0, 0, 0, 0, 0, 0, 0, 0, new());
        }

        // Samotné využití plechu NENÍ aditivní: každá zakázka nese podíl plechu
        // podle plochy svých dílů na něm.
        for (int i = 0; i < state.Layout.Sheets.Count; i++)
        {
            var sheet = state.Layout.Sheets[i];
            var stock = state.FindSheetStock(sheet.SheetStockId);
            double consumedArea = ConsumedArea(state, sheet, stock, options);
            // These per-sheet accumulators hold each order's part area and work minutes on the
            // sheet. The totals alongside them are the denominators for splitting the sheet's
            // consumed area, time and cost.
            var volume = new Dictionary<string, (double area, double minutes)>(StringComparer.OrdinalIgnoreCase);
            double totalVolume = 0;
            double totalMinutes = 0;
            foreach (var placement in sheet.Placements)
            {
                var part = state.FindPart(placement.PartId);
                if (part == null)
                {
                    continue;
                }
                var key = part.Order.Trim();
                // Only orders grouped from state.Parts above receive figures. A placement whose
                // key is not found is skipped.
                if (!totals.TryGetValue(key, out var t))
                {
                    continue;
                }
                double area = part.Geometry.AreaMm2;
                double minutes = WorkMinutes(part, stock, options);
                var existing = volume.GetValueOrDefault(key);
                volume[key] = (existing.area + area, existing.minutes + minutes);
                totalVolume += area;
                totalMinutes += minutes;

                // t is a copy of the stored value tuple, so the changed copy must be written back
                // to totals. Without that write-back the counts are lost.
                t.placed++;
                t.area += area;
                t.cutMm += part.Geometry.CutLengthMm;
                // Sheet numbers are 1-based for display. The SortedSet removes duplicates when an
                // order has several pieces on one sheet and keeps the numbers ascending.
                t.sheets.Add(i + 1);
                totals[key] = t;
            }
            // The placed counts above are already recorded when this check runs. Only the
            // sheet-level shares are skipped, because there is no area to divide by.
            if (totalVolume <= 0)
            {
                continue; // prázdný plech, nebo bez plochy: není z čeho dělit
            }
            // The sheet time from Summarize includes travel. Splitting it by each order's share of
            // the summed work minutes spreads travel in the same proportion. Example: a 10 min
            // sheet where order A has 3 of 4 work minutes gets 7.5 min and 75 % of the sheet cost.
            var full = Summarize(state, i, metrics, options);
            double sheetMinutes = full.Time.TotalMinutes;
            foreach (var (key, v) in volume)
            {
                var t = totals[key];
                // The consumed area is split by part area. Example: 2 m² consumed, with order A's
                // parts covering 0.6 of the 1.2 m² of placed parts, gives order A 1 m².
                t.sheetShare += consumedArea * v.area / totalVolume;
                t.minutes += totalMinutes > 0 ? sheetMinutes * v.minutes / totalMinutes : 0;
                t.cost += totalMinutes > 0 ? full.Cost * v.minutes / totalMinutes : 0;
                // Weight and price are derived from this order's area share with this sheet's
                // stock. Each sheet can therefore contribute a different density and price per kg.
                double kg = MaterialKg(stock, consumedArea * v.area / totalVolume, options);
                t.materialKg += kg;
                t.materialPrice += MaterialPriceOf(stock, kg, options);
                totals[key] = t;
            }
        }

        // Rows are sorted by order name using the current culture, ignoring case. Area changes
        // from mm² to m² by dividing by 1e6, and cut length from mm to m by dividing by 1000.
        return totals
            .OrderBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(k => new OrderSummary(
                k.Key, k.Value.n, k.Value.pieces, k.Value.placed,
                k.Value.area / 1e6, k.Value.sheetShare / 1e6, k.Value.cutMm / 1000.0,
                string.Join(", ", k.Value.sheets))
            {
                Time = TimeSpan.FromMinutes(k.Value.minutes),
                Cost = k.Value.cost,
                MaterialKg = k.Value.materialKg,
                MaterialPrice = k.Value.materialPrice
            })
            .ToList();
    }

    /// <summary>Podíl plechu, materiálu, strojového času a ceny po dílech podle umístěných kusů.</summary>
    public static IReadOnlyList<PartCostSummary> PartSummaries(ProjectState state, JobReportOptions? options = null)
    {
        options ??= new JobReportOptions();
        ArgumentNullException.ThrowIfNull(state);
        var metrics = LayoutAnalysis.ComputeMetrics(state);

        // Each part id collects its totals across all sheets. GetValueOrDefault starts an unseen
        // id from an all-zero tuple.
        var rows = new Dictionary<Guid, (int pieces, double area, double sheetShare,
            double materialKg, double materialPrice, double minutes, double cost)>();

        for (int i = 0; i < state.Layout.Sheets.Count; i++)
        {
            var sheet = state.Layout.Sheets[i];
            var stock = state.FindSheetStock(sheet.SheetStockId);
            double consumedArea = ConsumedArea(state, sheet, stock, options);

            // This is the per-sheet tally: pieces, area and work minutes per part. volume and work
            // are its totals, and they are the denominators for the splits below.
            var perPart = new Dictionary<Guid, (int pieces, double area, double minutes)>();
            double volume = 0;
            double work = 0;
            foreach (var placement in sheet.Placements)
            {
                var part = state.FindPart(placement.PartId);
                if (part == null)
                {
                    continue;
                }
                double area = part.Geometry.AreaMm2;
                double minutes = WorkMinutes(part, stock, options);
                var existing = perPart.GetValueOrDefault(part.Id);
                perPart[part.Id] = (existing.pieces + 1, existing.area + area, existing.minutes + minutes);
                volume += area;
                work += minutes;
            }
            if (volume <= 0)
            {
                continue;
            }

            // The split works the same way as in OrderSummaries, only per part. A part's share of
            // sheet time and cost is its work minutes divided by the sheet's summed work minutes.
            // Its share of consumed area is its part area divided by the summed area.
            var full = Summarize(state, i, metrics, options);
            double sheetMinutes = full.Time.TotalMinutes;
            foreach (var (partId, v) in perPart)
            {
                var r = rows.GetValueOrDefault(partId);
                double kg = MaterialKg(stock, consumedArea * v.area / volume, options);
                rows[partId] = (
                    r.pieces + v.pieces,
                    r.area + v.area,
                    r.sheetShare + consumedArea * v.area / volume,
                    r.materialKg + kg,
                    r.materialPrice + MaterialPriceOf(stock, kg, options),
                    r.minutes + (work > 0 ? sheetMinutes * v.minutes / work : 0),
                    r.cost + (work > 0 ? full.Cost * v.minutes / work : 0));
            }
        }

        // Every part in state order produces a row, including parts with no placements, whose
        // figures stay zero. When options.Order is set, only parts of that trimmed order match,
        // ignoring case.
        return state.Parts
            .Where(p => options.Order == null || string.Equals(p.Order.Trim(), options.Order.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(p =>
            {
                var r = rows.GetValueOrDefault(p.Id);
                return new PartCostSummary(
                    p.Id, p.Name, p.Order.Trim(),
                    r.pieces, r.area / 1e6, r.sheetShare / 1e6,
                    r.materialKg, r.materialPrice)
                {
                    Time = TimeSpan.FromMinutes(r.minutes),
                    Cost = r.cost
                };
            })
            .ToList();
    }

    /// <summary>Minut práce na celý hotový díl: řez + propal na každé kontuře.</summary>
    private static double WorkMinutes(Part part, SheetStock? stock, JobReportOptions options) =>
        part.Geometry.CutLengthMm / Math.Max(1.0, CutSpeedOf(stock, options))
        + (1 + part.Geometry.Holes.Count + part.Geometry.CutLines.Count)
          * PierceSecondsOf(stock, options) / 60.0;

    /// <summary>Technologický postup plechu z tabulky sazeb, nebo <c>null</c>.</summary>
    private static CuttingRate? RateOf(SheetStock? stock, JobReportOptions options)
    {
        // There is no rate without a stock or with an empty table. Otherwise CuttingRate.Find
        // picks the row by the stock's material and thickness, and it may still return null.
        if (stock is null || options.Rates.Count == 0)
        {
            return null;
        }
        return CuttingRate.Find(options.Rates, stock.Material, stock.ThicknessMm);
    }

    /// <summary>
    /// Rychlost řezu pro plech: z tabulky sazeb (podle materiálu a tloušťky), jinak
    /// jednotné nastavení. Pole bez hodnoty ponechá nastavení.
    /// </summary>
    public static double CutSpeedOf(SheetStock? stock, JobReportOptions options)
    {
        var rate = RateOf(stock, options);
        // A table value applies only when it is positive. A zero or empty field falls back to the
        // uniform setting.
        return rate is not null && rate.CutSpeedMmPerMin > 0 ? rate.CutSpeedMmPerMin : options.CutSpeedMmPerMin;
    }

    /// <summary>Čas propalu pro plech, analogicky k <see cref="CutSpeedOf"/>.</summary>
    public static double PierceSecondsOf(SheetStock? stock, JobReportOptions options)
    {
        var rate = RateOf(stock, options);
        return rate is not null && rate.PierceSeconds > 0 ? rate.PierceSeconds : options.PierceTimeSeconds;
    }

    /// <summary>
    /// Cena kusu do nabídky: cena kusu z rozpočtu navýšená o přirážku
    /// (záporná přirážka se nepočítá).
    /// </summary>
    public static double QuoteUnitPrice(PartCostSummary part, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(options);
        // Example: a base price of 40 per piece with a 25 % markup gives 50. A negative markup is
        // clamped to 0 and leaves the price unchanged.
        return part.PricePerPiece * (1 + Math.Max(0, options.MarkupPercent) / 100.0);
    }

    /// <summary>
    /// Stránka s cenovou nabídkou: jeden řádek na díl – rozměr, materiál, kusy,
    /// cena kusu a celkem. Sloupce materiálu, pálení a přirážky jsou jen tehdy,
    /// když mají nenulovou cenu.
    /// </summary>
    public static string BuildQuoteHtml(ProjectState state, JobReportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        options ??= new JobReportOptions();
        var culture = CultureInfo.CurrentCulture;

        // The quote lists only parts with at least one placed piece. Unplaced parts are counted
        // separately and reported in a warning under the table.
        var rows = PartSummaries(state, options);
        var placed = rows.Where(p => p.Placed > 0).ToList();
        // The order column appears only if some placed part has a non-empty order, which keeps the
        // table narrower for projects without orders.
        bool useOrders = placed.Any(p => p.Order.Length > 0);

        var html = new StringBuilder();
        html.Append($"<!DOCTYPE html><html lang=\"{L.Language}\"><head><meta charset=\"utf-8\">")
            .Append($"<title>{H("Cenová nabídka")} – {E(state.Name)}</title><style>")
            .Append(
            ":root{--ink:#14181f;--muted:#5b6472;--line:#d5dae1;--accent:#1f7ae0}\n*{box-sizing:border-box}" +
            "body{font-family:\"Segoe UI\",Arial,sans-serif;color:var(--ink);margin:32px;font-size:13px}\n" +
            "header{display:flex;align-items:center;gap:18px;border-bottom:3px solid var(--accent);padding-bottom:10px;margin-bottom:18px}\n" +
            "header .logo{background:#0e1014;border-radius:8px;padding:4px 10px}header .logo img{height:48px;display:block}\n" +
            "header h1{font-size:24px;margin:0}header .sub{color:var(--muted)}\n" +
            "table{border-collapse:collapse;width:100%;margin:6px 0 10px}th,td{border:1px solid var(--line);padding:5px 8px;text-align:left}\n" +
            "th{background:#f1f4f8}td.n,th.n{text-align:right;font-variant-numeric:tabular-nums}\n" +
            "tr.total td{font-weight:700;border-top:2px solid var(--ink)}.note{color:var(--muted);font-size:12px;margin-top:14px}\n" +
            ".warn{color:#c0392b}\n" +
            "@media print{body{margin:12mm}}");
        html.Append("</style></head><body><header>");
        // Embedding the logo as a base64 data URI keeps the page self-contained, so no separate
        // image file is needed.
        byte[]? logo = options.LogoPng;
        if (logo is not null && logo.Length > 0)
        {
            html.Append("<div class=\"logo\"><img alt=\"logo\" src=\"data:image/png;base64,")
                .Append(Convert.ToBase64String(logo)).Append("\"></div>");
        }
        html.Append($"<div><h1>{H("Cenová nabídka")}</h1>");
        html.Append($"<div class=\"sub\">{E(state.Name)} · {E(DateTime.Now.ToString("d", culture))}");
        if (!string.IsNullOrWhiteSpace(options.Customer))
        {
            html.Append($" · {E(L.T("pro {0}", options.Customer.Trim()))}");
        }
        html.Append("</div></div></header>");

        // Sloupce materiálu, pálení a přirážky jen tehdy, když mají nějakou cenu.
        bool withMaterialPrice = placed.Any(p => p.MaterialPrice > 0);
        bool withCost = placed.Any(p => p.Cost > 0);
        double markup = Math.Max(0, options.MarkupPercent);
        // The markup column needs a positive markup and at least one priced column, because with
        // no price there is nothing to mark up.
        bool withMarkup = markup > 0 && (withMaterialPrice || withCost);

        // This counts the optional price columns that are present. The colspan of the total row
        // uses it.
        int composite = (withMaterialPrice ? 1 : 0) + (withCost ? 1 : 0) + (withMarkup ? 1 : 0);
        html.Append($"<table><tr><th class=\"n\">{H("č.")}</th><th>{H("Díl")}</th>")
            .Append(useOrders ? $"<th>{H("Zakázka")}</th>" : "")
            .Append($"<th>{H("Rozměr [mm]")}</th><th>{H("Materiál")}</th><th class=\"n\">{H("Kusů")}</th>")
            .Append(withMaterialPrice ? $"<th class=\"n\">{H("Materiál / kus")}</th>" : "")
            .Append(withCost ? $"<th class=\"n\">{H("Pálení / kus")}</th>" : "")
            .Append(withMarkup ? $"<th class=\"n\">{H("Přirážka")}</th>" : "")
            .Append($"<th class=\"n\">{H("Cena / kus")}</th><th class=\"n\">{H("Celkem")}</th></tr>");

        double total = 0;
        int n = 0;
        foreach (var p in placed)
        {
            var part = state.FindPart(p.PartId);
            double unit = QuoteUnitPrice(p, options);
            double line = unit * p.Placed;
            total += line;
            // The material cell stays empty when the part has neither a material nor a thickness.
            // A thickness appears only when it is positive.
            string material = string.IsNullOrWhiteSpace(part!.Material) && part.ThicknessMm <= 0
                ? ""
                : (part.Material + " " + (part.ThicknessMm > 0 ? N(part.ThicknessMm, culture) + " mm" : "")).Trim();
            html.Append($"<tr><td class=\"n\">{++n}</td><td>{E(p.Name)}</td>")
                .Append(useOrders ? $"<td>{E(p.Order)}</td>" : "")
                .Append($"<td>{N(part.Geometry.WidthMm, culture)} × {N(part.Geometry.HeightMm, culture)}</td>")
                .Append($"<td>{E(material)}</td><td class=\"n\">{p.Placed}</td>")
                .Append(withMaterialPrice ? $"<td class=\"n\">{E(FormatMoney(p.MaterialPricePerPiece, options.Currency, culture))}</td>" : "")
                .Append(withCost ? $"<td class=\"n\">{E(FormatMoney(p.CostPerPiece, options.Currency, culture))}</td>" : "")
                .Append(withMarkup ? $"<td class=\"n\">{E(FormatMoney(unit - p.PricePerPiece, options.Currency, culture))}</td>" : "")
                .Append($"<td class=\"n\">{E(FormatMoney(unit, options.Currency, culture))}</td>")
                .Append($"<td class=\"n\">{E(FormatMoney(line, options.Currency, culture))}</td></tr>");
        }
        // The fixed columns before the total are number, part, size, material, pieces and unit
        // price, which is 6, or 7 with the order column. Adding composite makes the label span
        // every column up to "Celkem", so the sum sits in the last column.
        html.Append($"<tr class=\"total\"><td colspan=\"{(useOrders ? 7 : 6) + composite}\">{H("Celkem")}</td><td class=\"n\">{E(FormatMoney(total, options.Currency, culture))}</td></tr></table>");

        // This count comes from the same filtered PartSummaries rows, so with options.Order set it
        // includes only unplaced parts of that order.
        int unplaced = rows.Count(p => p.Placed == 0);
        if (unplaced > 0)
        {
            html.Append($"<p class=\"warn\">{E(L.T("Díly bez umístěných kusů nejsou v nabídce: {0}.", unplaced))}</p>");
        }
        html.Append($"<p class=\"note\">{H("Cena kusu zahrnuje materiál (podíl spotřebovaného plechu) a pálení podle rozmístění na plechu.")}</p>");
        if (withMaterialPrice || withCost)
        {
            html.Append($"<p class=\"note\">{H("Jak se cena počítá: materiál = hmotnost podílu plechu × cena za kg; pálení = čas pálení × cena za hodinu.")}</p>");
            if (withMarkup)
            {
                html.Append($"<p class=\"note\">{E(L.T("Přirážka: {0} % z ceny materiálu a pálení.", N(markup, culture)))}</p>");
            }
        }
        html.Append($"<p class=\"note\">{E(options.ProductName)}</p>");
        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Odhad ceny pálení z času a sazby plechu (z tabulky sazeb, jinak jednotné).
    /// Bez sazby vrací 0.
    /// </summary>
    public static double CostOf(TimeSpan time, SheetStock? stock, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var rate = RateOf(stock, options);
        // A table hourly rate applies only when it is positive; otherwise the uniform rate is
        // used. Example: 90 min at 1,200 per hour gives 1.5 × 1,200 = 1,800. With no positive rate
        // the cost is 0.
        double hourly = rate is not null && rate.HourlyRate > 0 ? rate.HourlyRate : options.HourlyRate;
        return hourly <= 0 ? 0 : time.TotalHours * hourly;
    }

    /// <summary>Je alespoň jeden plech schopný vrátit odhad ceny pálení.</summary>
    public static bool HasBurnPrice(ProjectState state, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        // The check covers every stock in the project, not only stocks used on sheets. It decides
        // whether the cost columns and figures appear in the protocol.
        return options.HourlyRate > 0 ||
            state.SheetStocks.Any(s => RateOf(s, options) is { HourlyRate: > 0 });
    }

    /// <summary>Odhad ceny pálení z odhadu času. Bez sazby vrací 0.</summary>
    public static double CostOf(TimeSpan time, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // This overload ignores the rate table and uses only the uniform hourly rate.
        return options.HourlyRate <= 0 ? 0 : time.TotalHours * options.HourlyRate;
    }

    /// <summary>
    /// Hmotnost dané plochy plechu podle jeho tloušťky a hustoty (z nastavení,
    /// jinak podle druhu materiálu), nebo 0 bez plechu či plochy.
    /// </summary>
    public static double MaterialKg(SheetStock? stock, double areaMm2, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (stock is null || areaMm2 <= 0)
        {
            return 0;
        }
        // A positive density in the settings overrides the density looked up from the stock's
        // material name.
        double density = options.DensityGcm3 > 0
            ? options.DensityGcm3
            : MaterialCost.DensityGcm3(stock.Material);
        return MaterialCost.WeightKg(areaMm2, stock.ThicknessMm, density);
    }

    /// <summary>
    /// Cena plechu za tuto hmotnost, nebo 0, když cenu materiálu nezadal – pak
    /// se zakázka v protokolu a v nabídce cenou materiálu nepíše.
    /// </summary>
    public static double MaterialPriceOf(double kg, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return options.MaterialPricePerKg <= 0 ? 0 : kg * options.MaterialPricePerKg;
    }

    /// <summary>
    /// Cena plechu za tuto hmotnost: podle ceny plechu, jinak z tabulky sazeb,
    /// jinak jednotná cena, nebo 0.
    /// </summary>
    public static double MaterialPriceOf(SheetStock? stock, double kg, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Precedence is: the stock's own price per kg, then the table price, then the uniform
        // price, each used only when positive. A result of 0 means no material price is known.
        double perKg = stock is not null && stock.PricePerKg > 0
            ? stock.PricePerKg
            : RateOf(stock, options)?.PricePerKg is double p && p > 0 ? p : options.MaterialPricePerKg;
        return perKg <= 0 ? 0 : kg * perKg;
    }

    /// <summary>Je alespoň jeden plech schopný vrátit odhad ceny materiálu.</summary>
    public static bool HasMaterialPrice(ProjectState state, JobReportOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        // This mirrors the precedence in MaterialPriceOf, checked across all stocks. It controls
        // whether material price columns appear.
        return options.MaterialPricePerKg > 0 ||
            state.SheetStocks.Any(s => s.PricePerKg > 0 || RateOf(s, options) is { PricePerKg: > 0 });
    }

    /// <summary>
    /// Částka jako text podle kultury (od 100 bez desetinných míst) a s měnou.
    /// </summary>
    public static string FormatMoney(double amount, string currency, CultureInfo? culture = null) =>
        amount.ToString(Math.Abs(amount) >= 100 ? "N0" : "N2", culture ?? CultureInfo.CurrentCulture) +
        (string.IsNullOrWhiteSpace(currency) ? "" : " " + currency.Trim());

    /// <summary>
    /// Plocha skutečně spotřebovaného plechu: u tvarového plechu a bez rozmístění
    /// celá, jinak jen využitá délka s mezerou, pokud za ní zbyde dost dlouhý zbytek.
    /// </summary>
    public static double ConsumedArea(ProjectState state, SheetLayout sheet, SheetStock? stock, JobReportOptions options)
    {
        if (stock is null)
        {
            return 0;
        }
        // A sheet with an outline counts in full, and so does one with no measurable used extent.
        if (stock.Outline is not null)
        {
            return stock.AreaMm2;
        }
        var gravity = SheetGeometry.SheetGravity(state, sheet, options.Gravity);
        var extent = SheetGeometry.UsedExtent(state, sheet, gravity);
        if (extent is null)
        {
            return stock.AreaMm2;
        }
        bool horizontal = gravity.IsHorizontal();
        double available = horizontal ? stock.WidthMm : stock.HeightMm;
        double cross = horizontal ? stock.HeightMm : stock.WidthMm;
        // A negative gap is treated as 0. Example: a horizontal 3,000 × 1,500 sheet with 2,100 mm
        // used and a 10 mm gap gives used = 2,110 and leaves 890 mm. If that is at least the
        // minimum remnant length, the area is 2,110 × 1,500 = 3,165,000 mm²; otherwise the whole
        // sheet counts.
        double used = extent.Value + Math.Max(0, options.RemnantGapMm);
        if (available - used < options.MinRemnantLengthMm)
        {
            return stock.AreaMm2;
        }
        return used * cross;
    }

    /// <summary>
    /// Celý protokol jako HTML: kusovník, plechy s rozmístěním a tabulka
    /// spotřeby s odhadem času na každém plechu.
    /// </summary>
    public static string BuildHtml(ProjectState state, JobReportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        options ??= new JobReportOptions();
        var culture = CultureInfo.CurrentCulture;
        var metrics = LayoutAnalysis.ComputeMetrics(state);

        // A null part passes only when no order filter is set, so placements of missing parts
        // never make a sheet count as belonging to an order.
        bool OrderOf(Part? p) =>
            options.Order == null ||
            p is not null && string.Equals(p.Order.Trim(), options.Order.Trim(), StringComparison.OrdinalIgnoreCase);

        // Summaries are built for every sheet so that index i always means sheet i. The filtered
        // list shown then selects the sheets with at least one piece of the chosen order.
        var summaries = Enumerable.Range(0, state.Layout.Sheets.Count)
            .Select(i => Summarize(state, i, metrics, options)).ToList();
        var shown = Enumerable.Range(0, state.Layout.Sheets.Count)
            .Where(i => options.Order == null || state.Layout.Sheets[i].Placements.Any(pl => OrderOf(state.FindPart(pl.PartId)))).ToList();
        var shownSummaries = shown.Select(i => summaries[i]).ToList();
        var usedParts = state.Parts.Where(OrderOf).ToList();
        // Summing ticks avoids adding TimeSpans through LINQ. The total covers only the shown
        // sheets.
        var totalTime = TimeSpan.FromTicks(shownSummaries.Sum(s => s.Time.Ticks));
        bool withOrders = state.Parts.Any(p => !string.IsNullOrWhiteSpace(p.Order));
        // An empty or whitespace order filter stands for parts without an order and gets its own
        // label in the title.
        string title = options.Order == null ? state.Name : L.T("zakázka {0}", string.IsNullOrWhiteSpace(options.Order) ? L.T("bez zakázky") : options.Order);

        // Čísla dílů podle pořadí v tabulce dílů.
        var partNumbers = new Dictionary<Guid, int>();
        // Part numbers are 1-based and follow the order of state.Parts. The parts table, the
        // per-sheet tables, the warnings and the SVG labels all use them.
        foreach (var p in state.Parts)
        {
            partNumbers[p.Id] = partNumbers.Count + 1;
        }

        var sb = new StringBuilder();
        sb.Append($"<!DOCTYPE html><html lang=\"{L.Language}\"><head><meta charset=\"utf-8\">")
            .Append($"<title>{H("Protokol")} – {E(state.Name)}</title><style>");
        sb.Append(
            ":root{--ink:#14181f;--muted:#5b6472;--line:#d5dae1;--accent:#1f7ae0}\n*{box-sizing:border-box}" +
            "body{font-family:\"Segoe UI\",Arial,sans-serif;color:var(--ink);margin:24px;font-size:13px}\n" +
            "header{display:flex;align-items:center;gap:18px;border-bottom:3px solid var(--accent);padding-bottom:10px;margin-bottom:14px}\n" +
            "header .logo{background:#0e1014;border-radius:8px;padding:4px 10px}header .logo img{height:54px;display:block}\n" +
            "header h1{font-size:22px;margin:0}header .sub{color:var(--muted)}\n" +
            "h2{font-size:17px;margin:18px 0 8px;border-left:4px solid var(--accent);padding-left:8px}\n" +
            "table{border-collapse:collapse;width:100%;margin:6px 0 10px}th,td{border:1px solid var(--line);padding:4px 7px;text-align:left}\n" +
            "th{background:#f1f4f8}td.n,th.n{text-align:right;font-variant-numeric:tabular-nums}\n" +
            ".kpi{display:flex;flex-wrap:wrap;gap:10px;margin:8px 0}.kpi div{border:1px solid var(--line);border-radius:8px;padding:8px 12px;min-width:130px}\n" +
            ".kpi b{display:block;font-size:18px}.kpi span{color:var(--muted);font-size:12px}\n" +
            ".sheet{page-break-before:always}.sheet:first-of-type{page-break-before:auto}\n" +
            "svg{width:100%;height:auto;border:1px solid var(--line);background:#fff}\n" +
            ".cols{display:grid;grid-template-columns:1fr;gap:10px}\n" +
            "footer{margin-top:20px;color:var(--muted);font-size:11px;border-top:1px solid var(--line);padding-top:6px}\n" +
            "@media print{body{margin:10mm}.noprint{display:none}}\n" +
            ".noprint{position:fixed;top:12px;right:12px}.noprint button{font-size:14px;padding:8px 14px;border-radius:8px;border:0;background:var(--accent);color:#fff;cursor:pointer}");
        sb.Append("</style></head><body>");
        // The print button is hidden in print output by the @media print rule in the style above.
        sb.Append($"<div class=\"noprint\"><button onclick=\"window.print()\">{H("Tisk / uložit jako PDF")}</button></div>");

        sb.Append("<header>");
        byte[]? logo = options.LogoPng;
        if (logo is not null && logo.Length > 0)
        {
            sb.Append("<div class=\"logo\"><img alt=\"logo\" src=\"data:image/png;base64,")
                .Append(Convert.ToBase64String(logo)).Append("\"></div>");
        }
        sb.Append($"<div><h1>{H("Protokol nestingu")} – {E(title)}</h1><div class=\"sub\">")
            .Append(options.Order == null ? "" : E(state.Name) + " · ")
            .Append(E(DateTime.Now.ToString("g", culture)))
            .Append(" · " + E(L.T("mezera {0} mm · okraj {1} mm", N(state.Technology.PartSpacingMm, culture), N(state.Technology.SheetMarginMm, culture))))
            .Append("</div></div></header>");

        // Souhrn.
        sb.Append("<div class=\"kpi\">");
        // Placed counts are taken over all sheets, not only the shown ones, and keyed by part id.
        var placedCounts = state.Layout.Sheets.SelectMany(sh => sh.Placements)
            .GroupBy(p => p.PartId).ToDictionary(g => g.Key, g => g.Count());
        int requested = usedParts.Sum(p => p.Quantity);
        int placedTotal = usedParts.Sum(p => placedCounts.TryGetValue(p.Id, out int n) ? n : 0);
        Kpi(sb, shownSummaries.Count.ToString(culture), L.T("plechů"));
        Kpi(sb, $"{placedTotal} / {requested}", L.T("umístěno kusů"));
        if (options.Order == null)
        {
            // Overall utilization is shown only for the whole project, since it cannot be split
            // per order.
            Kpi(sb, metrics.Utilization.ToString("P1", culture), L.T("využití plechů"));
        }
        Kpi(sb, (shownSummaries.Sum(s => s.CutLengthMm) / 1000).ToString("0.0", culture) + " m", L.T("délka řezu"));
        Kpi(sb, shownSummaries.Sum(s => s.Pierces).ToString(culture), L.T("propalů"));
        Kpi(sb, FormatTime(totalTime), L.T("odhad času řezání"));
        bool withCost = HasBurnPrice(state, options);
        double totalCost = shownSummaries.Sum(s => s.Cost);
        if (withCost)
        {
            Kpi(sb, FormatMoney(totalCost, options.Currency, culture), L.T("odhad ceny pálení"));
        }
        bool withMaterial = HasMaterialPrice(state, options);
        if (withMaterial)
        {
            double materialPrice = shownSummaries.Sum(s => s.MaterialPrice);
            Kpi(sb, FormatMoney(materialPrice, options.Currency, culture), L.T("odhad ceny materiálu"));
            if (withCost)
            {
                Kpi(sb, FormatMoney(totalCost + materialPrice, options.Currency, culture), L.T("odhad ceny celkem"));
            }
        }
        sb.Append("</div>");
        // The footnote shows the uniform settings. When a rate table exists, a sentence notes that
        // sheets matching it use the table's values instead.
        sb.Append($"<p class=\"sub\" style=\"color:var(--muted)\">{E(L.T("Odhad: řez {0} mm/min, propal {1} s, přejezdy {2} mm/min", N(options.CutSpeedMmPerMin, culture), N(options.PierceTimeSeconds, culture), N(options.RapidSpeedMmPerMin, culture)))}")
            .Append(options.HourlyRate > 0 ? E(L.T(", pálení {0} / h", FormatMoney(options.HourlyRate, options.Currency, culture))) : "")
            .Append(options.MaterialPricePerKg > 0 ? E(L.T(", materiál {0} / kg", FormatMoney(options.MaterialPricePerKg, options.Currency, culture))) : "")
            .Append(".").Append(options.Rates.Count > 0 ? " " + E(L.T("Plechy z tabulky Cena a rychlost mají její hodnoty.")) : "").Append("</p>");

        // Tabulka spotřeby.
        sb.Append($"<h2>{H("Plechy")}</h2><table><tr><th>#</th><th>{H("Formát")}</th><th class=\"n\">{H("Kusů")}</th>")
            .Append($"<th class=\"n\">{H("Využití")}</th><th class=\"n\">{H("Řez [m]")}</th><th class=\"n\">{H("Propalů")}</th>")
            .Append($"<th class=\"n\">{H("Čas")}</th>").Append(withCost ? $"<th class=\"n\">{H("Cena")}</th>" : "")
            .Append(withMaterial ? $"<th class=\"n\">{H("Materiál")}</th>" : "")
            .Append($"<th class=\"n\">{H("Zbytek [mm]")}</th></tr>");
        foreach (var s in shownSummaries)
        {
            sb.Append($"<tr><td>{s.Number}</td><td>{E(s.Format)}</td><td class=\"n\">{s.Pieces}</td>")
                .Append($"<td class=\"n\">{s.Utilization.ToString("P1", culture)}</td>")
                .Append($"<td class=\"n\">{(s.CutLengthMm / 1000).ToString("0.00", culture)}</td>")
                .Append($"<td class=\"n\">{s.Pierces}</td><td class=\"n\">{FormatTime(s.Time)}</td>")
                .Append(withCost ? $"<td class=\"n\">{E(FormatMoney(s.Cost, options.Currency, culture))}</td>" : "")
                .Append(withMaterial ? $"<td class=\"n\">{E(FormatMoney(s.MaterialPrice, options.Currency, culture))}</td>" : "")
                .Append($"<td class=\"n\">{(s.RemnantMm is double r ? N(r, culture) : "–")}</td></tr>");
        }

        sb.Append("</table>");

        // Zakázky / složky: jen v protokolu celého projektu, když díly mají zakázku.
        if (options.Order == null & withOrders)
        {
            sb.Append($"<h2>{H("Zakázky / složky")}</h2><table><tr><th>{H("Zakázka")}</th><th class=\"n\">{H("Druhů dílů")}</th><th class=\"n\">{H("Požadováno ks")}</th><th class=\"n\">{H("Umístěno ks")}</th>")
                .Append($"<th class=\"n\">{H("Plocha dílů [m²]")}</th><th class=\"n\" title=\"{H("Plocha plechu bez odříznutého zbytku rozdělená podle plochy dílů")}\">{H("Spotřeba plechu [m²]")}</th>")
                .Append($"<th class=\"n\">{H("Řez [m]")}</th>")
                .Append($"<th class=\"n\" title=\"{H("Řez a propaly dílů zakázky; přejezdy plechu rozdělené podle podílu")}\">{H("Čas")}</th>")
                .Append(withCost ? $"<th class=\"n\">{H("Cena")}</th>" : "")
                .Append(withMaterial ? $"<th class=\"n\">{H("Materiál")}</th>" : "")
                .Append($"<th>{H("Plechy")}</th></tr>");
            var ordered = OrderSummaries(state, options);
            foreach (var o in ordered)
            {
                sb.Append($"<tr><td>{E(string.IsNullOrWhiteSpace(o.Order) ? L.T("(bez zakázky)") : o.Order)}</td><td class=\"n\">{o.PartTypes}</td>")
                    .Append($"<td class=\"n\">{o.Required}</td>")
                    .Append($"<td class=\"n\"{(o.Placed < o.Required ? " style=\"color:#c0392b;font-weight:600\"" : "")}>{o.Placed}</td>")
                    .Append($"<td class=\"n\">{o.PartAreaM2.ToString("0.000", culture)}</td>")
                    .Append($"<td class=\"n\">{o.SheetShareM2.ToString("0.000", culture)}</td>")
                    .Append($"<td class=\"n\">{o.CutLengthM.ToString("0.00", culture)}</td>")
                    .Append($"<td class=\"n\">{FormatTime(o.Time)}</td>")
                    .Append(withCost ? $"<td class=\"n\">{E(FormatMoney(o.Cost, options.Currency, culture))}</td>" : "")
                    .Append(withMaterial ? $"<td class=\"n\">{E(FormatMoney(o.MaterialPrice, options.Currency, culture))}</td>" : "")
                    .Append($"<td>{E(o.Sheets)}</td></tr>");
            }

            sb.Append($"<tr style=\"font-weight:600\"><td>{H("Celkem")}</td><td class=\"n\">{ordered.Sum(o => o.PartTypes)}</td>")
                .Append($"<td class=\"n\">{ordered.Sum(o => o.Required)}</td><td class=\"n\">{ordered.Sum(o => o.Placed)}</td>")
                .Append($"<td class=\"n\">{ordered.Sum(o => o.PartAreaM2).ToString("0.000", culture)}</td>")
                .Append($"<td class=\"n\">{ordered.Sum(o => o.SheetShareM2).ToString("0.000", culture)}</td>")
                .Append($"<td class=\"n\">{ordered.Sum(o => o.CutLengthM).ToString("0.00", culture)}</td>")
                .Append($"<td class=\"n\">{FormatTime(TimeSpan.FromTicks(ordered.Sum(o => o.Time.Ticks)))}</td>")
                .Append(withCost ? $"<td class=\"n\">{E(FormatMoney(ordered.Sum(o => o.Cost), options.Currency, culture))}</td>" : "")
                .Append(withMaterial ? $"<td class=\"n\">{E(FormatMoney(ordered.Sum(o => o.MaterialPrice), options.Currency, culture))}</td>" : "")
                .Append($"<td></td></tr>");
            sb.Append($"</table><p style=\"color:var(--muted)\">{H("Spotřeba plechu = plocha plechu bez odříznutého zbytku, rozdělená mezi zakázky podle plochy jejich dílů na každém plechu.")}</p>");
        }

        // Kusovník.
        sb.Append($"<h2>{H("Díly")}</h2><table><tr><th class=\"n\">{H("č.")}</th><th>{H("Díl")}</th>")
            .Append(withOrders ? $"<th>{H("Zakázka")}</th>" : "")
            .Append($"<th>{H("Rozměr [mm]")}</th><th>{H("Materiál")}</th><th class=\"n\">{H("Požadováno")}</th><th class=\"n\">{H("Umístěno")}</th>")
            .Append(withMaterial ? $"<th class=\"n\">{H("Materiál / kus")}</th>" : "")
            .Append(withMaterial || withCost ? $"<th class=\"n\">{H("Cena / kus")}</th>" : "")
            .Append("</tr>");
        // Part costs are computed only when some price exists. Their presence also decides the
        // unit-price column, which matches the header condition.
        var partCosts = withMaterial || withCost
            ? PartSummaries(state, options).ToDictionary(p => p.PartId)
            : null;
        foreach (var part in usedParts)
        {
            int placed = placedCounts.TryGetValue(part.Id, out int n) ? n : 0;
            sb.Append($"<tr><td class=\"n\">{partNumbers[part.Id]}</td><td>{E(part.Name)}</td><td>")
                .Append(withOrders ? E(part.Order) + "</td><td>" : "")
                .Append($"{N(part.Geometry.WidthMm, culture)} × {N(part.Geometry.HeightMm, culture)}</td>")
                .Append($"<td>{E(string.IsNullOrWhiteSpace(part.Material) && part.ThicknessMm <= 0 ? L.T("libovolný") : part.Material + " " + (part.ThicknessMm > 0 ? N(part.ThicknessMm, culture) + " mm" : ""))}</td>")
                .Append($"<td class=\"n\">{part.Quantity}</td>")
                .Append($"<td class=\"n\"{(placed < part.Quantity ? " style=\"color:#c0392b;font-weight:600\"" : "")}>{placed}</td>")
                .Append(withMaterial ? $"<td class=\"n\">{(partCosts!.TryGetValue(part.Id, out var pc) && pc.Placed > 0 ? E(FormatMoney(pc.MaterialPricePerPiece, options.Currency, culture)) : "–")}</td>" : "")
                .Append(partCosts is not null ? $"<td class=\"n\">{(partCosts.TryGetValue(part.Id, out var pcc) && pcc.Placed > 0 ? E(FormatMoney(pcc.PricePerPiece, options.Currency, culture)) : "–")}</td>" : "")
                .Append("</tr>");
        }
        sb.Append("</table>");

        if (options.SmallPartMm > 0)
        {
            // A part is listed only if it has placed pieces, both its width and its height are
            // below the threshold, and it has no micro joints.
            var tiny = usedParts.Where(p => placedCounts.GetValueOrDefault(p.Id) > 0 && p.Geometry.WidthMm < options.SmallPartMm && p.Geometry.HeightMm < options.SmallPartMm && p.MicroJoints.Count == 0).ToList();
            if (tiny.Count > 0)
            {
                sb.Append($"<p style=\"color:#b9770e\">{E(L.T("Malé díly pod {0} mm bez mikrospojů (mohou propadnout roštem nebo se překlopit – zvažte mikrospoje): {1}.", N(options.SmallPartMm, culture), string.Join(", ", tiny.Select(p => partNumbers[p.Id] + " " + p.Name))))}</p>");
            }
        }
        // This lists placed parts whose bridges were suggested by the program and that still have
        // micro joints, so the user can check them.
        var bridged = usedParts.Where(p => placedCounts.GetValueOrDefault(p.Id) > 0 && p.BridgesSuggested && !p.MicroJoints.IsEmpty).ToList();
        if (bridged.Count > 0)
        {
            sb.Append($"<p style=\"color:#b9770e\">{E(L.T("Můstky u těchto dílů navrhl program podle zjednodušeného modelu roštu stolu – zkontrolujte je před řezáním, odpovědnost za řez nese uživatel: {0}.", string.Join(", ", bridged.Select(p => partNumbers[p.Id] + " " + p.Name))))}</p>");
        }

        // Jeden plech: rozměr, využití, rozmístění a tabulka značek.
        foreach (var no in shown)
        {
            var sheet = state.Layout.Sheets[no];
            var stock = state.FindSheetStock(sheet.SheetStockId);
            // summaries is indexed by sheet index, so the figures match this sheet even when
            // sheets are filtered. The heading still counts against all sheets in the layout.
            var slot = summaries[no];
            sb.Append("<section class=\"sheet\">");
            sb.Append($"<h2>{E(L.T("Plech {0} z {1}", no + 1, state.Layout.Sheets.Count))} – {E(slot.Format)}</h2>");
            sb.Append("<div class=\"kpi\">");
            Kpi(sb, slot.Pieces.ToString(culture), L.T("kusů"));
            Kpi(sb, slot.Utilization.ToString("P1", culture), L.T("využití"));
            Kpi(sb, (slot.CutLengthMm / 1000).ToString("0.00", culture) + " m", L.T("délka řezu"));
            Kpi(sb, slot.Pierces.ToString(culture), L.T("propalů"));
            Kpi(sb, FormatTime(slot.Time), L.T("odhad času"));
            if (withCost)
            {
                Kpi(sb, FormatMoney(slot.Cost, options.Currency, culture), L.T("odhad ceny"));
            }
            if (withMaterial)
            {
                Kpi(sb, FormatMoney(slot.MaterialPrice, options.Currency, culture), L.T("odhad ceny materiálu"));
            }
            if (slot.RemnantMm is double rr)
            {
                Kpi(sb, N(rr, culture) + " mm", L.T("zbytek plechu"));
            }
            sb.Append("</div>");

            if (stock is not null)
            {
                AppendSheetSvg(sb, state, sheet, stock, partNumbers, options);
            }

            sb.Append($"<table><tr><th class=\"n\">{H("č.")}</th><th>{H("Díl")}</th>")
                .Append(withOrders ? $"<th>{H("Zakázka")}</th>" : "")
                .Append($"<th class=\"n\">{H("Kusů na plechu")}</th><th class=\"n\">{H("Plocha [m²]")}</th></tr>");
            // Placements are grouped per part and sorted by part number. A part missing from the
            // numbering gets 0 and sorts first.
            foreach (var g in sheet.Placements
                         .GroupBy(p => p.PartId)
                         .OrderBy(g => partNumbers.GetValueOrDefault(g.Key)))
            {
                var p = state.FindPart(g.Key);
                // Díl jiné zakázky na sdíleném plechu: šedě a s poznámkou.
                bool foreign = options.Order != null && !OrderOf(p);
                sb.Append(foreign ? "<tr style=\"color:#8a93a0\">" : "<tr>")
                    .Append($"<td class=\"n\">{partNumbers.GetValueOrDefault(g.Key)}</td><td>{E(p?.Name ?? "?")}</td>")
                    .Append(withOrders ? $"<td>{E(p?.Order)}" + (foreign ? " " + H("(jiná zakázka)") : "") + "</td>" : "")
                    .Append($"<td class=\"n\">{g.Count()}</td>")
                    .Append($"<td class=\"n\">{((p?.Geometry.AreaMm2 ?? 0) * g.Count() / 1e6).ToString("0.000", culture)}</td></tr>");
            }

            sb.Append("</table></section>");
        }

        sb.Append($"<footer>{E(options.ProductName)} · {H("protokol vytvořen")} {E(DateTime.Now.ToString("g", culture))}</footer>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// SVG jednoho plechu: půdorys plechu, rozmístěné kontury (s dírami)
    /// a číslo dílu uvnitř kusu, které odkazuje do tabulky.
    /// </summary>
    private static void AppendSheetSvg(
        StringBuilder sb, ProjectState state, SheetLayout sheet, SheetStock stock,
        Dictionary<Guid, int> partNumbers, JobReportOptions options)
    {
        var culture = CultureInfo.InvariantCulture;
        double width = stock.WidthMm;
        double height = stock.HeightMm;
        // Okraj kolem plechu: 1 % delší strany.
        double border = Math.Max(width, height) * 0.01;

        sb.Append(FormattableString.Invariant($"<svg viewBox=\"{-border} {-border} {width + 2 * border} {height + 2 * border}\" xmlns=\"http://www.w3.org/2000/svg\">"));
        // Geometrie má osu y nahoru, SVG dolů: skupinu převrátit.
        sb.Append(FormattableString.Invariant($"<g transform=\"translate(0,{height}) scale(1,-1)\">"));
        // The base stroke width is 1/1500 of the longer side, for example 2 mm on a 3,000 mm
        // sheet. The sheet outline uses twice that width.
        double line = Math.Max(width, height) / 1500.0;
        sb.Append("<path fill=\"#f7f9fb\" stroke=\"#3c4450\" fill-rule=\"evenodd\" stroke-width=\"")
            .Append((line * 2).ToString("0.###", culture)).Append("\" d=\"");
        // The evenodd fill rule makes inner boundary contours appear as holes in the sheet fill.
        foreach (var c in SheetGeometry.BoundaryContours(stock))
        {
            AppendPath(sb, c);
        }
        sb.Append("\"/>");

        // Čára odříznutí zbytku plechu, čárkovaně.
        foreach (var cut in SheetGeometry.ComputeRemnantCut(state, sheet, stock, options.Gravity, options.RemnantGapMm,
                     options.MinRemnantLengthMm, options.RemnantAlongParts)?.Paths
                 ?? Array.Empty<IReadOnlyList<Point2D>>())
        {
            sb.Append("<polyline fill=\"none\" points=\"");
            foreach (var p in cut)
            {
                sb.Append(FormattableString.Invariant($"{p.X:0.##},{p.Y:0.##} "));
            }
            sb.Append(FormattableString.Invariant($"\" stroke=\"#e0484a\" stroke-width=\"{line * 2:0.###}\" stroke-dasharray=\"{line * 12:0.##} {line * 8:0.##}\"/>"));
        }

        var labels = new List<(Point2D at, string text, double size)>();
        foreach (var placement in sheet.Placements)
        {
            var part = state.FindPart(placement.PartId);
            if (part == null)
            {
                continue;
            }
            uint color = part.ColorArgb;
            // Only the red, green and blue bytes of the ARGB colour are used; alpha is dropped,
            // since fill-opacity is set separately. For example, 0xFF3366CC becomes "#3366cc".
            string fill = FormattableString.Invariant($"#{(color >> 16) & 0xff:x2}{(color >> 8) & 0xff:x2}{color & 0xff:x2}");
            sb.Append("<path fill=\"").Append(fill).Append("\" fill-opacity=\"0.35\" stroke=\"").Append(fill)
                .Append("\" fill-rule=\"evenodd\" stroke-width=\"").Append(line.ToString("0.###", culture))
                .Append("\" d=\"");
            foreach (var c in part.Geometry.TransformedContours(placement))
            {
                AppendPath(sb, c);
            }
            sb.Append("\"/>");

            // A cache hit can also hold null, meaning no interior point was found earlier. In that
            // case the search is not repeated, and no label is drawn.
            if (!Spots.TryGetValue(part.Geometry, out var spot))
            {
                spot = InteriorPoint.Find(part.Geometry.Shape);
                Spots.AddOrUpdate(part.Geometry, spot);
            }
            if (spot is { } raw)
            {
                // The point is stored in the geometry's integer units. It is converted to mm and
                // then moved with the same rotation, mirroring and offset as the placed piece.
                var local = new Point2D(GeoUnits.ToMillimeters(raw.Point.X), GeoUnits.ToMillimeters(raw.Point.Y));
                var world = Similarity2D.FromPlacement(
                    placement.AngleDegrees, placement.Mirror, placement.X, placement.Y).Apply(local);
                // Velikost písma podle vzdálenosti bodu od okraje dílu, v mezích podle rozměru plechu.
                double size = Math.Clamp(GeoUnits.ToMillimeters(raw.Clearance) * 0.9,
                    Math.Max(width, height) / 250.0, Math.Max(width, height) / 40.0);
                labels.Add((world, partNumbers.GetValueOrDefault(placement.PartId).ToString(culture), size));
            }
        }

        sb.Append("</g>");
        // Čísla až za převrácenou skupinou, aby text nebyl zrcadlený.
        foreach (var (at, text, size) in labels)
        {
            // Labels sit outside the flipped group, so their y is flipped by hand as height − y to
            // land on the same spot as the shapes.
            sb.Append(FormattableString.Invariant($"<text x=\"{at.X:0.##}\" y=\"{height - at.Y:0.##}\" font-size=\"{size:0.##}\" text-anchor=\"middle\" dominant-baseline=\"central\" font-family=\"Segoe UI,Arial\" font-weight=\"700\" fill=\"#14181f\">{text}</text>"));
        }
        sb.Append("</svg>");
    }

    /// <summary>Kontura jako data cesty SVG v milimetrech, y nahoru (jako geometrie).</summary>
    private static void AppendPath(StringBuilder sb, Contour contour)
    {
        var culture = CultureInfo.InvariantCulture;
        // The flattening tolerance grows with contour length. Example: a 5,000 mm contour gives
        // 0.002 × 50 = 0.1, while contours up to 2,500 mm stay at the 0.05 floor.
        var points = contour.Flatten(Math.Max(0.05, 0.002 * Math.Max(1, contour.Length / 100)), true);
        // With fewer than two points there is no segment to draw, so nothing is written for this
        // contour.
        if (points.Count < 2)
        {
            return;
        }
        sb.Append('M').Append(points[0].X.ToString("0.##", culture)).Append(' ')
            .Append(points[0].Y.ToString("0.##", culture));
        for (int i = 1; i < points.Count; i++)
        {
            sb.Append('L').Append(points[i].X.ToString("0.##", culture)).Append(' ')
                .Append(points[i].Y.ToString("0.##", culture));
        }
        if (contour.IsClosed)
        {
            sb.Append('Z');
        }
    }

    /// <summary>
    /// Délka přejezdů mezi středy kusů od počátku plechu, vždy k nejbližšímu
    /// dalšímu – není to nejkratší trasa, odhad je proto jen orientační.
    /// </summary>
    private static double Travel(List<Point2D> centers)
    {
        if (centers.Count == 0)
        {
            return 0;
        }
        // This is a greedy nearest-neighbour walk starting from the sheet origin. On a tie the
        // earlier point wins because the comparison is strict. Example: centres (100, 0) and (50,
        // 0) give 50 + 50 = 100 mm. The cost grows with the square of the number of pieces.
        var remaining = new List<Point2D>(centers);
        var current = new Point2D(0, 0);
        double total = 0;
        while (remaining.Count > 0)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < remaining.Count; i++)
            {
                double d = (remaining[i] - current).Length;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            total += bestDistance;
            current = remaining[best];
            remaining.RemoveAt(best);
        }
        return total;
    }

    private static void Kpi(StringBuilder sb, string value, string label) =>
        sb.Append("<div><b>").Append(E(value)).Append("</b><span>").Append(E(label)).Append("</span></div>");

    /// <summary>
    /// Times of an hour or more show whole hours and minutes, so 125.5 min becomes "2 h 05 min".
    /// Shorter times show minutes and seconds, so 12.12 min becomes "12 min 07 s". Remaining
    /// fractions are truncated.
    /// </summary>
    public static string FormatTime(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
            : $"{(int)t.TotalMinutes} min {t.Seconds:00} s";

    private static string N(double v, CultureInfo c) => v.ToString("0.##", c);
    /// <summary>
    /// Every text placed into the HTML goes through this encoding. A null becomes an empty string.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The key is translated first and the result is then HTML-encoded.
    /// </summary>
    private static string H(string key) => E(L.T(key));

    /// <summary>
    /// Mezipaměť bodu pro číslo dílu podle geometrie: bod je v souřadnicích dílu,
    /// nezávisí tedy na natočení ani zrcadlení kusu a hledá se jednou.
    /// </summary>
    private static class Spots
    {
        /// <summary>
        /// ConditionalWeakTable needs a reference type as its value, so the nullable tuple is
        /// wrapped in a class. This also lets a "not found" result of null be cached.
        /// </summary>
        private sealed class Box { public (Point2L Point, double Clearance)? Value; }
        /// <summary>
        /// Entries are keyed by the geometry instance's reference identity and are dropped once
        /// that instance is collected, so the cache does not keep geometries alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PartGeometry, Box> Table = new();

        public static bool TryGetValue(PartGeometry g, out (Point2L Point, double Clearance)? value)
        {
            if (Table.TryGetValue(g, out var box))
            {
                value = box.Value;
                return true;
            }
            value = null;
            return false;
        }

        public static void AddOrUpdate(PartGeometry g, (Point2L Point, double Clearance)? value) =>
            Table.AddOrUpdate(g, new Box { Value = value });
    }
}
