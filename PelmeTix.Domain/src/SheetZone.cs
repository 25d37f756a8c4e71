using System.Collections.Immutable;

namespace PelmeTix.Domain;

/// <summary>
/// A usable rectangle inside a mixed-use sheet — where the operator
/// said these parts may go. Coordinates follow the document's
/// bottom-left convention.
/// </summary>
public sealed record SheetZone(double X, double Y, double WidthMm, double HeightMm)
{
    /// <summary>
    /// Parses "x,y,w,h" entries, semicolon- or newline-separated —
    /// one zone per physically distinct region. <paramref name="parse"/>
    /// is the host's number parser (invariant/current culture), which
    /// keeps Domain free of globalization decisions. A bad entry stops
    /// the whole list: a partially applied zone set would silently
    /// nest into the wrong place and nobody would notice.
    /// </summary>
    public static bool TryParseList(string? text, Func<string, double?> parse,
        out ImmutableList<SheetZone> zones, out string badEntry)
    {
        ArgumentNullException.ThrowIfNull(parse);

        zones = ImmutableList<SheetZone>.Empty;
        badEntry = "";

        // Null text counts as empty and returns true with no zones. A CRLF pair leaves an empty
        // piece between its two characters, which RemoveEmptyEntries drops.
        var entries = (text ?? "").Split(new[] { '\n', '\r', ';' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var entry in entries)
        {
            // A null separator array splits on any whitespace.
            var values = entry.Split((char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries)
                .Select(parse).ToList();
            // Width and height must be positive, while X and Y may be zero or negative. For
            // example, "0 0 0 5" is rejected.
            if (values.Count != 4 || values.Any(x => x is null)
                || values[2] <= 0 || values[3] <= 0)
            {
                badEntry = entry;
                return false;
            }

            zones = zones.Add(new SheetZone(values[0]!.Value, values[1]!.Value,
                values[2]!.Value, values[3]!.Value));
        }

        return true;
    }
}
