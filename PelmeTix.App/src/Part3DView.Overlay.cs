/*
 * Holds the per-layer settings of solids in the 3D part view, with helpers to copy a layer and
 * build a signature string from it. It also defines a WPF overlay that projects world-space
 * polylines and marker points into screen pixels through a matrix from GetMatrix. Callers fill the
 * overlay's sink and mark lists and set GetMatrix; OnRender draws every sink's lines first and the
 * marks on top of them. Nothing is drawn when the matrix is null or the element is under one pixel
 * wide, and points at or behind the camera are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>솔리드 레이어 속성 — 복제와 서명 키.</summary>
    private sealed partial class SolidLayer
    {
        public double Z0;
        public int Base;
        public bool Ground;
        public bool Hidden;
        public uint Paint;
        public bool Locked;
        public WallRef? Wall;
        public SolidOp Op;
        public double TwistDeg;
        public double LeanX;
        public double LeanY;
        public double ShellWall;
        public double TopRound;
        public bool TopChamfer;
        public double ZShift;
        public double RevolveDeg;
        public double RevolveAxisX;
        public bool Sweep;
        public double BendRadius;
        public bool Below;
        public bool Symmetric;
        public bool ThroughAll;
        public bool UpToNext;
        public bool PlaneCut;
        public double MoveX;
        public double MoveY;
        public double RotateDeg;
        public PatternKind Pattern;
        public double PatternDy;
        public double PivotX;
        public double PivotY;
        public MirrorKind Mirror;
        public double MirrorPos;
        public Point2D Center;
        public bool HasProfile;

        public SolidLayer Clone()
        {
            // MemberwiseClone copies fields shallowly, so EdgeCuts is given a new list; adding or
            // removing cuts on the copy leaves the original's list alone. The EdgeCut records and
            // their Path lists are still shared.
            var c = (SolidLayer)MemberwiseClone();
            c.EdgeCuts = new List<EdgeCut>(EdgeCuts);
            return c;
        }

        /// <summary>
        /// Two layers with the same settings give equal keys. Each edge cut's fields run together
        /// with no separator, followed by its point count and its points rounded to two decimals,
        /// e.g. (12.3456, 7) becomes "12.35/7".
        /// </summary>
        public string Key()
        {
            // 서명 키 — BendRadius 포함, 스윕 경로 호 반경이 바뀌어도 서명이 달라진다.
            return string.Join('|', [
                Name, Base, Hidden, Locked, Paint, Wall, Below, Symmetric, ThroughAll, UpToNext, PlaneCut,
                Z0, (int)Op, Height, TopScale, TwistDeg, LeanX, LeanY, ShellWall, ShellFloor, TopRound,
                TopChamfer, RevolveDeg, RevolveAxisX, MoveX, MoveY, RotateDeg, ScalePercent,
                (int)Pattern, PatternCount, PatternDx, PatternDy, PivotX, PivotY, (int)Mirror, MirrorPos, Sweep, BendRadius, ZShift,
                string.Join(';', EdgeCuts.Select(c =>
                    $"{c.Top}{c.Chamfer}{c.Radius}{c.Closed}{c.Rim}{c.Weld}{c.Path.Count}{string.Join(',', c.Path.Select(p => $"{p.X:0.##}/{p.Y:0.##}"))}"))]);
        }

        /// <summary>
        /// Reads true only for SolidOp.Cut. Setting false always stores SolidOp.Add, whatever Op
        /// held before.
        /// </summary>
        public bool Cut { get => Op == SolidOp.Cut; set => Op = value ? SolidOp.Cut : SolidOp.Add; }
    }

    /// <summary>모서리 가공(모떼기/필렛) 경로.</summary>
    private sealed record EdgeCut(bool Top, bool Chamfer, double Radius, List<Point2D> Path, bool Closed, bool Rim = false, bool Weld = false);

    private sealed record WallRef(Point2D A, Point2D Dir, Point2D Inward, double Length, double ZBase = 0);

    private sealed partial class PolySink { public readonly List<Vector3[]> Lines = []; public Pen Pen { get; init; } = new(Brushes.White, 1); }

    /// <summary>3D 뷰 위에 화면 좌표로 그리는 폴리라인·표식 오버레이.</summary>
    private sealed class PolyOverlay : FrameworkElement
    {
        static readonly Pen GripPen = MakeFrozenPen(Color.FromRgb(31, 111, 208), 1.4);
        static readonly Brush GripFill = MakeFrozenBrush(Colors.White);

        /// <summary>
        /// Each sink becomes one stroked geometry drawn with that sink's own pen, in list order.
        /// </summary>
        public readonly List<PolySink> Sinks = [];
        public readonly List<Vector3> GripMarks = [];       // 그립 점 표식
        public readonly List<Vector3> RotateMarks = [];     // 회전 그립 표식
        public readonly List<Vector3> ScaleMarks = [];      // 확대/축소 그립 표식
        public readonly List<(Vector3 Pos, SnapKind Kind)> CursorDots = [];   // 커서 스냅 점 표식
        public readonly List<(Vector3 Pos, Vector3 Dir)> ArrowMarks = [];     // 방향 화살표 표식

        /// <summary>
        /// A null result, or no delegate, skips the whole render.
        /// </summary>
        public Func<Matrix4x4?>? GetMatrix;  // 화면 투영 행렬

        /// <summary>
        /// Frozen brushes and pens can no longer change, which lets WPF share them between renders
        /// without tracking changes.
        /// </summary>
        private static Pen MakeFrozenPen(Color c, double w)
        { var b = new SolidColorBrush(c); b.Freeze(); var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }

        private static Brush MakeFrozenBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// Vector4.Transform treats the point as a row vector. Clip X/Y divided by W gives
        /// coordinates in -1..1; x maps to 0..w, and y is flipped because screen y grows downward.
        /// For example, NDC (0,0) lands at (w/2, h/2) and (1,1) at (w, 0).
        /// </summary>
        private static Point? ToScreen(Vector3 p, Matrix4x4 vp, double w, double h)
        {
            var c = Vector4.Transform(new Vector4(p, 1), vp);
            // W near zero or negative means the point is at or behind the eye, where dividing
            // would blow up or mirror it.
            if (c.W <= 1e-4f) return null;
            return new Point((c.X / c.W + 1) * 0.5 * w, (1 - c.Y / c.W) * 0.5 * h);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A width under one pixel means there is no layout yet, so there is nothing to draw
            // into.
            if (GetMatrix?.Invoke() is not { } vp || ActualWidth < 1) return;
            var w = ActualWidth;
            var h = ActualHeight;
            foreach (var s in Sinks)
            {
                if (s.Lines.Count == 0) continue;
                // All polylines of a sink share one geometry, so each sink costs a single draw
                // call.
                var sg = new StreamGeometry();
                using (var ctx = sg.Open())
                    foreach (var line in s.Lines)
                    {
                        var any = false;
                        foreach (var p in line)
                        {
                            var c = Vector4.Transform(new Vector4(p, 1), vp);
                            // Resetting `any` breaks the polyline here. The next visible point
                            // starts a new figure rather than joining across the hidden stretch.
                            if (c.W <= 1e-4f) { any = false; continue; }
                            var sp = new Point((c.X / c.W + 1) * 0.5 * w, (1 - c.Y / c.W) * 0.5 * h);
                            // Figures are neither filled nor closed, so only strokes show, and a
                            // lone visible point draws nothing.
                            if (!any) { ctx.BeginFigure(sp, false, false); any = true; }
                            else ctx.LineTo(sp, true, false);
                        }
                    }
                // Freezing before drawing lets the render system use the geometry without watching
                // it for changes.
                sg.Freeze();
                dc.DrawGeometry(null, s.Pen, sg);
            }
            // Marks are drawn after all lines so they sit on top.
            DrawMarks(dc, vp, w, h);
        }

        private void DrawMarks(DrawingContext dc, Matrix4x4 vp, double w, double h)
        {
            foreach (var g in GripMarks)
            {
                if (ToScreen(g, vp, w, h) is not { } sp) continue;
                // The 8-pixel square is centred on the projected point.
                dc.DrawRectangle(GripFill, GripPen, new Rect(sp.X - 4, sp.Y - 4, 8, 8));
            }
            foreach (var (pos, kind) in CursorDots)
            {
                if (ToScreen(pos, vp, w, h) is not { } sp) continue;
                // Any snap kind not listed here falls to the dark default colour.
                var c = kind switch
                {
                    SnapKind.Endpoint => Color.FromRgb(208, 43, 43),
                    SnapKind.Midpoint => Color.FromRgb(30, 158, 60),
                    SnapKind.Alignment or SnapKind.Intersection => Color.FromRgb(138, 63, 192),
                    SnapKind.Tangent => Color.FromRgb(224, 122, 16),
                    SnapKind.Center or SnapKind.Nearest or SnapKind.Quadrant or SnapKind.Perpendicular => Color.FromRgb(31, 111, 208),
                    _ => Color.FromRgb(48, 52, 64),
                };
                // A new brush and pen are built for each dot on every render, because the fill
                // colour depends on the kind.
                var fill = MakeFrozenBrush(c);
                var pen = MakeFrozenPen(Colors.White, 1.2);
                // These five kinds get an extra 12-pixel outline square in their colour around the
                // dot; the others show only the dot.
                if (kind is SnapKind.Endpoint or SnapKind.Midpoint or SnapKind.Alignment
                    or SnapKind.Intersection or SnapKind.Tangent)
                    dc.DrawRectangle(null, MakeFrozenPen(c, 1.6), new Rect(sp.X - 6, sp.Y - 6, 12, 12));
                dc.DrawEllipse(fill, pen, sp, 3.4, 3.4);
            }
            foreach (var (pos, dir) in ArrowMarks)
            {
                if (ToScreen(pos, vp, w, h) is not { } a) continue;
                var tip = pos + dir;
                // The arrow's screen direction comes from projecting both the base and base + dir.
                // It is skipped if either end is behind the camera.
                if (ToScreen(tip, vp, w, h) is not { } b) continue;
                var sv = b - a;
                // A direction pointing along the line of sight projects to almost no length, so it
                // has no usable angle.
                if (sv.Length < 1e-6) continue;
                // The colour follows the largest component of dir, with Z winning ties and then X
                // over Y. For example, (1, 1, 0.5) picks AxisX.
                var col = Math.Abs(dir.Z) >= Math.Max(Math.Abs(dir.X), Math.Abs(dir.Y))
                    ? AxisZ : Math.Abs(dir.X) >= Math.Abs(dir.Y) ? AxisX : AxisY;
                // Arrow geometry rotated around its local (10,19) tip.
                dc.PushTransform(new TranslateTransform(a.X - 10, a.Y - 19));
                // The last pushed transform applies first: the shape is rotated in local space,
                // then moved so its tip lands on point a. The two Pops below undo both pushes.
                dc.PushTransform(new RotateTransform(ScreenAngle(sv), 10, 19));
                dc.DrawGeometry(AxisBrush(col), ArrowPen, ArrowShape);
                dc.Pop();
                dc.Pop();
            }
            foreach (var s in ScaleMarks)
            {
                if (ToScreen(s, vp, w, h) is not { } sp) continue;
                var diamond = new StreamGeometry();
                using (var ctx = diamond.Open())
                {
                    // A filled, closed figure closes itself, so three LineTo calls finish the
                    // diamond, which reaches 6 pixels from the point.
                    ctx.BeginFigure(new Point(sp.X, sp.Y - 6), true, true);
                    ctx.LineTo(new Point(sp.X + 6, sp.Y), true, false);
                    ctx.LineTo(new Point(sp.X, sp.Y + 6), true, false);
                    ctx.LineTo(new Point(sp.X - 6, sp.Y), true, false);
                }
                diamond.Freeze();
                dc.DrawGeometry(GripFill, GripPen, diamond);
            }
            foreach (var r in RotateMarks)
            {
                if (ToScreen(r, vp, w, h) is not { } sp) continue;
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    // The open 9-pixel clockwise arc runs from lower left to upper right of the
                    // point. The line drawn next adds a short tick at its end.
                    ctx.BeginFigure(new Point(sp.X - 7, sp.Y + 2), false, false);
                    ctx.ArcTo(new Point(sp.X + 2, sp.Y - 7), new Size(9, 9), 0, false, SweepDirection.Clockwise, true, false);
                }
                g.Freeze();
                dc.DrawGeometry(null, GripPen, g);
                dc.DrawLine(GripPen, new Point(sp.X + 2, sp.Y - 7), new Point(sp.X - 1, sp.Y - 8));
            }
        }
    }
}
