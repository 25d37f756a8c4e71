using System.Globalization;

namespace PelmeTix.Editor;

/// <summary>
/// Mértékegység-kijelzés: a belső egység a mm, a kijelzés felhasználónként mm vagy hüvelyk.
/// </summary>
public sealed class UnitFormatter(UnitSystem units, int decimals)
{
    public UnitSystem Units { get; } = units;
    /// <summary>
    /// Limiting the value to 0..6 keeps the "F" format string valid even for a negative setting.
    /// </summary>
    public int Decimals { get; } = Math.Clamp(decimals, 0, 6);

    public string Symbol => Units == UnitSystem.Inches ? "in" : "mm";

    /// <summary>Belső mm → megjelenítési egység.</summary>
    public double FromMm(double mm) => Units == UnitSystem.Inches ? mm / 25.4 : mm;

    /// <summary>Megjelenítési egység → belső mm.</summary>
    public double ToMm(double value) => Units == UnitSystem.Inches ? value * 25.4 : value;

    /// <summary>Csak a szám, a kiválasztott egységben, a beállított tizedesekkel.</summary>
    public string FormatValue(double mm) => FromMm(mm).ToString("F" + Decimals, CultureInfo.CurrentCulture);

    /// <summary>Szám + mértékegység.</summary>
    public string Format(double mm) => FormatValue(mm) + " " + Symbol;

    /// <summary>Terület; hüvelykben négyzethüvelyk.</summary>
    public string FormatArea(double mm2)
        => Units == UnitSystem.Inches
            ? (mm2 / (25.4 * 25.4)).ToString("F" + Decimals, CultureInfo.CurrentCulture) + " in²"
            : mm2.ToString("F" + Math.Min(Decimals, 1), CultureInfo.CurrentCulture) + " mm²";

    /// <summary>
    /// Hosszú (vágási) hossz: méterben, hüvelykes kijelzésnél lábban, két tizedessel.
    /// </summary>
    public string FormatLong(double mm) => Units == UnitSystem.Inches
        ? (mm / 304.8).ToString("F2", CultureInfo.CurrentCulture) + " ft"
        : (mm / 1000.0).ToString("F2", CultureInfo.CurrentCulture) + " m";

    /// <summary>
    /// Megjelenítési egységben beírt szám beolvasása belső mm értékké.
    /// </summary>
    public bool TryParseToMm(string? text, out double mm)
    {
        mm = 0;
        if (!TryParseNumber(text, out double v))
            return false;

        mm = ToMm(v);
        return true;
    }

    /// <summary>
    /// Szám beolvasása mezőből. Elfogad szóközzel tagolt számot (3 000,5) és nem törő szóközt (U+00A0);
    /// ha a helyi kultúra szerint nem értelmezhető, a vesszőt pontnak véve invariáns kultúrával próbálja.
    /// </summary>
    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Szóköz és U+00A0 (nem törő szóköz) kivétele — ezres tagolás, beillesztés után is.
        string t = text.Trim().Replace(" ", "", StringComparison.Ordinal).Replace('\u00A0'.ToString(), "", StringComparison.Ordinal);

        // Infinity and NaN are rejected even when the text parses, so callers always get a finite
        // value.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
            return true;

        // If the local culture fails, a decimal comma is retried as a point. For example, "2,5"
        // under a culture with a point separator becomes 2.5.
        t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }
}
