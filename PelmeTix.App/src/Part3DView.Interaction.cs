/*
 * Holds the 3D part view's interaction and render state, the helpers that build its materials and
 * camera projection, and the switch between its 3D tools. For the reflective look, RegisterShine
 * copies a mesh's offset vertex positions and normals into _shine, and UpdateShine turns them into
 * sphere-map texture coordinates that index the generated environment image. ApplyTransparency
 * walks _shaded and rebuilds each front material through ShinyMaterial and each back material
 * through BackFor. SetTool3D assigns every tool flag from the one requested tool, and
 * CurrentTool3D reads those flags back in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App
{
    public sealed partial class Part3DView : UserControl
    {
        readonly Part3DView.PolyOverlay _staticOverlay;
        readonly Part3DView.PolyOverlay _liveOverlay;
        readonly Part3DView.PolySink _sinkNormal;
        readonly Part3DView.PolySink _sinkOther;
        readonly Part3DView.PolySink _sinkPicked;
        readonly Part3DView.PolySink _sinkLive;
        readonly Part3DView.PolySink _sinkLivePicked;
        readonly Part3DView.PolySink _sinkAxisX;
        readonly Part3DView.PolySink _sinkAxisY;

        PartGeometry _geometry;
        bool _hasPart;
        bool _noPartViewSet;
        readonly List<SolidLayer> _solids;
        int _active;
        Sketch _plateSketch;
        double _planeZ;

        readonly ModelVisual3D _solidVisual;
        readonly DirectionalLight _headLight;
        double _transparency;

        // Every shaded mesh, with its layer color and whether it is the plate, so the
        // transparency slider can walk them all.
        readonly List<(GeometryModel3D model, Color color, bool plate)> _shaded = new();

        /// <summary>
        /// Each shiny mesh with its positions (already shifted by the offset it was drawn at) and
        /// its normals, flattened to x,y,z floats, so texture coordinates can be recomputed for a
        /// new camera without reading the mesh again.
        /// </summary>
        readonly List<(MeshGeometry3D mesh, float[] positions, float[] normals, bool plate)> _shine = new();

        readonly StackPanel _layerPanel;

        bool _heightDrag;
        double? _hdZ0;
        double _hdSigned0;
        double _hdY0;
        double _hdMmPerPx;
        bool _hdSteep;

        Point2D? _winStart;

        bool _winMoved;

        bool _faceMode;

        int _hoverFace;
        List<Point2D> _plateRing;

        System.Windows.Controls.Primitives.ToggleButton _faceButton;

        bool _flangeMode;
        SketchLine _hoverEdge;
        SketchLine _flangeEdge;
        Point2D _flangeTo;

        System.Windows.Controls.Primitives.ToggleButton _flangeButton;

        readonly Canvas _sketchLayer;
        readonly Viewport3D _overlay3D;
        readonly ModelVisual3D _staticVisual;
        readonly ModelVisual3D _liveVisual;
        bool _showSketch;
        bool _showDims;
        bool _xray;
        bool _showEdges;
        readonly ModelVisual3D _edgeVisual;

        Point2D _bsCenter;
        double _bsDist0;
        double _bsScale0;

        Gesture _gesture;
        Point2D _gStart;
        System.Windows.Point _gestureAt;
        bool _gMoved;
        (Point2D Dir, double Length)? _lastMove;
        readonly Canvas _pillLayer;
        bool _bodySelected;
        Sketch _lastSketchForUndo;
        (List<Guid> Entities, Point2D Anchor)? _pending;
        bool _extrudeFromRegion;
        bool _prevDrawing;
        int _autoTopFor;
        bool _moveBodyMode;
        /// <summary>
        /// 0 means no edge tool, 1 edge round and 2 edge chamfer, as SetTool3D assigns and
        /// CurrentTool3D reads it.
        /// </summary>
        int _edgeMode;
        bool _shellMode;
        System.Windows.Controls.Primitives.ToggleButton _moveBodyButton;
        bool _extrudeHint;
        Point2D _bmStart;
        double _bmMoveX0, _bmMoveY0, _bmRot0, _bmAng0;
        bool _bmRotate;
        readonly TextBlock _promptText;
        readonly TextBlock _summaryText;
        double? _gestureZ;
        System.Numerics.Vector3 _gridMin;
        System.Numerics.Vector3 _gridMax;
        double _gridDistance;

        System.Windows.Point _downAt;
        bool _downOrbit;

        readonly System.Windows.Threading.DispatcherTimer _rebuildTimer;

        Sketch _lastSketch;

        readonly SketchEditor _editor;

        readonly Action _sketchChanged;

        Point2D _origin;
        readonly Canvas _labels;

        Func<Point2D, Vector3?> _mapPoint;
        Func<Vector3, Vector3, (Point2D P, float Fwd)?> _rayToFlat;
        bool _editingLabel;

        readonly System.Windows.Controls.TextBox _thickness;
        readonly System.Windows.Controls.TextBox _engrave;
        readonly System.Windows.Controls.TextBox _radius;
        readonly System.Windows.Controls.TextBox _kfactor;
        readonly System.Windows.Controls.CheckBox _unfold;
        readonly System.Windows.Controls.TextBox _flangeInset;
        readonly System.Windows.Controls.CheckBox _keepOuter;

        List<double> _legOuter;
        string _legParams;

        bool _legAdjusting;
        readonly List<System.Windows.Controls.TextBox> _bendR;
        readonly List<System.Windows.Controls.TextBox> _bendOrder;

        Point2D _linesOrigin;
        readonly List<(Point2D Mid, string Deg, string Radius)> _pendingBends = new();

        bool _hemMode;

        bool _measureMode;

        bool _offsetMode;

        bool _tapeMode;

        bool _dragStaticHidden;

        bool _copyMove;

        string _vcb;
        int _axisLock;

        double _lastPushHeight;

        System.Windows.Point _lastMoveAt;

        bool _splitMode;
        (int vertex, Point2D at)? _splitFirst;

        /// <summary>
        /// World points picked with the measure tool; SetTool3D clears this list and _measureFlat
        /// together whenever the tool changes.
        /// </summary>
        readonly List<Vector3> _measure = new();
        readonly List<Point2D?> _measureFlat = new();

        /// <summary>
        /// Static, so one value is shared by every instance of the view.
        /// </summary>
        static double _lastRadius;

        readonly StackPanel _rows;
        readonly TextBlock _status;

        readonly Viewport3D _view;
        readonly ModelVisual3D _model;
        readonly ModelVisual3D _grid;
        readonly PerspectiveCamera _camera;
        readonly List<(ComboBox Dir, TextBox Angle)> _settings;
        readonly List<TextBlock> _hints;
        Border _viewHost;
        BendModel _bendModel;

        readonly Canvas _plan;
        IReadOnlyList<HandBendLine> _lines;
        int[] _bendNo;
        Point2D? _airStart;

        readonly List<Vector3> _airPts;
        Vector3 _airO, _airN;
        Vector3? _airCursor;

        Vector3 _airU;

        (Vector3 edgeA, Vector3 edgeB, double angleDeg)? _hingePreview;

        int _lastIssueCount;

        Point2D? _fixedPoint;
        int _selected;

        double _planScale;
        double _planX, _planY;
        (double minX, double minY, double maxX, double maxY) _bounds;

        Point _drag;
        double _azimuth;
        double _elevation;
        double _distance;
        Point3D _center;

        bool _viewCentered;

        double _size;
        readonly Dictionary<Guid, int> _owner;

        readonly HashSet<Guid> _wallGuide;

        int _wallIn2D;

        bool _merged;

        int _activeBeforeMerge;

        (double azimuth, double elevation, Point3D center, double distance)? _camBefore2D;

        readonly HashSet<Guid> _patternCopies2D;

        readonly Dictionary<int, (List<Guid> polys, double depth)> _planGuides;

        bool _bottomSelected;
        int _bottomLayer;

        List<(Vector3 a, Vector3 b, Vector3 c, int poly)> _pickTris;

        Guid? _clickLine;
        bool _dragLocked;

        bool _fromHandle;

        const string TypedChars = "0123456789,.-+@<;*xX/= ()";

        readonly PerspectiveCamera _cubeCamera;
        readonly Dictionary<GeometryModel3D, (double x, double y)> _cubeFaces = new();
        Viewport3D _cubeView;
        System.Windows.Point _cubeDown;
        bool _cubeDrag, _cubeMoved;

        (List<Point2D> ring, bool plate, bool rim, int layer)? _hoverCut;
        bool _lastEdgeRim, _lastEdgeWall;
        Point2D? _lastEdgeCorner;
        System.Numerics.Vector3[] _lastEdgeWorld;
        System.Numerics.Vector3[] _hoverEdgeWorld;

        bool _activating;

        (int index, Point2D at, List<int> copies)? _lastCopy;

        string _arrayVcb;

        readonly HashSet<SolidLayer> _expandedLayers;
        const int PlateColor = 100000;

        bool _solidsDirty = true;
        bool _plateDirty = true;

        Sketch _liveSketch;

        int _solidGen;
        bool _buildRunning;
        bool _buildAgain;

        Point2D _wallAxisCenter;

        bool _lastBodySel;

        Border _dimPillTag;
        Guid _dimPillId;

        Point2D _flangeStart;
        System.Windows.Point _flangeDownAt;

        readonly HashSet<int> _bodySel = new();

        System.Windows.Point? _winScreenStart;
        readonly System.Windows.Shapes.Rectangle _winRect = new System.Windows.Shapes.Rectangle();
        Canvas _winLayerField;
        readonly List<(System.Numerics.Vector3 world, Point2D plate, double z)> _gripHits = new();
        readonly List<System.Numerics.Vector3> _rotHits = new();
        readonly List<System.Numerics.Vector3> _scaleHits = new();
        readonly List<(System.Numerics.Vector3 world, Guid polyId, double z)> _arrowHits = new();
        readonly List<TextBox> _legBoxes = new();
        readonly List<(TextBox box, int bend, bool inner)> _baseBoxes = new();
        List<double> _bendAngles;
        readonly List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B)> _dims3d = new();
        double _dimsThickness;

        readonly HashSet<string> _drawnRadii = new();

        readonly PolyOverlay _wireOverlay;

        readonly List<(PartGeometry geometry, Point2D offset)> _extraParts = new();

        Vector3 _gridBoundsMin;

        Vector3 _gridBoundsMax;

        bool _gridAnchorMaxX;

        bool _gridAnchorMaxY;

        int _section;

        float _sectionAt;
        /// <summary>
        /// Undo and redo history as two stacks of Snap values.
        /// </summary>
        readonly Stack<Snap> _undoStates = new();
        readonly Stack<Snap> _redoStates = new();
        Snap _lastState;
        bool _restoring;
        readonly System.Windows.Threading.DispatcherTimer _commitTimer;

        /// <summary>
        /// Brush and pen are frozen, which in WPF makes them read-only and shareable across threads
        /// and renders. The dash pattern 4,3 is measured in multiples of the pen width, so a 2-unit
        /// pen draws 8 on, 6 off.
        /// </summary>
        static Pen MakePen(Color color, double width, bool dashed = false)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            var pen = new Pen(brush, width)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            if (dashed) pen.DashStyle = new System.Windows.Media.DashStyle(new double[] { 4, 3 }, 0);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Returns null while the viewport is under one pixel wide or high, since no aspect ratio
        /// can be formed. The result is view times projection in System.Numerics row-vector order,
        /// so a point is transformed by this one matrix.
        /// </summary>
        Matrix4x4? ViewProjection()
        {
            double w = _view.ActualWidth, h = _view.ActualHeight;
            if (w < 1 || h < 1) return null;
            var p = _camera.Position;
            var d = _camera.LookDirection;
            var up = _camera.UpDirection;
            var eye = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
            var target = eye + new Vector3((float)d.X, (float)d.Y, (float)d.Z);
            var view = Matrix4x4.CreateLookAt(eye, target, new Vector3((float)up.X, (float)up.Y, (float)up.Z));
            // WPF's FieldOfView is the horizontal angle in degrees, but
            // CreatePerspectiveFieldOfView wants the vertical angle in radians, so the
            // half-angle's tangent is divided by the aspect ratio. Example: 90 degrees at aspect 2
            // gives tan 45 = 1, halved to 0.5, atan about 26.57, so a vertical fov of about 53.13
            // degrees.
            double aspect = w / h;
            double fov = 2.0 * Math.Atan(Math.Tan(_camera.FieldOfView * Math.PI / 360.0) / aspect);
            var proj = Matrix4x4.CreatePerspectiveFieldOfView((float)fov, (float)aspect, 0.5f, 1_000_000f);
            return view * proj;
        }

        /// <summary>
        /// Builds a diffuse base with the given opacity; with shine on it also adds the environment
        /// image as emissive light and a grey specular highlight of power 40. The specular alpha
        /// scales with opacity, so 0.4 gives 102.
        /// </summary>
        static Material ShinyMaterial(Color color, double opacity, bool shine = true)
        {
            var diffuse = new SolidColorBrush(color);
            diffuse.Opacity = opacity;
            var matte = new DiffuseMaterial(diffuse);
            if (!shine) return matte;
            var group = new MaterialGroup();
            group.Children.Add(matte);
            // At full opacity the shared EnvMap brush is used as is; otherwise a new brush over
            // the same image, with the same absolute 0..1 mapping, carries the opacity.
            var emissiveBrush = opacity >= 1.0
                ? EnvMap
                : new ImageBrush(EnvMap.ImageSource) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1), Opacity = opacity };
            group.Children.Add(new EmissiveMaterial(emissiveBrush));
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(
                (byte)(255.0 * opacity), 80, 80, 80)), 40));
            return group;
        }

        /// <summary>
        /// X-ray fixes the opacity at 0.4 for bodies and 0.35 for the plate and ignores the slider;
        /// otherwise a _transparency of 0.25 gives 0.75.
        /// </summary>
        double BodyOpacity => _xray ? 0.4 : 1.0 - _transparency;
        double PlateOpacity => _xray ? 0.35 : 1.0 - _transparency;

        /// <summary>
        /// Replaces both materials on every shaded model. In x-ray the shine layers are dropped and
        /// the back face is asked for at opacity 1, so BackFor returns an opaque back.
        /// </summary>
        void ApplyTransparency()
        {
            foreach (var (model, color, plate) in _shaded)
            {
                double t = plate ? PlateOpacity : BodyOpacity;
                model.Material = ShinyMaterial(color, t, !_xray);
                model.BackMaterial = BackFor(color, plate, _xray ? 1.0 : t);
            }
        }

        /// <summary>
        /// Below full opacity the back face is the same color, equally translucent. At full opacity
        /// the plate gets a fixed grey and other layers half their color, so (200,100,60) becomes
        /// (100,50,30).
        /// </summary>
        static System.Windows.Media.Media3D.Material BackFor(Color color, bool plate, double opacity)
        {
            if (opacity < 1.0)
            {
                var see = new SolidColorBrush(color);
                see.Opacity = opacity;
                return new DiffuseMaterial(see);
            }
            return new DiffuseMaterial(new SolidColorBrush(plate
                ? Color.FromRgb(107, 116, 132)
                : Color.FromRgb((byte)(color.R / 2), (byte)(color.G / 2), (byte)(color.B / 2))));
        }

        /// <summary>
        /// Only positions get the offset; a translation leaves normal directions unchanged.
        /// </summary>
        void RegisterShine(MeshGeometry3D mesh, Vector3D offset, bool plate)
        {
            var positions = new float[mesh.Positions.Count * 3];
            var normals = new float[mesh.Normals.Count * 3];
            for (int i = 0; i < mesh.Positions.Count; i++)
            {
                var q = mesh.Positions[i];
                positions[i * 3] = (float)(q.X + offset.X);
                positions[i * 3 + 1] = (float)(q.Y + offset.Y);
                positions[i * 3 + 2] = (float)(q.Z + offset.Z);
            }
            for (int i = 0; i < mesh.Normals.Count; i++)
            {
                var q = mesh.Normals[i];
                normals[i * 3] = (float)q.X;
                normals[i * 3 + 1] = (float)q.Y;
                normals[i * 3 + 2] = (float)q.Z;
            }
            _shine.Add((mesh, positions, normals, plate));
            // Computes coordinates for just the mesh added here instead of redoing every
            // registered mesh.
            UpdateShine(_shine.Count - 1);
        }

        /// <summary>
        /// With the default -1 every registered mesh is updated; a non-negative index updates only
        /// that entry. Nothing happens when the look direction is zero length.
        /// </summary>
        void UpdateShine(int only = -1)
        {
            if (_shine.Count == 0) return;
            var eye = _camera.Position;
            var d = _camera.LookDirection;
            if (d.LengthSquared < 1e-12) return;
            d.Normalize();
            // Right is look cross up; if up is parallel to the look direction the cross product
            // vanishes and X is used instead. Up is then rebuilt from right and look so the three
            // axes are orthogonal.
            var right = Vector3D.CrossProduct(d, _camera.UpDirection);
            if (right.LengthSquared < 1e-12) right = new Vector3D(1, 0, 0);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, d);

            float ex = (float)eye.X, ey = (float)eye.Y, ez = (float)eye.Z;
            float rx = (float)right.X, ry = (float)right.Y, rz = (float)right.Z;
            float upx = (float)up.X, upy = (float)up.Y, upz = (float)up.Z;
            // The third axis is the negated look direction, so it points from the scene back
            // toward the camera.
            float fx = (float)-d.X, fy = (float)-d.Y, fz = (float)-d.Z;

            int start = only < 0 ? 0 : only;
            int end = only < 0 ? _shine.Count : only + 1;
            for (int idx = start; idx < end; idx++)
            {
                var (mesh, positions, normals, plate) = _shine[idx];

                // Taking the shorter array keeps the loop inside both if positions and normals
                // differ in count.
                int count = Math.Min(positions.Length, normals.Length) / 3;
                var coords = new PointCollection(count);
                for (int i = 0; i < count; i++)
                {
                    // Direction from the eye to the vertex, normalised unless the vertex sits on
                    // the eye.
                    float vx = positions[i * 3] - ex;
                    float vy = positions[i * 3 + 1] - ey;
                    float vz = positions[i * 3 + 2] - ez;
                    float vl = MathF.Sqrt(vx * vx + vy * vy + vz * vz);
                    if (vl > 1e-9f) { vx /= vl; vy /= vl; vz /= vl; }
                    float nx = normals[i * 3], ny = normals[i * 3 + 1], nz = normals[i * 3 + 2];
                    float dot = vx * nx + vy * ny + vz * nz;
                    // Reflects the view direction about the normal, r = v - 2(v·n)n; this is an
                    // exact mirror when the normal has unit length.
                    float r = vx - 2f * dot * nx;
                    float gy = vy - 2f * dot * ny;
                    float gz = vz - 2f * dot * nz;
                    float rxv = r * rx + gy * ry + gz * rz;      // reflected, in camera space
                    float ryv = r * upx + gy * upy + gz * upz;
                    float rzv = r * fx + gy * fy + gz * fz;      // toward the camera
                    // Sphere-map projection: m = 2·sqrt(x² + y² + (z+1)²) and u = x/m + 0.5, v =
                    // 0.5 - y/m. A reflection straight back at the camera, (0,0,1), gives m = 4
                    // and lands at the map's centre (0.5, 0.5).
                    float m = 2f * MathF.Sqrt(rxv * rxv + ryv * ryv + (rzv + 1f) * (rzv + 1f));
                    // A reflection pointing straight away from the camera, z = -1, makes m zero;
                    // the floor avoids dividing by it.
                    if (m < 1e-6f) m = 1e-6f;
                    coords.Add(new Point(rxv / m + 0.5, 0.5 - ryv / m));
                }
                coords.Freeze();
                mesh.TextureCoordinates = coords;
            }
        }

        /// <summary>
        /// Paints a 256 by 256 grey sphere map whose pixels are read through the coordinates
        /// UpdateShine produces, so each pixel is lit for the reflection direction that maps to it.
        /// </summary>
        static ImageBrush MakeEnvMap()
        {
            const int W = 256, H = 256;
            var px = new byte[W * H * 4];
            var keyDir = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(-0.45f, 0.55f, 0.7f));
            var fillDir = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(0.65f, 0.25f, 0.7f));
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Pixel centre mapped to -1..1 on both axes, with y flipped so upper rows are
                    // positive, matching the 0.5 - y/m term in UpdateShine.
                    float nx = (x + 0.5f) / W * 2f - 1f;
                    float ny = 1f - (y + 0.5f) / H * 2f;
                    // Outside the unit disc rr is clamped to 1, so nz is 0 and the direction
                    // becomes (0,0,-1), facing away from the camera.
                    float rr = Math.Min(1f, nx * nx + ny * ny);
                    float nz = MathF.Sqrt(1f - rr);
                    // Inverts the sphere-map projection back to a reflection direction; the centre
                    // pixel gives (0,0,1), toward the camera.
                    var n = new System.Numerics.Vector3(2f * nz * nx, 2f * nz * ny, 2f * nz * nz - 1f);
                    float key = MathF.Max(0f, System.Numerics.Vector3.Dot(n, keyDir));
                    float fill = MathF.Max(0f, System.Numerics.Vector3.Dot(n, fillDir));
                    // A tight highlight (power 90) and a broad glow (power 10) from the key light,
                    // plus a weaker fill highlight (power 30).
                    float lum = 0.95f * MathF.Pow(key, 90f) + 0.3f * MathF.Pow(key, 10f) + 0.18f * MathF.Pow(fill, 30f);
                    // A bright horizontal band around n.Y = 0.42 with Gaussian width 0.07, fading
                    // as |n.X| grows and dropped where n.Z is -0.2 or less.
                    float window = MathF.Exp(-MathF.Pow((n.Y - 0.42f) / 0.07f, 2f))
                        * MathF.Max(0f, 1f - MathF.Abs(n.X) * 0.9f)
                        * (n.Z > -0.2f ? 1f : 0f);
                    // Adds the band and a faint brightening for upward directions; the total is
                    // clamped to 1 before scaling to a byte.
                    lum += 0.28f * window + 0.100f * MathF.Max(0f, n.Y);
                    byte v = (byte)(MathF.Min(1f, lum) * 255f);
                    int pixel = (y * W + x) * 4;
                    // Blue, green and red get the same value for grey; alpha is opaque.
                    px[pixel] = px[pixel + 1] = px[pixel + 2] = v;
                    px[pixel + 3] = 255;
                }
            var source = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, px, W * 4);
            source.Freeze();
            var brush = new ImageBrush(source);
            // Absolute mapping makes Viewport a texture-coordinate rectangle instead of
            // a tile's position and size - {0,0,1,1} is the whole map, once, left to right.
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Viewport = new Rect(0, 0, 1, 1);
            brush.Freeze();
            return brush;
        }

        public System.Windows.Controls.Primitives.ToggleButton FullScreenButton { get; private set; }
        public event Action<bool> FullScreenChanged;

        public System.Windows.Controls.Slider TransparencySlider { get; private set; }
        public event Action<Tool3D> ToolChanged;

        public event Action ContextMenuRequested;

        public event Action OpenIn2DRequested;

        /// <summary>
        /// Flags are tested in this order, so if more than one were set the earlier one would be
        /// reported. SetTool3D assigns them all from a single tool.
        /// </summary>
        public Tool3D CurrentTool3D
        {
            get
            {
                if (_extrudeHint) return Tool3D.Extrude;
                if (_tapeMode) return Tool3D.Tape;
                if (_offsetMode) return Tool3D.Offset;
                if (_splitMode) return Tool3D.Split;
                if (_measureMode) return Tool3D.Measure;
                if (_moveBodyMode) return Tool3D.MoveBody;
                if (_faceMode) return Tool3D.Face;
                // Hem shares the flange flag and is told apart by _hemMode.
                if (_flangeMode) return _hemMode ? Tool3D.Hem : Tool3D.Flange;
                if (_edgeMode == 1) return Tool3D.EdgeRound;
                if (_edgeMode == 2) return Tool3D.EdgeChamfer;
                if (_shellMode) return Tool3D.Shell;
                return Tool3D.None;
            }
        }

        /// <summary>
        /// Does nothing until the editor exists. Each mode flag is assigned, not toggled, so only
        /// the requested tool stays on afterward.
        /// </summary>
        public void SetTool3D(Tool3D tool)
        {
            if (_editor == null) return;

            // Clicking the active tool again puts it away.
            if (tool == CurrentTool3D && tool != Tool3D.Extrude)
                tool = Tool3D.None;

            _moveBodyMode = tool == Tool3D.MoveBody;
            _faceMode = tool == Tool3D.Face;
            _flangeMode = tool == Tool3D.Flange || tool == Tool3D.Hem;
            _hemMode = tool == Tool3D.Hem;
            _measureMode = tool == Tool3D.Measure;
            _extrudeHint = tool == Tool3D.Extrude;
            // Measured points and a half-made split do not carry over into another tool.
            _measure.Clear(); _measureFlat.Clear();
            _splitMode = tool == Tool3D.Split;
            _offsetMode = tool == Tool3D.Offset;
            _tapeMode = tool == Tool3D.Tape;
            _splitFirst = null;
            _edgeMode = tool == Tool3D.EdgeRound ? 1 : tool == Tool3D.EdgeChamfer ? 2 : 0;
            _shellMode = tool == Tool3D.Shell;
            if (_moveBodyButton != null) _moveBodyButton.IsChecked = _moveBodyMode;
            if (_faceButton != null) _faceButton.IsChecked = _faceMode;
            if (_flangeButton != null) _flangeButton.IsChecked = _flangeMode;
            // Hover state from the previous tool is cleared so it is not drawn as a highlight
            // under the new tool.
            _hoverFace = -1;
            _hoverEdge = null;
            _hoverCut = null;
            _hoverEdgeWorld = null;

            // Any 3D tool puts the 2D drawing tool away.
            if (tool != Tool3D.None)
                _editor.Tool = SketchTool.Select;

            if (tool == Tool3D.Extrude) _status.Text = "";
            RedrawSketch();
            UpdatePrompt();
            // Reports CurrentTool3D rather than the argument, so a toggle-off is announced as
            // None.
            ToolChanged?.Invoke(CurrentTool3D);
        }

        /// <summary>
        /// Returns early when extrude is not active, so ToolChanged is raised only on a real
        /// change.
        /// </summary>
        void EndExtrudeTool()
        {
            if (!_extrudeHint) return;
            _extrudeHint = false;
            UpdatePrompt();
            ToolChanged?.Invoke(CurrentTool3D);
        }

        /// <summary>
        /// Rebuilds the grid only when it is switched on and already has content.
        /// </summary>
        void RefreshGrid()
        {
            if (!_gridOn || _grid.Content == null) return;
            UpdateGrid(true);
        }

        /// <summary>
        /// Returns without redrawing when neither a start point nor any points are held.
        /// </summary>
        void ClearAirChain()
        {
            if (_airStart == null && _airPts.Count == 0) return;
            _airStart = null;
            _airPts.Clear();
            _airCursor = null;
            RedrawLive();
        }
    }
}
