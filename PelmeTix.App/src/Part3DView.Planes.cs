/*
 * Creates solid and sketch layers in the 3D part view and keeps the 2D sketch editor in step with
 * whichever layer is active. AddPrimitive turns a shape kind and its dimensions into a profile
 * sketch plus extrusion or revolve settings. AddPlaneSketch, AddSketchOnPlaneBodyFace and
 * AddWallLayer add sketch layers on a vertical plane, on a face picked with PlaneFaceUnder, or
 * along a sketch line. All of them share the _solids list, where index 0 means the plate and layer
 * i sits at _solids[i - 1], and _active. Each adder saves the editor's sketch into the current
 * layer, appends the new layer, and then calls ActivateLayer, which loads that layer's sketch into
 * the editor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App
{
    /// <summary>
    /// 3D pohled na součást: vrstvy těles, náčrty na plochách těles a na svislých rovinách.
    /// </summary>
    public sealed partial class Part3DView : UserControl
    {
        /// <summary>Přidá nové těleso jako vrstvu s tvarovým náčrtem: uprostřed plotny, bez plotny vpravo od stávajících těles.</summary>
        public void AddPrimitive(Primitive3D kind, double a, double b, double height)
        {
            // A non-positive b is allowed: Box falls back to a square, and Torus clamps the tube
            // diameter to 0.1.
            if (_editor == null || a <= 0 || height <= 0)
            {
                return;
            }
            // Commits the editor's contents to the current layer before the list and the active
            // index change.
            SaveActiveSketch();
            bool hasPlate = _plateRing != null && _plateRing.Count >= 3;
            Point2D c;
            if (hasPlate)
            {
                // The centre of the plate's bounding box. For example, a plate spanning X 0..200
                // and Y 0..100 gives c = (100, 50).
                c = new Point2D((_plateRing.Min(p => p.X) + _plateRing.Max(p => p.X)) / 2.0,
                                (_plateRing.Min(p => p.Y) + _plateRing.Max(p => p.Y)) / 2.0);
            }
            else
            {
                // Without a plate, the shape goes 15 units to the right of the rightmost existing
                // profile. With maxX = 50 and a = 30, c.X = 50 + 15 + 15 = 80, so the left edge
                // lands at 65. With no profiles at all, c is the origin.
                double maxX = double.MinValue;
                foreach (SolidLayer l in _solids)
                {
                    if (l.HasProfile && l.BaseRing.Count > 0)
                    {
                        maxX = Math.Max(maxX, l.BaseRing.Max(p => p.X));
                    }
                }
                // Every kind currently yields a / 2.
                double padding = kind switch
                {
                    Primitive3D.Pyramid => a / 2.0,
                    Primitive3D.Box => a / 2.0,
                    _ => a / 2.0,
                };
                c = new Point2D(maxX == double.MinValue ? 0.0 : maxX + 15.0 + padding, 0.0);
            }
            // Torus: a circle of diameter b whose outer edge sits at c.X + a/2. With a = 40 and b
            // = 10, the centre is c.X + 15 and the circle spans c.X + 10..20, so revolving it
            // about c.X gives an outer diameter of 40. Sphere: a vertical diameter line plus an
            // arc of radius a/2 around c. The default (cylinder, cone, frustum) is a circle of
            // diameter a.
            IReadOnlyList<SketchEntity> ents = kind switch
            {
                Primitive3D.Box => SketchOps.Rectangle(new Point2D(c.X - a / 2.0, c.Y - (b > 0 ? b : a) / 2.0), a, b > 0 ? b : a, 0.0),
                Primitive3D.Pyramid => SketchOps.Polygon(c, a / Math.Sqrt(2.0), 4, 45.0),
                Primitive3D.Sphere => new SketchEntity[]
                {
                    new SketchLine(new Point2D(c.X, c.Y - a / 2.0), new Point2D(c.X, c.Y + a / 2.0)),
                    new SketchArc(c, a / 2.0, -Math.PI / 2.0, Math.PI),
                },
                Primitive3D.Torus => new SketchEntity[]
                {
                    new SketchCircle(new Point2D(c.X + (a - Math.Max(b, 0.1)) / 2.0, c.Y), Math.Max(b, 0.1) / 2.0),
                },
                _ => new SketchEntity[] { new SketchCircle(c, a / 2.0) },
            };
            // TopScale is a percentage of the base. For a frustum it is b/a·100, clamped to
            // 0.5..100, so a = 40 and b = 20 give 50. Cone and pyramid taper to 0, and the other
            // kinds keep 100.
            double topScale = kind switch
            {
                Primitive3D.Frustum => Math.Clamp(b / a * 100.0, 0.5, 100.0),
                Primitive3D.Cone => 0.0,
                Primitive3D.Pyramid => 0.0,
                _ => 100.0,
            };
            string label = kind switch
            {
                Primitive3D.Box => L.T("Kvádr"),
                Primitive3D.Cylinder => L.T("Válec"),
                Primitive3D.Cone => L.T("Kužel"),
                Primitive3D.Frustum => L.T("Komolý kužel"),
                Primitive3D.Sphere => L.T("Koule"),
                Primitive3D.Torus => L.T("Torus"),
                _ => L.T("Jehlan"),
            };
            // _solids.Count + 1 is the 1-based index the layer receives once added. With a plate,
            // the body stands on PlateTop(); without one, it is marked Ground at -PlateTop().
            var layer = new SolidLayer
            {
                Name = label + " " + (_solids.Count + 1),
                Sketch = Sketch.Empty.AddRange(ents),
                Base = 0,
                Ground = !hasPlate,
                Z0 = hasPlate ? PlateTop() : -PlateTop(),
                Height = height,
                TopScale = topScale,
            };
            // Sphere and torus are revolved a full turn about the vertical line x = c.X. Their
            // height becomes the full diameter (a, or the tube diameter), and ZShift becomes half
            // of that.
            if (kind == Primitive3D.Sphere)
            {
                layer.RevolveDeg = 360;
                layer.RevolveAxisX = c.X;
                layer.ZShift = a / 2.0;
                layer.Height = a;
            }
            else if (kind == Primitive3D.Torus)
            {
                layer.RevolveDeg = 360;
                layer.RevolveAxisX = c.X;
                layer.ZShift = Math.Max(b, 0.1) / 2.0;
                layer.Height = Math.Max(b, 0.1);
            }
            SetTool3D(Tool3D.None);
            _editor.Tool = SketchTool.Select;
            _solids.Add(layer);
            ClearEmptyHint();
            Restack();
            // After Add, _solids.Count is the new layer's 1-based index.
            ActivateLayer(_solids.Count);
            _bodySelected = true;
            RebuildSolids();
            ZoomAll();
            RefreshLayerPanel();
        }

        // ===================================================================== rovina

        private static bool IsPlaneBody(SolidLayer l) => l.Wall != null && l.Base == 0;

        /// <summary>
        /// Follows the Base chain, where each Base is the 1-based index of the supporting layer and
        /// 0 ends the chain. The guard caps the walk at 64 steps so a cyclic chain cannot loop
        /// forever. Example: Base 3 → layer 3 has Base 1 → layer 1 is a plane body → true.
        /// </summary>
        private bool OnPlaneBody(SolidLayer l)
        {
            // Vrstva stojí na rovině, pokud její Base vede k rovinové vrstvě.
            for (int i = l.Base, guard = 0; i > 0 && i <= _solids.Count && guard < 64; i = _solids[i - 1].Base, guard++)
            {
                if (IsPlaneBody(_solids[i - 1])) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the 8 corners of a plane body's box. The sketch extent is taken in wall
        /// coordinates: u along Dir from A, and v as height above ZBase. The box is extruded along
        /// Inward by depth. The active layer uses the live editor sketch, so the corners follow
        /// unsaved edits.
        /// </summary>
        private List<Vector3> PlaneBodyCorners(int index)
        {
            var pts = new List<Vector3>();
            // An invalid index or a layer that is not a plane body gives an empty list, and
            // callers fall back to defaults.
            if (!(index >= 1 && index <= _solids.Count) || _solids[index - 1] is not { } layer || layer.Wall == null || layer.Base != 0)
            {
                return pts;
            }

            WallRef w = layer.Wall;
            if (ProfileExtent(index == _active && _editor != null ? _editor.Sketch : layer.Sketch) is not { } extent)
            {
                return pts;
            }
            (double u0, double u1, double v0, double v1) = extent;

            // Non-symmetric bodies run from 0 to +Height when Cut, otherwise to -Height (against
            // Inward). Symmetric bodies span ±Height/2. Example: Height 20, not Cut, not symmetric
            // → depths 0 and -20.
            double h = layer.Cut ? layer.Height : -layer.Height;
            double depthStart = layer.Symmetric ? -layer.Height / 2.0 : 0.0;
            double depthEnd = layer.Symmetric ? layer.Height / 2.0 : h;
            foreach (double u in new[] { u0, u1 })
            {
                foreach (double v in new[] { v0, v1 })
                {
                    foreach (double depth in new[] { depthStart, depthEnd })
                    {
                        pts.Add(new Vector3(
                            (float)(w.A.X + w.Dir.X * u + w.Inward.X * depth),
                            (float)(w.A.Y + w.Dir.Y * u + w.Inward.Y * depth),
                            (float)(w.ZBase + v)));
                    }
                }
            }
            return pts;
        }

        /// <summary>
        /// Bounds come only from entities passing Recolorable. If none extends the bounds, u0 stays
        /// at MaxValue and the result is null.
        /// </summary>
        private static (double u0, double u1, double v0, double v1)? ProfileExtent(Sketch sk)
        {
            double u0 = double.MaxValue, v0 = double.MaxValue, u1 = double.MinValue, v1 = double.MinValue;
            foreach (SketchEntity e in sk.Entities.Where(Recolorable))
            {
                e.ExtendBounds(ref u0, ref v0, ref u1, ref v1);
            }
            return u0 <= u1 ? (u0, u1, v0, v1) : null;
        }

        /// <summary>
        /// Ray–triangle intersection (Möller–Trumbore) against the pick triangles, limited to
        /// visible plane bodies, keeping the nearest hit.
        /// </summary>
        private (int body, Vector3 hit, Vector3 normal, double t)? PlaneFaceUnder(Point at)
        {
            if (!TryRay(at, out Point3D o, out Vector3D d))
            {
                return null;
            }
            var org = new Vector3((float)o.X, (float)o.Y, (float)o.Z);
            var dir = Vector3.Normalize(new Vector3((float)d.X, (float)d.Y, (float)d.Z));
            double dirLen = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            (int, Vector3, Vector3, double)? best = null;
            double bestT = double.MaxValue;
            foreach ((Vector3 a, Vector3 b, Vector3 c, int pickBody) in _pickTris)
            {
                // Pick triangles carry a 0-based body index; layers are addressed 1-based.
                int body = pickBody + 1;
                if (!(body >= 1 && body <= _solids.Count && IsPlaneBody(_solids[body - 1]) && !_solids[body - 1].Hidden))
                {
                    continue;
                }
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;       // paprsek rovnoběžný s plochou
                float inv = 1f / det;
                Vector3 tv = org - a;
                float u = Vector3.Dot(tv, p) * inv;
                // u and v are barycentric coordinates; a hit outside the triangle is skipped.
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(dir, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                // Rejects hits at or behind the ray origin and any hit farther than the best so
                // far.
                if (t <= 1e-4f || t >= bestT) continue;
                bestT = t;
                Vector3 normal = Vector3.Normalize(Vector3.Cross(e1, e2));
                if (Vector3.Dot(normal, dir) > 0f) normal = -normal; // vždy míří proti paprsku kamery
                // t is measured along the normalised direction. Dividing by |d| re-expresses it
                // along TryRay's d: with |d| = 2 and a hit 10 units away, the stored t is 5.
                best = (body, org + dir * t, normal, t / Math.Max(1e-9, dirLen));
            }
            return best;
        }

        /// <summary>Přidá náčrt na plochu rovinového tělesa: na vodorovné čelo náčrt ve výšce zásahu, na svislou plochu stěnovou rovinu.</summary>
        private bool AddSketchOnPlaneBodyFace(int body, Vector3 hit, Vector3 normal)
        {
            if (_editor == null || body < 1 || body > _solids.Count || BlockLocked(body)) return false;
            // A nearly horizontal face gets a flat sketch layer at the hit height. It is marked
            // Below when the face points down.
            if (Math.Abs(normal.Z) > 0.95f) // horní/dolní čelo
            {
                SaveActiveSketch();
                var top = new SolidLayer
                {
                    Name = normal.Z > 0 ? L.T("Náčrt {0}", _solids.Count + 1) : L.T("Náčrt zespodu {0}", _solids.Count + 1),
                    Base = body, Z0 = hit.Z, Height = 0,
                    Below = normal.Z < 0,
                };
                _solids.Add(top);
                ActivateLayer(_solids.Count);
                _planeZ = hit.Z;
                return true;
            }
            // Only nearly vertical faces continue; slanted faces with 0.05 ≤ |normal.Z| ≤ 0.95 are
            // refused.
            if (Math.Abs(normal.Z) >= 0.05f) return false;
            // Inward is the face normal reversed and flattened to XY. dirW is inward turned
            // clockwise by 90°. For a face with normal (0,-1,0), inward = (0,1) and dirW = (1,0).
            var inward = new Point2D(-normal.X, -normal.Y);
            double dl = Math.Sqrt(inward.X * inward.X + inward.Y * inward.Y);
            if (dl < 1e-6) return false;
            inward = new Point2D(inward.X / dl, inward.Y / dl);
            var dirW = new Point2D(inward.Y, -inward.X);
            List<Vector3> pts = PlaneBodyCorners(body);
            // Without corners, the wall spans 200 units starting 100 before the hit. Otherwise the
            // body corners are projected onto dirW relative to the hit and padded by 5 on each
            // side: projections -30..50 give a = -35 and len = 90.
            double len = 200, a = -100;
            if (pts.Count > 0)
            {
                List<double> vals = pts.Select(c => (c.X - hit.X) * dirW.X + (c.Y - hit.Y) * dirW.Y).ToList();
                a = vals.Min() - 5;
                len = vals.Max() - vals.Min() + 10;
            }
            var a0 = new Point2D(hit.X + dirW.X * a, hit.Y + dirW.Y * a);
            SaveActiveSketch();
            var wall = new SolidLayer
            {
                Name = L.T("Stěna {0}", _solids.Count + 1),
                Cut = true,
                Base = body, Height = 0,
                Wall = new WallRef(a0, dirW, inward, len, 0),
            };
            _solids.Add(wall);
            ActivateLayer(_solids.Count);
            FaceCameraToWall(wall.Wall, hit.Z);
            return true;
        }

        /// <summary>Vytvoří náčrt na svislé rovině zepředu nebo zboku přes celý rozsah dílu; uzavřený profil se vytáhne do hloubky 20 mm.</summary>
        public void AddPlaneSketch(bool side)
        {
            if (_editor == null) return;
            SaveActiveSketch();
            // These defaults are used only when there is no plate, no visible profile and no plane
            // body.
            double xMin = -100, xMax = 100, yMin = -60, yMax = 60;
            var pts = new List<Point2D>();
            if (_plateRing != null && _plateRing.Count >= 3) pts.AddRange(_plateRing);
            foreach (SolidLayer l in _solids)
            {
                if (l.Hidden || !l.HasProfile) continue;
                foreach (List<Point2D> ring in l.AllRings) pts.AddRange(ring);
            }
            if (pts.Count > 0)
            {
                xMin = pts.Min(p => p.X); xMax = pts.Max(p => p.X);
                yMin = pts.Min(p => p.Y); yMax = pts.Max(p => p.Y);
            }
            double zGround = -PlateTop();
            foreach (SolidLayer l in _solids.Where(l => IsPlaneBody(l)))
            {
                foreach (Vector3 c in PlaneBodyCorners(_solids.IndexOf(l) + 1)) pts.Add(new Point2D(c.X, c.Y));
            }
            // The bounds are recomputed after the plane-body corners join the points from the
            // plate and the profiles.
            if (pts.Count > 0)
            {
                xMin = pts.Min(p => p.X); xMax = pts.Max(p => p.X);
                yMin = pts.Min(p => p.Y); yMax = pts.Max(p => p.Y);
            }
            // Side: a plane at the centre X with Dir +Y and Inward -X. Front: a plane at the
            // centre Y with Dir +X and Inward +Y. The wall starts at coordinate 0 along its
            // direction and is at least 100 long; an X range of -50..30 still gives length 100.
            WallRef wall = side
                ? new WallRef(new Point2D((xMin + xMax) / 2, 0), new Point2D(0, 1), new Point2D(-1, 0), Math.Max(100, yMax - yMin), zGround)
                : new WallRef(new Point2D(0, (yMin + yMax) / 2), new Point2D(1, 0), new Point2D(0, 1), Math.Max(100, xMax - xMin), zGround);
            var layer = new SolidLayer
            {
                Name = side ? L.T("Rovina zboku {0}", _solids.Count + 1) : L.T("Rovina zepředu {0}", _solids.Count + 1),
                Base = 0, Cut = false, Height = 20,
                Wall = wall,
            };
            _solids.Add(layer);
            ClearEmptyHint();
            ActivateLayer(_solids.Count);
            // Turns the camera to the wall, then re-centres it on the whole part 40 above ground.
            FaceCameraToWall(wall, zGround + 40);
            _center = new Point3D((xMin + xMax) / 2, (yMin + yMax) / 2, zGround + 40);
            UpdateCamera();
            _bodySelected = false;
            _status.Text = L.T("Rovina: nakreslete profil (úsečka, oblouk, obdélník…, rozměry čísly jako ve 2D). Uzavřený tvar se vytáhne do hloubky " +
                               "20 mm – hloubku změníte tažením tvaru nebo v panelu vrstvy (Výška).");
            _status.Foreground = Brushes.SteelBlue;
            RefreshLayerPanel();
            RebuildSolids();
        }

        /// <summary>
        /// Builds a wall layer from a sketch line on a body.
        /// </summary>
        private void AddWallLayer(int body, SketchLine line)
        {
            if (_editor == null || body < 1 || body > _solids.Count || BlockLocked(body)) return;
            var dir = line.B - line.A;
            double len = dir.Length;
            if (len < 1e-6) return;
            var d = new Point2D(dir.X / len, dir.Y / len);
            // The left normal of the line is flipped to point toward the host's centre. Example:
            // line (0,0)→(10,0) gives inw = (0,1); with the body centre at y = -5 the dot product
            // is negative, so inw = (0,-1).
            var inw = new Point2D(-d.Y, d.X);
            var bodyCenter = _solids[body - 1].Center;
            Point2D mid = new Point2D((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2);
            if ((bodyCenter.X - mid.X) * inw.X + (bodyCenter.Y - mid.Y) * inw.Y < 0) inw = new Point2D(-inw.X, -inw.Y); // dovnitř tělesa
            SaveActiveSketch();
            // úsečka shodná s existující stěnou téhož tělesa → jen zobraz, nezdvojuj
            for (int i = 0; i < _solids.Count; i++)
            {
                WallRef rw = _solids[i].Wall;
                // A match needs the same start point and length within 0.05 and the same unit
                // direction. The same segment drawn in reverse does not match.
                if (rw != null && _solids[i].Base == body && (rw.A - line.A).Length < 0.05 && (rw.Dir - d).Length < 1e-4 && Math.Abs(rw.Length - len) < 0.05)
                {
                    _solids[i].Hidden = false;
                    ActivateLayer(i + 1);
                    return;
                }
            }
            SolidLayer host = _solids[body - 1];
            // The wall height takes the host's shell thickness when it is positive, otherwise 0.
            // The wall starts at the host's Z0.
            var layer = new SolidLayer
            {
                Name = L.T("Stěna {0}", _solids.Count + 1),
                Cut = true, Base = body, Z0 = host.Z0, Height = host.ShellWall > 0 ? host.ShellWall : 0,
                Wall = new WallRef(line.A, d, inw, len, host.Z0),
            };
            _solids.Add(layer);
            ActivateLayer(_solids.Count);
        }

        /// <summary>
        /// Returns the vertical middle of the active layer's base body: the mean corner Z for a
        /// plane body, otherwise Z0 + Height/2. Without a valid base it returns 0.
        /// </summary>
        private double WallMidZ()
        {
            if (_active <= 0 || _active > _solids.Count) return 0;
            int b = _solids[_active - 1].Base;
            if (b <= 0 || b > _solids.Count) return 0;
            List<Vector3> pts = PlaneBodyCorners(b);
            return pts.Count > 0 ? pts.Average(c => c.Z) : (_solids[b - 1].Z0 + _solids[b - 1].Height / 2);
        }

        private void FaceCameraToWall(WallRef wall, double zMid)
        {
            // The azimuth in degrees looks along Inward: inward (0,1) gives 0°, and inward (-1,0)
            // gives 90°.
            _azimuth = Math.Atan2(-wall.Inward.X, wall.Inward.Y) * 180 / Math.PI;
            _elevation = 0;
            _center = new Point3D(wall.A.X + wall.Dir.X * wall.Length / 2, wall.A.Y + wall.Dir.Y * wall.Length / 2, zMid);
            // The distance only grows, to at least 1.6 × the wall length, so a closer view is
            // never pulled in.
            _distance = Math.Max(_distance, wall.Length * 1.6);
            UpdateCamera();
        }

        // Uloží náčrt z editoru do aktivní vrstvy (ne při sloučeném zobrazení).
        private void SaveActiveSketch()
        {
            if (_editor == null || _merged) return;
            // Index 0 stores into the plate sketch rather than a layer.
            if (_active == 0) _plateSketch = _editor.Sketch;
            else _solids[_active - 1].Sketch = _editor.Sketch;
        }

        // Načte náčrt vrstvy do editoru a udělá ji aktivní.
        private void ActivateLayer(int index)
        {
            // Valid indices are 0 for the plate and 1..Count for layers.
            if (_editor == null || index < 0 || index > _solids.Count) return;
            // The outgoing layer is saved only when the active layer actually changes.
            if (index != _active && _active >= 0) SaveActiveSketch();
            _active = index;
            _planeZ = index == 0 ? PlateTop() : _solids[index - 1].Z0;
            // Only wall layers attached to a body turn the camera.
            if (index > 0 && _solids[index - 1].Wall is { } w && _solids[index - 1].Base > 0) FaceCameraToWall(w, WallMidZ());
            _activating = true;
            // _activating is true only while Load runs, and the finally block clears it even if
            // Load throws.
            try { _editor.Load(index == 0 ? _plateSketch ?? Sketch.Empty : _solids[index - 1].Sketch); }
            finally { _activating = false; }
            _lastSketch = _editor.Sketch;
            // Flange mode applies only to the plate, so it is switched off, along with its button,
            // for any other layer.
            if (index != 0) _flangeMode = false;
            if (_flangeButton != null && index != 0) _flangeButton.IsChecked = false;
            RefreshLayerPanel();
            RebuildSolids();
            UpdateLabels();
            _sketchChanged?.Invoke();
        }
    }
}
