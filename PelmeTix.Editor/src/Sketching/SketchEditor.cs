/*
 * Holds the sketch editor's tool defaults, selection and per-colour display modes, and turns user
 * commands into new immutable Sketch values. Edits build a new sketch with Replace, Remove or
 * AddRange and pass it to Apply when anything changed; otherwise they only raise Changed so views
 * can refresh. Each colour layer maps to a ColorMode (cut, line or fill), taken from _colorMode or
 * inferred from the entities on that layer. SetColorMode and SetColor rewrite Layer and Fill to
 * match that mode. Preferences round-trip through ToPreferences and ApplyPreferences, which clamps
 * incoming values.
 */
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    private (Point2D center, double radius)? _dimCircle;

    private Point2D? _chainStart;

    private Point2D? _lastTangent;

    private RelatePick? _smart1;

    private SketchPointRef? _smartPoint2;

    private Guid? _smartLine2;

    private (Guid entity, Point2D at)? _cornerFirst;

    private bool? _mirrorAxis;

    private (SketchPointRef pt, Point2D orig)? _pointDrag;

    private Guid? _radiusDrag;

    /// <summary>
    /// Last outline result, reused only when the font spec, text and weld flag all match the
    /// current request.
    /// </summary>
    private (SketchFontSpec Spec, string Text, bool Weld, IReadOnlyList<SketchEntity> shapes)? _outlineCache;

    public const int MaxAutoRelateEntities = 300;

    public SnapSettings Snap { get; set; } = new();

    public double TextHeight { get; set; } = 10;

    public string TextFont { get; set; } = "";

    public bool TextWeld { get; set; } = true;

    public bool TextCut { get; set; } = true;

    public bool TextFill { get; set; } = true;

    public double FilletRadius { get; set; } = 5;

    public double ChamferSize { get; set; } = 5;

    public int PolygonSides { get; set; } = 6;

    public double SlotWidth { get; set; } = 10;

    public double PerforationDash { get; set; } = 20;

    public double PerforationGap { get; set; } = 10;

    public bool PerforationGapAtEnds { get; set; } = true;

    public double LineWidth { get; set; } = 1.0;

    public double DimensionWidth { get; set; } = 0.7;

    public int StarPoints { get; set; } = 5;

    public double StarInnerRatio { get; set; } = 0.45;

    public bool IntelliSketch { get; set; } = true;

    /// <summary>
    /// Colour layers whose mode was set explicitly; any layer missing here has its mode inferred by
    /// GetColorMode.
    /// </summary>
    private readonly Dictionary<int, ColorMode> _colorMode = [];
    private readonly List<Point2D> _tracked = [];

    public bool ShowRelations { get; set; } = true;

    public double GlyphOffset { get; set; } = 3.0;

    private Sketch _clipboard = Sketch.Empty;

    public HashSet<Guid> Selection { get; } = [];

    public HashSet<int> HiddenColors { get; } = [];

    public HashSet<int> LockedColors { get; } = [];

    public HashSet<Guid> LockedEntities { get; } = [];

    private double? _typedLength;

    private double? _lastCircleRadius;

    private double? _repeatCircle;

    /// <summary>
    /// Stores the new text defaults, then rewrites every selected SketchText. A cut text goes on
    /// the Cut layer unfilled; otherwise it goes on Marking with Fill taken from fill. For example,
    /// cut=false and fill=true gives a filled marking text. Returns how many texts were rewritten.
    /// </summary>
    public int SetTextMode(bool cut, bool fill)
    {
        TextCut = cut;
        TextFill = fill;
        var next = Sketch;
        var n = 0;
        foreach (var old in Sketch.Entities.OfType<SketchText>().Where(t => Selection.Contains(t.Id)))
        {
            var text = old with
            {
                Layer = cut ? SketchLayer.Cut : SketchLayer.Marking,
                Fill = !cut && fill,
            };
            next = next.Replace(text);
            n++;
        }
        // Apply is skipped when no text was rewritten, but Changed still fires so views pick up
        // the new TextCut/TextFill defaults.
        if (n > 0)
        {
            Apply(next);
        }
        else
        {
            Changed?.Invoke();
        }
        return n;
    }

    public Func<SketchFontSpec, string, IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>>>? FontOutlines { get; set; }

    private Sketch? _displaySource;

    private Sketch? _displayResult;

    private int _displayVersion = -1;

    private int _visibilityVersion = 0;
    private Sketch? _wandBase;
    private Sketch? _wandLast;
    private List<Guid> _wandIds;

    /// <summary>
    /// Returns null when no font is chosen or no outline callback is set. The text is placed at the
    /// default point, and the result comes from the cache when nothing relevant changed.
    /// </summary>
    private IReadOnlyList<SketchEntity>? OutlineTextAtOrigin(string text)
    {
        if (string.IsNullOrWhiteSpace(TextFont) || FontOutlines is null)
        {
            return null;
        }
        var spec = new SketchFontSpec(TextFont, TextBold, TextItalic, TextHeight, TextSpacing);
        if (_outlineCache is { } cached && cached.Spec == spec && cached.Text == text && cached.Weld == TextWeld)
        {
            return cached.shapes;
        }
        var shapes = SketchAdvanced.OutlineText(FontOutlines(spec, text), default, TextWeld);
        _outlineCache = (spec, text, TextWeld, shapes);
        return shapes;
    }

    /// <summary>
    /// Nudges the defaults used for the pending text. A spacing change needs an outline font and
    /// returns false before the height is touched, even if a height change was also given. Height
    /// is rounded to two decimals and floored at 1, so 1.3 with a change of -0.5 gives 1, not 0.8.
    /// </summary>
    public bool AdjustPendingText((double spacing, double height) change)
    {
        if (PendingText is null || (change.spacing == 0 && change.height == 0))
        {
            return false;
        }
        if (change.spacing != 0)
        {
            if (string.IsNullOrWhiteSpace(TextFont))
            {
                return false;
            }
            TextSpacing = Math.Round(TextSpacing + change.spacing, 2);
        }
        if (change.height != 0)
        {
            TextHeight = Math.Max(1, Math.Round(TextHeight + change.height, 2));
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Despite its name, this returns a single SketchText entity rather than paths; it is null when
    /// no outline font or callback is available.
    /// </summary>
    private IReadOnlyList<SketchEntity>? OutlineText(string text, Point2D at)
    {
        if (string.IsNullOrWhiteSpace(TextFont) || FontOutlines is null)
        {
            return null;
        }
        // Sets the shared outline provider only if none has been set yet.
        SketchFonts.Outlines ??= FontOutlines;
        // && binds tighter than ||. The text is cut only when TextCut is on and the current colour
        // is in Cut mode. It is filled when it is not cut and fill is wanted, or whenever the
        // colour is in Fill mode.
        var t = new SketchText(at, TextHeight, text)
        {
            Font = TextFont,
            Bold = TextBold,
            Italic = TextItalic,
            Spacing = TextSpacing,
            Weld = TextWeld,
            Layer = TextCut && GetColorMode(CurrentColor) == ColorMode.Cut ? SketchLayer.Cut : SketchLayer.Marking,
            ColorLayer = CurrentColor,
            Fill = !TextCut && TextFill || GetColorMode(CurrentColor) == ColorMode.Fill,
        };
        return [t];
    }

    private bool ColorIsFill => GetColorMode(CurrentColor) == ColorMode.Fill;

    /// <summary>
    /// Removes every selected text and adds its geometry in its place, grouped per text. The
    /// selection then holds the new entities. Returns the number of texts converted, or 0 with no
    /// change when none were selected.
    /// </summary>
    public int ConvertSelectedTextToPaths()
    {
        var texts = Sketch.Entities.OfType<SketchText>()
            .Where(t => Selection.Contains(t.Id)).ToList();
        if (texts.Count == 0)
        {
            return 0;
        }
        var next = Sketch.Remove(texts.Select(t => t.Id).ToList());
        Selection.Clear();
        foreach (var t in texts)
        {
            // Outline-font texts come from SketchFonts.Paths. Stroke-font texts are rendered
            // around their rotated centre, and each segment is turned into an entity by CurveText.
            var shapes = t.IsOutlineFont
                ? SketchFonts.Paths(t)
                : StrokeFont.Render(t.Text, TextCenterOf(t), t.Height, t.RotationDegrees)
                    .SelectMany(c => c.Segments)
                    .Select(s => CurveText(t, s))
                    .ToList();
            var grouped = SketchOps.Grouped(shapes);
            next = next.AddRange(grouped);
            foreach (var e in grouped)
            {
                Selection.Add(e.Id);
            }
        }
        Apply(next);
        return texts.Count;
    }

    /// <summary>
    /// Rotates the half-extent vector (width/2, height/2) by the text's rotation and adds it to
    /// Position. For rotation 90, width 20 and height 10, the offset is (10·0 − 5·1, 10·1 + 5·0) =
    /// (−5, 10).
    /// </summary>
    private static Point2D TextCenterOf(SketchText t)
    {
        double rx = t.RotationDegrees * Math.PI / 180.0;
        double hw = t.Width / 2, hh = t.Height / 2;
        return new Point2D(
            t.Position.X + hw * Math.Cos(rx) - hh * Math.Sin(rx),
            t.Position.Y + hw * Math.Sin(rx) + hh * Math.Cos(rx));
    }

    /// <summary>
    /// Works only when exactly one entity is selected and it is a SketchText. Spacing changes are
    /// refused for stroke fonts. Height is rounded to two decimals with a minimum of 1, and spacing
    /// is rounded the same way.
    /// </summary>
    public bool AdjustSelectedText((double spacing, double height) change)
    {
        if ((change.spacing == 0 && change.height == 0)
            || Selection.Count != 1
            || Sketch.Find(Selection.First()) is not SketchText t)
        {
            return false;
        }
        if (change.spacing != 0 && !t.IsOutlineFont)
        {
            return false;
        }
        Apply(Sketch.Replace(t with
        {
            Spacing = Math.Round(t.Spacing + change.spacing, 2),
            Height = Math.Max(1, Math.Round(t.Height + change.height, 2)),
        }));
        return true;
    }

    public double CornerRadius { get; set; }

    /// <summary>
    /// Splits _colorMode into sorted filled and engraved colour lists; colours explicitly set to
    /// Cut are not saved.
    /// </summary>
    public SketchPreferences ToPreferences() => new()
    {
        FilletRadius = FilletRadius,
        ChamferSize = ChamferSize,
        CornerRadius = CornerRadius,
        SlotWidth = SlotWidth,
        PerforationDash = PerforationDash,
        PerforationGap = PerforationGap,
        PerforationGapAtEnds = PerforationGapAtEnds,
        PolygonSides = PolygonSides,
        StarPoints = StarPoints,
        StarInnerRatio = StarInnerRatio,
        CurrentColor = CurrentColor,
        FilledColors = _colorMode.Where(p => p.Value == ColorMode.Fill).Select(p => p.Key).Order().ToArray(),
        EngravedColors = _colorMode.Where(p => p.Value == ColorMode.Line).Select(p => p.Key).Order().ToArray(),
        LineWidth = LineWidth,
        DimensionWidth = DimensionWidth,
    };

    /// <summary>
    /// Zero or negative sizes keep the current value, and counts, ratios, colour and widths are
    /// clamped to fixed ranges. _colorMode is cleared first so colours not listed fall back to
    /// inference.
    /// </summary>
    public void ApplyPreferences(SketchPreferences p)
    {
        FilletRadius = p.FilletRadius > 0 ? p.FilletRadius : FilletRadius;
        ChamferSize = p.ChamferSize > 0 ? p.ChamferSize : ChamferSize;
        CornerRadius = Math.Max(0, p.CornerRadius);
        SlotWidth = p.SlotWidth > 0 ? p.SlotWidth : SlotWidth;
        PerforationDash = p.PerforationDash > 0 ? p.PerforationDash : PerforationDash;
        PerforationGap = p.PerforationGap > 0 ? p.PerforationGap : PerforationGap;
        PerforationGapAtEnds = p.PerforationGapAtEnds;
        PolygonSides = Math.Clamp(p.PolygonSides, 3, 360);
        StarPoints = Math.Clamp(p.StarPoints, 3, 100);
        StarInnerRatio = Math.Clamp(p.StarInnerRatio, 0.05, 0.95);
        CurrentColor = Math.Clamp(p.CurrentColor, -1, 29);
        _colorMode.Clear();
        foreach (var c in p.EngravedColors)
        {
            _colorMode[c] = ColorMode.Line;
        }
        // Filled colours are written after engraved ones, so a colour listed in both ends up as
        // Fill.
        foreach (var c in p.FilledColors)
        {
            _colorMode[c] = ColorMode.Fill;
        }
        LineWidth = Math.Clamp(p.LineWidth, 0.25, 6);
        DimensionWidth = Math.Clamp(p.DimensionWidth, 0.25, 6);
    }

    public double PolarStep { get; set; }

    public bool ConstructionMode { get; set; }

    public int CurrentColor { get; set; }

    /// <summary>
    /// A negative layer is always Cut. Otherwise an explicit mode wins. If there is none, the mode
    /// is inferred from the non-construction geometry and text on that layer.
    /// </summary>
    public ColorMode GetColorMode(int colorLayer)
    {
        if (colorLayer < 0)
        {
            return ColorMode.Cut;
        }
        if (_colorMode.TryGetValue(colorLayer, out var m))
        {
            return m;
        }
        var group = Sketch.Entities
            .Where(e => e.ColorLayer == colorLayer
                        && (SketchRefs.IsGeometry(e) || e is SketchText)
                        && e.Layer != SketchLayer.Construction)
            .ToList();
        // Any filled entity makes the layer Fill; a non-empty layer with every entity on Marking
        // is Line; anything else, including an empty layer, is Cut.
        if (group.Any(e => e.Fill))
        {
            return ColorMode.Fill;
        }
        if (group.Count > 0 && group.All(e => e.Layer == SketchLayer.Marking))
        {
            return ColorMode.Line;
        }
        return ColorMode.Cut;
    }

    /// <summary>
    /// Maps a mode onto an entity's Layer and Fill flags; HasMode below checks exactly the same
    /// pairs, so SetColorMode only touches entities that actually differ.
    /// </summary>
    private static SketchEntity WithMode(SketchEntity e, ColorMode mode) => mode switch
    {
        ColorMode.Line => e with { Layer = SketchLayer.Marking, Fill = false },
        ColorMode.Fill => e with { Layer = SketchLayer.Marking, Fill = true },
        _ => e with { Layer = SketchLayer.Cut, Fill = false },
    };

    private static bool HasMode(SketchEntity e, ColorMode mode) => mode switch
    {
        ColorMode.Line => e.Layer == SketchLayer.Marking && !e.Fill,
        ColorMode.Fill => e.Layer == SketchLayer.Marking && e.Fill,
        _ => e.Layer == SketchLayer.Cut && !e.Fill,
    };

    /// <summary>
    /// Records the mode even when no entity needs rewriting, so later inference is bypassed.
    /// Construction entities and anything that is neither geometry nor text are left alone.
    /// Negative layers are ignored and return 0.
    /// </summary>
    public int SetColorMode(int colorLayer, ColorMode mode)
    {
        if (colorLayer < 0)
        {
            return 0;
        }
        _colorMode[colorLayer] = mode;
        var next = Sketch;
        var n = 0;
        foreach (var e in Sketch.Entities.Where(e => e.ColorLayer == colorLayer
                     && e.Layer != SketchLayer.Construction
                     && (SketchRefs.IsGeometry(e) || e is SketchText)
                     && !HasMode(e, mode)))
        {
            next = next.Replace(WithMode(e, mode));
            n++;
        }
        if (n > 0)
        {
            Apply(next);
        }
        else
        {
            Changed?.Invoke();
        }
        return n;
    }

    /// <summary>
    /// Turning fill off selects Line mode, not Cut.
    /// </summary>
    public int SetColorFill(int colorLayer, bool fill) => SetColorMode(colorLayer, fill ? ColorMode.Fill : ColorMode.Line);

    /// <summary>
    /// Null for negative layers, which have no fill setting.
    /// </summary>
    public bool? ColorFill(int colorLayer) => colorLayer < 0 ? null : GetColorMode(colorLayer) == ColorMode.Fill;

    /// <summary>
    /// Makes colorLayer the current colour and moves selected entities onto it, skipping dimensions
    /// and entities already on that layer. The target mode is read once, from the sketch before
    /// these moves.
    /// </summary>
    public int SetColor(int colorLayer)
    {
        CurrentColor = colorLayer;
        var m = GetColorMode(colorLayer);
        var next = Sketch;
        var n = 0;
        foreach (var e in Selection)
        {
            if (next.Find(e) is { } s && s is not SketchDimension && s.ColorLayer != colorLayer)
            {
                var ns = s with { ColorLayer = colorLayer };
                // Only non-construction geometry and text take on the target layer's mode; other
                // entities only change ColorLayer.
                next = next.Replace(s.Layer != SketchLayer.Construction && (SketchRefs.IsGeometry(s) || s is SketchText) ? WithMode(ns, m) : ns);
                n++;
            }
        }
        if (n > 0)
        {
            Apply(next);
        }
        else
        {
            Changed?.Invoke();
        }
        return n;
    }

    public ConstraintKind RelateKind { get; set; }

    public DimensionOrientation SmartOrientation { get; set; }

    public bool RectangleFromCenter { get; set; }

    public bool CircleByThreePoints { get; set; }

    public bool ArcByCenter { get; set; }

    public bool LineArcMode { get; set; }

    public double? LockLength { get; set; }

    public double? LockAngle { get; set; }

    public double? TypedLength => _typedLength;

    public IReadOnlyList<Point2D> Tracked => _tracked;

    public double? LockDiameter { get; set; }

    public double? LockWidth { get; set; }

    public double? LockHeight { get; set; }

    public Sketch? DragPreview { get; private set; }

    public string? MeasureText { get; private set; }

    public (Point2D a, Point2D b)? SelectionWindow { get; private set; }

    public Point2D? DragOffset { get; private set; }

    public SnapResult Cursor { get; private set; }

    public IReadOnlyList<Point2D> Pending => _pending;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    private readonly Stack<Sketch> _undo = new();
    private readonly Stack<Sketch> _redo = new();
    private readonly List<Point2D> _pending = [];

    private SketchTool _tool = SketchTool.Line;

    public event Action? Changed;

    public bool IsDirty { get; set; }

    public bool Ortho { get; set; }

    public bool TextBold { get; set; }

    public bool TextItalic { get; set; }

    public double TextSpacing { get; set; }

    public double? RepeatCircleRadius => _repeatCircle;

    /// <summary>
    /// Returns false in Select mode so the caller can handle the click. With points pending, or a
    /// repeat radius armed under another tool, it cancels. With the centre-radius Circle tool and
    /// nothing pending, it arms a repeat of the last circle radius.
    /// </summary>
    public bool RightClick()
    {
        if (_tool == SketchTool.Select)
        {
            return false;
        }
        if (_pending.Count > 0 || (_repeatCircle is not null && _tool != SketchTool.Circle))
        {
            Cancel();
        }
        else if (_tool == SketchTool.Circle && !CircleByThreePoints && _lastCircleRadius is { } r)
        {
            _repeatCircle = r;
        }
        Changed?.Invoke();
        return true;
    }

    private readonly List<RelatePick> _relatePicks = [];

    /// <summary>
    /// A null sketch starts the editor with an empty sketch.
    /// </summary>
    public SketchEditor(Sketch? sketch = null)
    {
        Sketch = sketch ?? Sketch.Empty;
    }

    public Sketch Sketch { get; private set; }

    /// <summary>
    /// Cancel runs even when the same tool is set again. Choosing any tool but Select also empties
    /// the selection.
    /// </summary>
    public SketchTool Tool
    {
        get => _tool;
        set
        {
            _tool = value;
            Cancel();
            if (value != SketchTool.Select)
            {
                Selection.Clear();
            }
        }
    }
}
