using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>Stav pro zpět/znovu: plech, vrstvy, ohyby a kóty jednoho okamžiku.</summary>
    private sealed class Snap
    {
        public Sketch Plate = Sketch.Empty;
        public int Active;
        public double Thickness;
        public double Radius;
        public double Engrave;
        /// <summary>Všechna čísla nastavení v jednom řetězci, podle něj se pozná změna.</summary>
        public string Rest = "";
        public string? K;
        public List<(Vector3 A, Vector3 B)> Dims = [];
        public readonly List<SolidLayer> Layers = [];
        public readonly List<(bool Up, string Angle)> Bends = [];
        public readonly List<string> BendR = [];
        public readonly List<string> BendOrder = [];

        /// <summary>Stejný stav až na aktivní vrstvu.</summary>
        public bool SameAs(Snap other) =>
            Equals(Plate, other.Plate) && Rest == other.Rest && Layers.Count == other.Layers.Count
            && Layers.Zip(other.Layers).All(p => Equals(p.First.Sketch, p.Second.Sketch) && p.First.Key() == p.Second.Key());
    }

    private sealed partial class SolidLayer
    {
        public string Name = "";
        public Sketch Sketch = Sketch.Empty;
        public double Height;
        /// <summary>Horní plocha v % dolní (100 = hranol, 0 = kužel).</summary>
        public double TopScale = 100;
        public double ShellFloor = 2;
        public double ScalePercent = 100;
        public int PatternCount = 1;
        public double PatternDx;
        public List<EdgeCut> EdgeCuts = [];

        // Obrysy ve světových souřadnicích, přepočítané při každé stavbě těles.
        public List<Point2D> BaseRing = [];
        public List<Point2D> TopRing = [];
        public List<List<Point2D>> ExtraRings = [];
        public List<List<Point2D>> TopHoles = [];
        public List<List<Point2D>> TopExtra = [];
        public List<List<Point2D>> TopHoleRings = [];
        /// <summary>Díly náčrtu (obrys + otvory) a náčrt, ze kterého vznikly.</summary>
        public List<ImportedPartRef> Parts = [];
        public Sketch? PartsOf;

        /// <summary>Vnější obrysy a otvory všech dílů vrstvy.</summary>
        public IEnumerable<List<Point2D>> AllRings =>
            (BaseRing.Count > 0 ? [BaseRing] : Array.Empty<List<Point2D>>()).Concat(ExtraRings).Concat(TopHoles);

        public bool InBase(double x, double y) =>
            (InRing(BaseRing, x, y) || ExtraRings.Any(r => InRing(r, x, y))) && !TopHoles.Any(h => InRing(h, x, y));

        public bool InTop(double x, double y) =>
            (InRing(TopRing, x, y) || TopExtra.Any(r => InRing(r, x, y))) && !TopHoleRings.Any(h => InRing(h, x, y));
    }

    /// <summary>Díl náčrtu vrstvy: geometrie a její počátek v souřadnicích náčrtu.</summary>
    private sealed record ImportedPartRef(PelmeTix.Domain.PartGeometry Geometry, Point2D Origin);

    private sealed partial class ViewHandlers
    {
        public Part3DView owner = null!;
        public Border viewHost = null!;
        public Border panel = null!;
        public ToggleButton panelToggle = null!;
        public Border statusBar = null!;
        public Border summaryBar = null!;
    }

    private sealed partial class EdgeLineStyler
    {
        public SketchLine edgeLine = null!;
    }

    private sealed partial class LayerRow
    {
        internal void OnLockClick(object sender, RoutedEventArgs e)
        {
            layer.Locked = lockBtn.IsChecked == true;
            owner.ScheduleCommit();
            owner.RefreshLayerPanel();
            owner.RedrawSketch();
        }
    }

    /// <summary>Tlačítko pohledu lišty: nastaví azimut a výšku kamery.</summary>
    private sealed class ViewPreset
    {
        public ContentParts parts = null!;
        public double az;
        public double el;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            parts.owner._azimuth = az;
            parts.owner._elevation = el;
            parts.owner.UpdateCamera();
        }
    }

    /// <summary>Odsazení obrysu plochy: vždy z náčrtu před prvním odsazením.</summary>
    private sealed class OffsetState
    {
        public ContentParts parts = null!;
        public Sketch before = Sketch.Empty;
        public List<Guid> ids = [];

        internal void Apply(double distance)
        {
            var owner = parts.owner;
            var offset = SketchAdvanced.Offset(before, ids, distance, out string? error, out _);
            if (offset is null)
            {
                if (error != null)
                {
                    owner._status.Text = error;
                    owner._status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
                }
                return;
            }
            owner._editor.Apply(offset);
            owner._sketchChanged?.Invoke();
            if (owner._active == 0) owner.RebuildFromSketch();
            else owner.RebuildSolids();
            owner.RedrawSketch();
        }

        internal void OnValue(double value)
        {
            // A zero offset would only reload the snapshot, so the last result stays.
            if (Math.Abs(value) <= 1e-6) return;
            parts.owner._editor.Load(before);
            Apply(value);
        }
    }

    /// <summary>Síla plechu z pole (mm); neplatné číslo = poslední platná.</summary>
    private double Thickness => TryParseNumber(_thickness.Text, out double v) && v > 0 ? v : _lastThickness;

    /// <summary>Vnitřní poloměr ohybu (mm).</summary>
    private double Radius => TryParseNumber(_radius.Text, out double v) && v >= 0 ? v : _lastRadius;

    /// <summary>Hloubka gravírování (mm).</summary>
    private double EngraveDepth => TryParseNumber(_engrave.Text, out double v) && v >= 0 ? v : _lastEngrave;

    /// <summary>K-faktor z pole; „auto“ nebo neplatné číslo = DIN 6935, u ostrého ohybu 0,5.</summary>
    private double KFactor => TryParseNumber(_kfactor.Text, out double v) && v > 0 && v <= 1 ? v
        : Radius <= 0 ? 0.5 : SheetUnfold.KFactorDin6935(Radius, Thickness);

    /// <summary>Náčrt v editoru, bez editoru uložený náčrt plechu.</summary>
    private Sketch ActiveSketch => _editor?.Sketch ?? _plateSketch ?? Sketch.Empty;

    /// <summary>Vlastní poloměr ohybu z řádku ohybu, null = společný poloměr.</summary>
    private double? BendRadiusOverride(int line) =>
        line >= 0 && line < _bendR.Count && TryParseNumber(_bendR[line].Text, out double v) && v >= 0 ? v : null;

    /// <summary>Vnitřní poloměr ohybu: vlastní, jinak společný.</summary>
    private double BendRadiusOf(int line) => BendRadiusOverride(line) ?? Radius;

    /// <summary>Číslo z textu: desetinná čárka, typografické minus i jednoduchý výraz (2*15).</summary>
    private static bool TryParseNumber(string text, out double value) =>
        SketchExpression.TryEvaluate(text.Trim().Replace('−', '-'), out value) && double.IsFinite(value);

    /// <summary>Číslo z textu; neplatné = <paramref name="fallback"/>, kladné <paramref name="min"/> je dolní mez.</summary>
    private static double ParseNumber(string text, double fallback = 0, double min = 0)
    {
        if (!TryParseNumber(text, out double v)) return fallback;
        return min > 0 ? Math.Max(min, v) : v;
    }

    /// <summary>Bod (x, y) uvnitř uzavřeného obrysu (sudý–lichý počet průsečíků).</summary>
    private static bool InRing(List<Point2D> ring, double x, double y)
    {
        if (ring is null || ring.Count < 3) return false;
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            Point2D a = ring[i], b = ring[j];
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Těleso, které není prostým vysunutím náčrtu (rotace, tažení, zkroucení, šikmost).</summary>
    private static bool NotPrism(SolidLayer l) =>
        l.RevolveDeg > 0 || l.Sweep || Math.Abs(l.TwistDeg) > 1e-6 || Math.Abs(l.LeanX) > 1e-6 || Math.Abs(l.LeanY) > 1e-6;

    /// <summary>Směr a délka posunu tažením.</summary>
    private static (Point2D Dir, double Length) MoveInfo(Point2D offset)
    {
        double len = offset.Length;
        return len > 1e-12 ? (new Point2D(offset.X / len, offset.Y / len), len) : (new Point2D(1, 0), 0);
    }

    /// <summary>Jednořádkové číselné pole.</summary>
    private static TextBox PlainBox(double width) => new()
    {
        Width = width,
        Margin = new Thickness(4, 2, 0, 2),
        Padding = new Thickness(2, 1, 2, 1),
        VerticalAlignment = VerticalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>Pole nastavení plechu nebo ohybu: Enter nebo odchod z pole přepočítá model.</summary>
    private void Commit(TextBox box)
    {
        string last = box.Text;
        void Apply()
        {
            if (box.Text == last) return;
            last = box.Text;
            Restack();
            Recompute();
            ScheduleCommit();
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Apply();
            box.SelectAll();
        };
        box.LostKeyboardFocus += (_, _) => Apply();
    }

    /// <summary>Provede úpravu z kóty a zapíše krok pro zpět.</summary>
    private void Commit(Action apply)
    {
        apply();
        ScheduleCommit();
        UpdateLabels();
    }

    /// <summary>Pole vrstvy: Enter nebo odchod z pole změněnou hodnotu použije.</summary>
    private static void CommitBox(TextBox box, Action commit)
    {
        string last = box.Text;
        void Apply()
        {
            if (box.Text == last) return;
            last = box.Text;
            commit();
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Apply();
        };
        box.LostKeyboardFocus += (_, _) => Apply();
    }

    /// <summary>Pole s tlačítky − a +; krok se Shiftem ×10, s Ctrl ×0,1.</summary>
    private static FrameworkElement Stepper(TextBox box, double step, Action apply)
    {
        var factory = new StepButtonFactory { box = box, step = step, apply = apply };
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(factory.MakeButton("−", -1));
        row.Children.Add(box);
        row.Children.Add(factory.MakeButton("+", 1));
        return row;
    }
}
