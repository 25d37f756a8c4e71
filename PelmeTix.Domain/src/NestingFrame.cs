using System.Collections.Immutable;
using System.Linq;
using System.Collections.Generic;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>
/// The nester runs ONE canonical fill per gravity (primary front = min-x/
/// min-y; Right/Top reversed).  <see cref="NestingSettings.StartAtFarSide"/>
/// chooses the orientation: when set, the whole job is computed in a canonical
/// frame mapped onto the sheet by the axis mirroring
/// (<see cref="AxesFor"/>) and translated back afterwards.
///
/// Two justifications keep this exact for every pipeline stage:
/// - The candidate set is symmetric under the lane mirroring
///   (rotation list closed under negation via axis-angle normalization), so
///   the canonical nests form exactly the mirror image of the far-start ones.
/// - Placement is translation-invariant on an infinite sheet: the
///   frontier/profile start is corner-invariant, Phase B (guillotine, margin
///   scaling) uses symmetric gaps, and Phase B2 depth-first search is
///   symmetric under any center-preserving isometry.  Part boundary outlines
///   are corner-anchored, so geometry relation skips remain exactly
///   invariant; a full zero-gap overlap query could only add skips between
///   already-adjacent outlines, never change an actual placement.
///
/// This type holds the part and stock size snapshots needed to map layouts
/// between the canonical frame and the sheet; it is thread-confined
/// to the optimization run.
/// </summary>
public sealed class NestingFrame
{
    /// <summary>
    /// Extents are keyed by ID and snapshotted once, so later edits to the state do not change how
    /// a layout maps back.
    /// </summary>
    private readonly Dictionary<Guid, (double W, double H)> _parts = new();
    private readonly Dictionary<Guid, (double W, double H)> _stocks = new();

    private NestingFrame(MirrorMode axes)
    {
        Axes = axes;
    }

    /// <summary>Axes mirrored to orient the canonical frame onto the sheet.</summary>
    public MirrorMode Axes { get; }

    /// <summary>Whether the frame is the identity (no mirroring).</summary>
    public bool IsIdentity => Axes == MirrorMode.None;

    /// <summary>
    /// A frame with both flags set is a 180° turn, so rotation angles are kept; only a single flip
    /// reverses rotation sense.
    /// </summary>
    private bool FlipX => (Axes & MirrorMode.Horizontal) != 0;
    private bool FlipY => (Axes & MirrorMode.Vertical) != 0;
    private bool Single => Axes is MirrorMode.Horizontal or MirrorMode.Vertical;

    /// <summary>
    /// The axes to mirror that orient the canonical fill onto the selected
    /// start corner: X when the fill starts on the right (Right gravity, or a
    /// far start under a vertical gravity), Y when it starts at the top (Top
    /// gravity, or a far start under a horizontal gravity).
    /// </summary>
    public static MirrorMode AxesFor(NestingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var g = settings.Gravity;
        // A far start moves the first lane across the axis perpendicular to the lanes: X for
        // vertical gravities, Y for horizontal ones.
        var atFarX = g == NestingGravity.Right || (!g.IsHorizontal() && settings.StartAtFarSide);
        // Example: Left with StartAtFarSide gives Y only; Top without a far start also gives Y
        // only.
        var atFarY = g == NestingGravity.Top || (g.IsHorizontal() && settings.StartAtFarSide);
        return (atFarX ? MirrorMode.Horizontal : MirrorMode.None)
            | (atFarY ? MirrorMode.Vertical : MirrorMode.None);
    }

    /// <summary>
    /// Builds the frame and snapshots the part and stock extents, rounded to
    /// the internal geometry grid.
    /// </summary>
    public static NestingFrame For(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The axes come from the original settings and must be fixed before ToCanonical rewrites
        // Gravity and StartAtFarSide.
        var frame = new NestingFrame(AxesFor(state.Nesting));
        foreach (var part in state.Parts)
        {
            // Sizes are rounded through the internal grid so the W and H mirror arithmetic matches
            // the geometry the optimizer sees.
            frame._parts[part.Id] = (Rounded(part.Geometry.WidthMm), Rounded(part.Geometry.HeightMm));
        }
        foreach (var stock in state.SheetStocks)
        {
            frame._stocks[stock.Id] = (Rounded(stock.WidthMm), Rounded(stock.HeightMm));
        }

        return frame;
    }

