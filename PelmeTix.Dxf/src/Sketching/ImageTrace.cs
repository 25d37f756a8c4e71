using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Parameters for tracing the silhouette of an image.
/// </summary>
/// <param name="Threshold">Brightness threshold (0–255) from which the pixel is
/// considered to be the object; Invert inverts the interpretation.</param>
/// <param name="Invert">Dark line on a light background (drawn image).</param>
/// <param name="IgnoreBelow">Minimum contour length in pixels; shorter contours
/// are discarded as noise.</param>
/// <param name="Smooth">Contour smoothing strength (moving averaging window),
/// 0 = unsmoothed cloud of individual pixels.</param>
/// <param name="Centerline">For drawing a line: use the centerline (skeleton)
/// instead of the outer contour.</param>
public sealed record ImageTraceOptions(
    int Threshold = 128,
    bool Invert = false,
    int IgnoreBelow = 8,
    int Smooth = 1,
    bool Centerline = false);

/// <summary>
/// One traced contour - a coordinate loop in millimetres where the Y axis points up (the top edge of the image is at the highest).
/// Closed = true means the loop closes (connects the last point with the first).
/// Open (Closed = false) — the points are connected only to their neighbours, the
/// ends stay open.
/// </summary>
public sealed record TracedContour(IReadOnlyList<Point2D> Points, bool Closed = true);
