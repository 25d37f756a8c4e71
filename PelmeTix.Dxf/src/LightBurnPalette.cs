using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelmeTix.Dxf;

/// <summary>
/// LightBurn's fixed 30-colour layer palette. Used to map each placement's fill colour
/// onto a .lbrn2 cut layer.
/// </summary>
public static class LightBurnPalette {
    /// <summary>The 30 colours as 0xRRGGBB, in LightBurn's own layer order.</summary>
    public static IReadOnlyList<int> Colors { get; } =
    [
        0x000000, 0x0000FF, 0xFF0000, 0x00E000, 0xD0D000, 0xFF8000, 0x00E0E0, 0xFF00FF,
        0xB4B4B4, 0x0000A0, 0xA00000, 0x00A000, 0xA0A000, 0xC08000, 0x00A0FF, 0xA000A0,
        0x808080, 0x7D87B9, 0xBB7784, 0x4A6FE3, 0xD33F6A, 0x8CD78C, 0xF0B98D, 0xF6C4E1,
        0xFA9ED4, 0x500A78, 0xB45A00, 0x004754, 0x86FA88, 0xFFDB66
    ];

    /// <summary>A set of CSS/HTML named colours, parsed without a colour library.</summary>
    static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase) {
        ["black"] = 0x000000, ["blue"] = 0x0000FF, ["red"] = 0xFF0000, ["lime"] = 0x00FF00,
        ["green"] = 0x008000, ["yellow"] = 0xFFFF00, ["orange"] = 0xFFA500, ["cyan"] = 0x00FFFF,
        ["aqua"] = 0x00FFFF, ["magenta"] = 0xFF00FF, ["fuchsia"] = 0xFF00FF, ["gray"] = 0x808080,
        ["grey"] = 0x808080, ["silver"] = 0xC0C0C0, ["navy"] = 0x000080, ["maroon"] = 0x800000,
        ["olive"] = 0x808000, ["purple"] = 0x800080, ["teal"] = 0x008080, ["white"] = 0xFFFFFF
    };

    /// <summary>
    /// Parses a #RGB/#RRGGBB, rgb()/rgba(), or named colour and returns the index of the
    /// LightBurn palette entry nearest to it in RGB distance, or -1 if the string can't be parsed.
    /// </summary>
    public static int Nearest(string? color) {
        // An unparseable colour gives -1 rather than a palette index, so callers must check for it
        // before indexing.
        if (Parse(color) is not int rgb) { return -1; }
        return NearestRgb(rgb);
    }

    /// <summary>Index of the <see cref="Colors"/> entry nearest to a 0xRRGGBB value in RGB distance.</summary>
    public static int NearestRgb(int rgb) {
        // The top byte is masked off, so any alpha or sign bits above 0xRRGGBB are ignored.
        int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
        int best = -1;
        long bestDist = long.MaxValue;
        for (int i = 0; i < Colors.Count; i++) {
            // The squared differences are worked in long. Skipping the square root keeps the same
            // ordering.
            long dr = r - ((Colors[i] >> 16) & 0xFF),
                dg = g - ((Colors[i] >> 8) & 0xFF),
                db = b - (Colors[i] & 0xFF),
                dist = dr * dr + dg * dg + db * db;
            // The strict less-than means that on a tie the earlier palette entry wins, so layer
            // order breaks ties.
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        // This is -1 only if Colors were empty. With 30 entries a real index is always returned.
        return best;
    }

    /// <summary>A #RRGGBB string for a layer index, for the thumbnail, clamped to the palette.</summary>
    public static string Hex(int layer) =>
        "#" + Colors[Math.Clamp(layer, 0, Colors.Count - 1)].ToString("X6", CultureInfo.InvariantCulture);

    static int? Parse(string? color) {
        if (string.IsNullOrWhiteSpace(color)) { return null; }
        string s = color.Trim();

        // Six-digit hex, or three-digit hex expanded to six.
        if (s.StartsWith('#')) {
            string hex = s[1..];
            // Each digit is doubled, so "#F80" becomes "FF8800".
            if (hex.Length == 3) { hex = string.Concat(hex.Select(c => new string(c, 2))); }
            // Requiring exactly six digits rejects "#RRGGBBAA" and similar forms. Six hex digits
            // always fit in an int without overflow.
            return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
                ? v : null;
        }

        if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase)) {
            int open = s.IndexOf('(');
            int close = s.IndexOf(')');
            if (open < 0 || close <= open) { return null; }
            // Only the first three components are read, so any alpha in rgba() is ignored.
            string[] parts = s[(open + 1)..close].Split(',');
            if (parts.Length < 3) { return null; }

            int rgb = 0;
            for (int i = 0; i < 3; i++) {
                string p = parts[i].Trim();
                bool percent = p.EndsWith('%');
                if (!double.TryParse(percent ? p[..^1] : p, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) { return null; }
                // A percentage is scaled to 0-255 and out-of-range values are clamped. Math.Round
                // rounds halves to even, so 50% gives 127.5 and then 128.
                int v = (int)Math.Round(Math.Clamp(percent ? n * 2.55 : n, 0, 255));
                // Shifting before each OR builds 0xRRGGBB in r, g, b order.
                rgb = (rgb << 8) | v;
            }
            return rgb;
        }

        // The lookup ignores case. An unknown name gives null, which Nearest turns into -1.
        return Named.TryGetValue(s, out var colour) ? colour : null;
    }
}
