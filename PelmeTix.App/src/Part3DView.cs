/*
 * Supports drawing a flange "in the air" off an edge of a bent plate in the 3D view, by typed
 * input or by the mouse. HingeFrame builds a local frame at a point on an outline edge: the point,
 * the edge direction, the direction out of the face, and the face normal. HingePlaneAt and the
 * first AirInput call use that frame to choose the plane a flange is drawn in. The first accepted
 * AirInput fixes the shared air-plane state (_airO, _airN, _airU, _airStart) and seeds _airPts;
 * later inputs append points. AirPoint and OutlinePointInAirPlane map the mouse onto that plane,
 * and TryCloseAir joins the air points back to the outline through TrySidePanel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfPoint3D = System.Windows.Media.Media3D.Point3D;
using WpfVector = System.Windows.Vector;
using WpfVector3D = System.Windows.Media.Media3D.Vector3D;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>Rovina ohybu příruby na hraně: normála, úhel (po 15°) a zda
    /// směr příruby na obrazovce nekoliduje s plochou dílu ani s hranou.</summary>
    private (Vector3 Normal, double Angle, bool Clear)? HingePlaneAt(Point2D p0, SketchLine edge, WpfPoint at)
    {
        // Without a usable frame (degenerate edge or face) there is no plane to offer.
        if (HingeFrame(p0, edge) is not { } frame)
        {
            return null;
        }
        var (origin, along, outward, normal) = frame;
        double angle = 90d;
        // The probe length used for screen projections is at least 5 model units and otherwise a
        // tenth of _size, so projected directions are long enough to measure.
        float reach = (float)Math.Max(5d, _size * 0.1);
        if (Project(origin) is { } originScreen
            && Project(origin + outward * reach) is { } outwardScreen
            && Project(origin + normal * reach) is { } normalScreen)
        {
            // The projected outward and normal axes form a 2D basis on screen, and the pointer
            // offset is solved in that basis by Cramer's rule.
            WpfVector axisX = outwardScreen - originScreen;
            WpfVector axisY = normalScreen - originScreen;
            WpfVector rel = at - originScreen;
            double det = axisX.X * axisY.Y - axisX.Y * axisY.X;
            // This is skipped when the two axes project nearly parallel (det close to zero) or the
            // pointer is within 3 px of the hinge, so the angle stays at the default 90°.
            if (Math.Abs(det) > 1e-6 * Math.Max(1d, axisX.Length * axisY.Length) && rel.Length > 3d)
            {
                double x = (rel.X * axisY.Y - rel.Y * axisY.X) / det;
                // atan2 of the normal and outward coefficients gives the flange angle in the
                // face's own outward/normal plane, measured from outward toward the normal.
                double raw = Math.Atan2((axisX.X * rel.Y - axisX.Y * rel.X) / det, x) * 180d / Math.PI;
                // The angle snaps to 15° steps and its magnitude is kept between 15 and 165, so
                // the flange never lies in the face. For example, raw 52° → 3.47 → 3 → 45°, raw 5°
                // → 0 → 15°, and raw 172° → 165°.
                angle = Math.Round(raw / 15d) * 15d;
                if (Math.Abs(angle) < 15d)
                {
                    angle = 15 * (raw < 0d ? -1 : 1);
                }
                if (Math.Abs(angle) > 165d)
                {
                    angle = 165 * Math.Sign(angle);
                }
            }
        }

        bool clear = false;
        // A second, screen-space pick needs the pointer at least 15 px from the hinge and
        // overrides the angle above when it finds a candidate.
        if (Project(origin) is { } hingeScreen && (at - hingeScreen).Length >= 15d)
        {
            WpfVector pointer = at - hingeScreen;
            double outwardLength = Project(origin + outward * reach) is { } tip ? (tip - hingeScreen).Length : 0d;
            var blocked = new List<WpfVector>();
            // The screen directions back into the plate and along the edge both ways are the
            // directions a flange must not visually overlap.
            foreach (Vector3 side in new[] { -outward, along, -along })
            {
                if (Project(origin + side * reach) is { } sideScreen && (sideScreen - hingeScreen).Length > 1d)
                {
                    WpfVector dir = sideScreen - hingeScreen;
                    dir.Normalize();
                    blocked.Add(dir);
                }
            }
            double bestOffset = 7d;
            int bestDeg = 0;
            WpfVector bestU = default;
            // Each 15° candidate except 0° is tried, and the one whose projected ray passes
            // closest to the pointer wins, within 7 px.
            for (int deg = -165; deg <= 165; deg += 15)
            {
                if (deg == 0)
                {
                    continue;
                }
                double stepRad = deg * Math.PI / 180d;
                Vector3 candidate = outward * (float)Math.Cos(stepRad) + normal * (float)Math.Sin(stepRad);
                if (Project(origin + candidate * reach) is not { } candidateScreen)
                {
                    continue;
                }
                WpfVector u = candidateScreen - hingeScreen;
                double length = u.Length;
                // Candidates foreshortened to under 6 px, or under 30% of the projected outward
                // length, are skipped because their screen direction is unreliable.
                if (length < Math.Max(6d, 0.3 * outwardLength))
                {
                    continue;
                }
                u /= length;
                // Candidates pointing away from the pointer are rejected, since the perpendicular
                // distance alone cannot tell the two directions apart.
                if (pointer.X * u.X + pointer.Y * u.Y <= 0d)
                {
                    continue;
                }
                double offset = Math.Abs(pointer.X * u.Y - pointer.Y * u.X);
                if (offset < bestOffset)
                {
                    bestOffset = offset;
                    bestDeg = deg;
                    bestU = u;
                }
            }
            if (bestDeg != 0)
            {
                angle = bestDeg;
                // A pick is clear only up to 150° and only if its screen direction is at least 15°
                // from every blocked direction.
                clear = Math.Abs(bestDeg) <= 150
                    && blocked.All(b => Math.Abs(WpfVector.AngleBetween(b, bestU)) >= 15d);
            }
        }

        double flangeRad = angle * Math.PI / 180d;
        Vector3 flange = outward * (float)Math.Cos(flangeRad) + normal * (float)Math.Sin(flangeRad);
        // The plane normal is edge × flange, so the plane contains both the hinge edge and the
        // flange direction. It is degenerate only if they are parallel.
        Vector3 hinge = Vector3.Cross(along, flange);
        if (hinge.LengthSquared() < 1e-12)
        {
            return null;
        }
        return (Vector3.Normalize(hinge), angle, clear);
    }

    /// <summary>Lokální rámec hrany ve 3D: bod, směr podél hrany, směr ven
    /// z plošky a normála plošky.</summary>
    private (Vector3 Origin, Vector3 Along, Vector3 Outward, Vector3 Normal)? HingeFrame(Point2D p0, SketchLine edge)
    {
        Point2D dir = edge.B - edge.A;
        double length = dir.Length;
        if (length < 1e-9)
        {
            return null;
        }
        // The edge direction is normalised in 2D so that p0 + dir is exactly one unit along the
        // edge before lifting into 3D.
        dir *= 1d / length;
        Vector3 origin = LiftPoint(p0, 0d);
        Vector3 along = LiftPoint(p0 + dir, 0d) - origin;
        if (along.LengthSquared() < 1e-12)
        {
            return null;
        }
        along = Vector3.Normalize(along);
        // The left-hand perpendicular is kept only if a point half a unit that way lies inside the
        // plate ring. Otherwise, including when there is no ring, the right-hand side is used as
        // the inside.
        var side = new Point2D(-dir.Y, dir.X);
        List<Point2D> ring = _plateRing;
        if (ring == null || ring.Count < 3 || !InRing(ring, p0.X + side.X * 0.5, p0.Y + side.Y * 0.5))
        {
            side = new Point2D(-side.X, -side.Y);
        }
        Point2D inside = p0 + side * 1d;
        Vector3 onPlate = LiftPoint(inside, 0d);
        // The face normal is the cross product of the lifted unit X and Y steps taken from a point
        // one unit inside the plate, so it follows the facet the point lies on.
        Vector3 normal = Vector3.Cross(
            LiftPoint(inside + new Point2D(1d, 0d), 0d) - onPlate,
            LiftPoint(inside + new Point2D(0d, 1d), 0d) - onPlate);
        if (normal.LengthSquared() < 1e-12)
        {
            return null;
        }
        normal = Vector3.Normalize(normal);
        // Outward points from the inside point to the edge point and is made perpendicular to the
        // edge by removing its component along it.
        Vector3 outward = origin - onPlate;
        outward -= along * Vector3.Dot(outward, along);
        if (outward.LengthSquared() < 1e-12)
        {
            return null;
        }
        outward = Vector3.Normalize(outward);
        return (origin, along, outward, normal);
    }

    private Vector3 ScreenRight(Vector3 o, Vector3 u)
    {
        if (Project(o) is { } a && Project(o + u * (float)Math.Max(1d, _size * 0.05)) is { } b)
        {
            WpfVector d = b - a;
            // A mostly horizontal projection (|dx| > 0.2·|dy|) is flipped when it points left, and
            // otherwise when it points down (WPF y grows downward). As a result u ends up pointing
            // right or up on screen. If projection fails, u is returned unchanged.
            if (Math.Abs(d.X) > 0.2 * Math.Abs(d.Y) ? d.X < 0d : d.Y > 0d)
            {
                return -u;
            }
        }
        return u;
    }

    /// <summary>Číselné zadání úsečky vzduchem: první bod určí přírubu
    /// (délka nebo délka&lt;úhel), další body délka, délka&lt;úhel nebo @dx;dy.</summary>
    public string? AirInput(string text)
    {
        // Shows the message in red and returns it, so the caller gets a non-empty string on
        // invalid input.
        string Fail(string msg)
        {
            _status.Text = msg;
            _status.Foreground = new SolidColorBrush(WpfColor.FromRgb(192, 43, 43));
            return msg;
        }

        // Success is reported as an empty string. Null returns below mean the text was not air
        // input at all.
        string Done()
        {
            _status.Text = L.T("Úsečka vzduchem: další body (myší nebo číslem: délka, délka<úhel, @dx;dy), tvar uzavřete klikem na roh / hranu dílu (Esc zruší).");
            _status.Foreground = Brushes.DimGray;
            RedrawSketch();
            RedrawLive();
            return "";
        }

        if (_editor is null || _editor.Tool != SketchTool.Line || _active != 0 || !BentPlate)
        {
            return null;
        }
        string input = text.Trim();
        if (input.Length == 0)
        {
            return null;
        }

        // First stage: the single pending line point must lie on an outline edge (within 1 unit)
        // but not on a corner (within 0.001), because the flange hinges on that edge.
        if (_airStart is null)
        {
            if (_editor.Pending.Count != 1)
            {
                return null;
            }
            Point2D start = _editor.Pending[0];
            if (OutlineLines().Any(l => (l.A - start).Length < 0.001 || (l.B - start).Length < 0.001)
                || SnapToOutline(start, 1d) is not { } snap)
            {
                return null;
            }
            if (HingeFrame(snap.Item1, snap.Item2) is not { } frame)
            {
                return null;
            }
            var (origin, along, outward, normal) = frame;
            double length;
            Vector3 flange;
            if (input.Contains('<'))
            {
                string[] parts = input.Split('<');
                if (parts.Length != 2 || !TryParseNumber(parts[0], out length) || !TryParseNumber(parts[1], out double angle))
                {
                    return Fail(L.T("Zadejte délku<úhel příruby, např. 30<90."));
                }
                if (Math.Abs(angle) < 1d || Math.Abs(angle) > 179d)
                {
                    return Fail(L.T("Úhel příruby musí být mezi 1° a 179° (záporný = dolů)."));
                }
                double rad = angle * Math.PI / 180d;
                // With length<angle the flange direction is rotated from outward toward the face
                // normal, so 30<90 gives a flange 30 long straight along the normal and a negative
                // angle bends to the other side.
                flange = outward * (float)Math.Cos(rad) + normal * (float)Math.Sin(rad);
            }
            else
            {
                if (input.StartsWith('@') || !TryParseNumber(input, out length))
                {
                    return Fail(L.T("Zadejte délku, nebo délku<úhel příruby (např. 30<90)."));
                }
                // A plain length uses the direction currently shown by the hinge preview, or the
                // face normal if there is none.
                if (_hingePreview is { } preview && (preview.Item2 - preview.Item1).Length() > 0.001f)
                {
                    flange = Vector3.Normalize(preview.Item2 - preview.Item1);
                }
                else
                {
                    flange = normal;
                }
            }
            if (length <= 0d)
            {
                return Fail(L.T("Délka musí být kladná."));
            }
            Vector3 screenRight = ScreenRight(origin, along);
            // The air-plane normal comes from the screen-oriented edge direction, so that _airU,
            // used as "right" in later inputs, points right or up on screen.
            Vector3 hinge = Vector3.Cross(screenRight, flange);
            if (hinge.LengthSquared() < 1e-9)
            {
                return Fail(L.T("Směr leží v rovině plošky – není co ohnout."));
            }
            _airO = origin;
            _airN = Vector3.Normalize(hinge);
            _airU = screenRight;
            _airStart = snap.Item1;
            _airPts.Clear();
            _airPts.Add(origin + flange * (float)length);
            _hingePreview = null;
            // The editor's pending line is cancelled because from here the points live in _airPts
            // in 3D, not in the 2D sketch.
            _editor.Cancel();
            return Done();
        }

        // Later stages need the first flange point, otherwise the text is not handled here.
        if (_airPts.Count == 0)
        {
            return null;
        }
        Vector3 last = _airPts[_airPts.Count - 1];
        Vector3 right = _airU;
        // away lies in the air plane perpendicular to right, giving the plane's 2D axes: x along
        // the edge and y away from it.
        Vector3 away = Vector3.Cross(_airN, right);
        Vector3 next;
        if (input.StartsWith('@'))
        {
            string offset = input.Substring(1);
            // The offset accepts ';' or ',' as separator, so @10;5 and @10,5 both mean 10 along
            // right and 5 along away.
            string[] parts = offset.Contains(';') ? offset.Split(';') : offset.Split(',');
            if (parts.Length != 2 || !TryParseNumber(parts[0], out double dx) || !TryParseNumber(parts[1], out double dy))
            {
                return Fail(L.T("Posun zadejte jako @dx;dy (x podél hrany, y od hrany)."));
            }
            next = last + right * (float)dx + away * (float)dy;
        }
        else if (input.Contains('<'))
        {
            string[] parts = input.Split('<');
            if (parts.Length != 2 || !TryParseNumber(parts[0], out double length) || !TryParseNumber(parts[1], out double angle) || length <= 0d)
            {
                return Fail(L.T("Zadejte délku<úhel, např. 30<90."));
            }
            double rad = angle * Math.PI / 180d;
            // The polar angle is measured from right toward away. For example, from last, 20<90
            // moves 20 along away.
            next = last + (right * (float)Math.Cos(rad) + away * (float)Math.Sin(rad)) * (float)length;
        }
        else
        {
            if (!TryParseNumber(input, out double length) || length <= 0d)
            {
                return Fail(L.T("Zadejte kladnou délku."));
            }
            if (_airCursor is not { } cursor || (cursor - last).Length() < 0.001f)
            {
                return Fail(L.T("Směr ukažte myší, pak napište délku."));
            }
            Vector3 dir = cursor - last;
            // The cursor direction is projected into the air plane before scaling, so the new
            // point stays in the plane even if the cursor was off it.
            dir -= _airN * Vector3.Dot(dir, _airN);
            if (dir.LengthSquared() < 1e-9f)
            {
                return Fail(L.T("Směr ukažte myší, pak napište délku."));
            }
            next = last + Vector3.Normalize(dir) * (float)length;
        }
        _airPts.Add(next);
        return Done();
    }

    private Vector3? AirPoint(WpfPoint at)
    {
        if (!TryRay(at, out WpfPoint3D origin, out WpfVector3D direction))
        {
            return null;
        }
        var from = new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
        Vector3 dir = Vector3.Normalize(new Vector3((float)direction.X, (float)direction.Y, (float)direction.Z));
        float facing = Vector3.Dot(dir, _airN);
        if (Math.Abs(facing) < 0.0001f)
        {
            return null;
        }
        // Standard ray–plane intersection. The check !(t > 0) also rejects NaN and hits behind the
        // ray origin.
        float t = Vector3.Dot(_airO - from, _airN) / facing;
        if (!(t > 0f))
        {
            return null;
        }
        return from + dir * t;
    }

    /// <summary>Klíč plošky: pro každou ohybovou čáru strana bodu (+, -, 0).</summary>
    private string FacetKey(Point2D v)
    {
        // Each bend line adds one character from the point's signed distance to it, with a 0.05
        // tolerance band giving '0'. Points on the same facet therefore share a key, for example
        // "+-" for two lines.
        return string.Concat(_lines.Select(bl =>
        {
            Point2D from = bl.From + _origin;
            Point2D dir = bl.To - bl.From;
            double side = (dir.X * (v.Y - from.Y) - dir.Y * (v.X - from.X)) / Math.Max(1e-9, dir.Length);
            if (side > 0.05)
            {
                return '+';
            }
            return side < -0.05 ? '-' : '0';
        }));
    }

    private Point2D? BentHitFlat(WpfPoint at)
    {
        if (!TryRay(at, out WpfPoint3D origin, out WpfVector3D direction) || _rayToFlat == null)
        {
            return null;
        }
        // The ray is moved into coordinates relative to _origin in X and Y for _rayToFlat, and the
        // flat hit is moved back by _origin.
        var from = new Vector3((float)(origin.X - _origin.X), (float)(origin.Y - _origin.Y), (float)origin.Z);
        var dir = new Vector3((float)direction.X, (float)direction.Y, (float)direction.Z);
        if (_rayToFlat(from, dir) is not { } hit)
        {
            return null;
        }
        return new Point2D(hit.Item1.X + _origin.X, hit.Item1.Y + _origin.Y);
    }

    private Point2D? OutlinePointInAirPlane(WpfPoint at, double pixels)
    {
        Point2D? best = null;
        double bestDist = pixels;
        foreach (SketchLine line in OutlineLines())
        {
            // Each outline line is sampled about every 0.5 units, with 2 to 800 steps. For
            // example, a line of length 10 gets 20 steps and 21 samples.
            int steps = Math.Clamp((int)Math.Ceiling(line.Length / 0.5), 2, 800);
            for (int i = 0; i <= steps; i++)
            {
                Point2D q = line.A + (line.B - line.A) * ((double)i / steps);
                // Only samples lying in the air plane count, so the snap lands on outline that the
                // air shape can close against.
                if (!InAirPlane(q) || Project(LiftPoint(q, 0d)) is not { } screen)
                {
                    continue;
                }
                double dist = (screen - at).Length;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = q;
                }
            }
        }
        return best;
    }

    private bool InAirPlane(Point2D q)
    {
        // _airN is normalised, so this is the point's distance from the air plane, with 1 unit of
        // tolerance.
        return Math.Abs(Vector3.Dot(LiftPoint(q, 0d) - _airO, _airN)) <= 1f;
    }

    private string TryCloseAir(Point2D p, List<Vector3> air, Point2D q)
    {
        List<List<Point2D>> paths = OutlinePaths(p, q);
        if (paths == null || paths.Count <= 0)
        {
            return L.T("Tvar se uzavírá jen na rozích obrysu dílu.");
        }
        // Outline paths from p to q are tried shortest first by vertex count.
        foreach (List<Point2D> path in paths.OrderBy(x => x.Count))
        {
            List<Vector3> ring = path.Select(v => LiftPoint(v, 0d)).ToList();
            // The air points are appended in reverse, so the ring runs along the outline from p to
            // q and returns through the air points from last to first.
            for (int i = air.Count - 1; i >= 0; i--)
            {
                ring.Add(air[i]);
            }
            Vector3 n = _airN;
            // A path is used only if every ring point lies within 1 unit of the air plane.
            if (!ring.Any(v => Math.Abs(Vector3.Dot(v - _airO, n)) > 1f))
            {
                string? result = TrySidePanel(path, ring, n);
                if (result != null)
                {
                    // A null result from TrySidePanel means the next path is tried. A non-null one
                    // is returned with any leading "!" removed.
                    return result.StartsWith("!") ? result.Substring(1) : result;
                }
            }
        }
        return L.T("Body neleží v jedné rovině s okrajem dílu – tvar nejde uzavřít.");
    }

    private int BendNo(int line)
    {
        if (line < 0 || line >= _bendNo.Length)
        {
            return line + 1;
        }
        return _bendNo[line];
    }
}