    /// <summary>
    /// Maps the state into the canonical (primary-front) frame for the
    /// optimizer.  The identity frame only canonicalizes the nesting settings
    /// and keeps parts, stocks and layout as they are.
    /// </summary>
    public ProjectState ToCanonical(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The optimizer always gets Left or Bottom with a near start; the real corner lives only
        // in Axes.
        var settings = state.Nesting with
        {
            Gravity = state.Nesting.Gravity.Canonical(),
            StartAtFarSide = false,
        };
        if (IsIdentity)
        {
            // The identity frame skips the layout mapping, which matches FromCanonical returning
            // its input unchanged.
            return state with { Nesting = settings };
        }

        var parts = state.Parts
            .Select(p => p with
            {
                Geometry = p.Geometry.Mirrored(Axes, p.Geometry.WidthMm, p.Geometry.HeightMm),
                Rotation = Single ? Negated(p.Rotation) : p.Rotation,
            })
            .ToImmutableList();
        var stocks = state.SheetStocks.Select(s =>
        {
            // Keepouts are mirrored into Defects on the same sheet width, e.g. on a 1000 mm sheet
            // with FlipX a zone at X 100, width 50 moves to X 850.
            if (s.Keepouts.Count > 0)
            {
                // The optimizer deliberately ignores zones and edge clearances;
                // this canonical scratch stock must not retain pre-mirror
                // diagnostics for whichever construction inspects it first.
                s = s with
                {
                    Defects = s.Keepouts
                        .Select(z => new SheetZone(
                            FlipX ? s.WidthMm - z.X - z.WidthMm : z.X,
                            FlipY ? s.HeightMm - z.Y - z.HeightMm : z.Y,
                            z.WidthMm,
                            z.HeightMm))
                        .ToImmutableList(),
                    EdgeLeftMm = 0,
                    EdgeRightMm = 0,
                    EdgeBottomMm = 0,
                    EdgeTopMm = 0,
                };
            }
            // The outline is mirrored inside the stock's own extents, so the sheet rectangle keeps
            // its origin.
            return s.Outline is null
                ? s
                : s with { Outline = s.Outline.Mirrored(Axes, s.WidthMm, s.HeightMm) };
        }).ToImmutableList();
        return state with
        {
            Parts = parts,
            SheetStocks = stocks,
            Nesting = settings,
            Layout = Map(state.Layout, toCanonical: true),
        };
    }

    /// <summary>
    /// Maps optimizer output back onto the chart corner. Identity frames return the
    /// layout zero-copy; every other frame has already snapshotted the exact stock
    /// extents needed to invert the relation.
    /// </summary>
    public NestingLayout FromCanonical(NestingLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Non-identity mapping depends on the stock and part snapshots taken in For; IDs missing
        // from them are passed through unmapped.
        return IsIdentity ? layout : Map(layout, toCanonical: false);
    }

    private NestingLayout Map(NestingLayout layout, bool toCanonical)
    {
        var sheets = layout.Sheets.Select(sheet =>
        {
            if (!_stocks.TryGetValue(sheet.SheetStockId, out var size))
            {
                // A sheet whose stock was not snapshotted is returned as is, placements included.
                return sheet;
            }
            return sheet with
            {
                Placements = sheet.Placements
                    .Select(p => Map(p, size, toCanonical))
                    .ToImmutableList(),
            };
        }).ToImmutableList();
        return layout with { Sheets = sheets };
    }

    private Placement Map(
        Placement p,
        (double W, double H) sheet,
        bool toCanonical)
    {
        if (!_parts.TryGetValue(p.PartId, out var size))
        {
            // Placements of parts not in the snapshot stay in sheet coordinates.
            return p;
        }

        // Logical bbox is [0,W]x[0,H]; mirroring maps it to [W-x, W] on the
        // flipped axis, preserving the anchored convention exactly.
        var logicalMin = new Point2D(FlipX ? size.W : 0, FlipY ? size.H : 0);
        if (toCanonical)
        {
            // C = T^{-1} o P: the target point under this placement must land
            // on the mirrored sheet.  Mirroring negates rotation for single
            // axis and is invariant under double flips.
            var angle = Single ? Opposite(p.AngleDegrees) : p.AngleDegrees;
            // The transform is built at the origin so that t is just the offset of the mirrored
            // bbox corner from the anchor.
            var sim = Similarity2D.FromPlacement(angle, p.Mirror, 0, 0);
            var t = sim.Apply(logicalMin);
            // Example: sheet W 1000, X 200 with FlipX gives tx 800 before the rotated corner
            // offset is subtracted.
            var tx = FlipX ? sheet.W - p.X : p.X;
            var ty = FlipY ? sheet.H - p.Y : p.Y;
            return p with { AngleDegrees = angle, X = tx - t.X, Y = ty - t.Y };
        }

        // P = T o R^{-1}: recover C then mirror it across the sheet.
        var back = Similarity2D.FromPlacement(p.AngleDegrees, p.Mirror, 0, 0);
        var u = back.Apply(logicalMin);
        // Adds back the corner offset removed on the way in, so mapping in and then out returns
        // the original X and Y up to rounding.
        var px = u.X + p.X;
        var py = u.Y + p.Y;
        return p with
        {
            AngleDegrees = Single ? Opposite(p.AngleDegrees) : p.AngleDegrees,
            X = FlipX ? sheet.W - px : px,
            Y = FlipY ? sheet.H - py : py,
        };
    }

    /// <summary>
    /// The result is always List mode, even for a policy with another mode, because an explicit
    /// negated list is the only way to reverse a general angle set.
    /// </summary>
    private static RotationPolicy Negated(RotationPolicy r)
    {
        return r with
        {
            Mode = RotationMode.List,
            Angles = r.GetAllowedAngles().Select(a => Opposite(a)).ToImmutableArray(),
            PreferredAngle = Opposite(r.PreferredAngle),
        };
    }

    /// <summary>
    /// Normalizing the input first keeps 360 - a in range for negative or large angles, e.g. -90
    /// gives 90 and 0 stays 0.
    /// </summary>
    private static double Opposite(double angle) =>
        RotationPolicy.Normalize(360.0 - RotationPolicy.Normalize(angle));

    /// <summary>
    /// Converts to internal units and back so the value snaps to the grid that the geometry uses.
    /// </summary>
    private static double Rounded(double mm) =>
        GeoUnits.ToMillimeters(GeoUnits.ToInternal(mm));
}
