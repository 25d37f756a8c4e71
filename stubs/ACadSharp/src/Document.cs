// Stands in for the ACadSharp DXF library (a small replacement written from its callers in PelmeTix).
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;

namespace CSMath
{
    public readonly record struct XY(double X, double Y);

    public readonly record struct XYZ(double X, double Y, double Z)
    {
        public static XYZ Zero => default;
        internal static XYZ AxisZ => new(0, 0, 1);
    }
}

namespace ACadSharp.Types.Units
{
    /// <summary>The DXF <c>$INSUNITS</c> codes.</summary>
    public enum UnitsType
    {
        Unitless, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Yards,
        Angstroms, Nanometers, Microns, Decimeters, Decameters, Hectometers, Gigameters, AstronomicalUnits,
        LightYears, Parsecs, USSurveyFeet, USSurveyInch, USSurveyYard, USSurveyMile,
    }
}

namespace ACadSharp
{
    public enum ACadVersion { Unknown, AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }

    public class CadHeader
    {
        public UnitsType InsUnits { get; set; }
        public ACadVersion Version { get; set; }
    }

    public class CadDocument
    {
        internal readonly BlockRecord ModelSpace = new("*Model_Space"), PaperSpace = new("*Paper_Space");

        /// <summary>
        /// Fills fewer default tables than ACadSharp's own constructor: no text style is added
        /// here, so TextStyles starts empty, while ACadSharp's document starts with a Standard text
        /// style.
        /// </summary>
        public CadDocument(ACadVersion version = ACadVersion.AC1018)
        {
            Header.Version = version;
            Layers.Add(new Layer("0"));
            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) LineTypes.Add(new LineType(n));
            AppIds.Add(new AppId("ACAD"));
            DimensionStyles.Add(new DimensionStyle("Standard"));
            BlockRecords.Add(ModelSpace);
            BlockRecords.Add(PaperSpace);
        }

        public CadHeader Header { get; } = new();
        public Table<Layer> Layers { get; } = new();
        public Table<LineType> LineTypes { get; } = new();
        public Table<AppId> AppIds { get; } = new();
        public Table<DimensionStyle> DimensionStyles { get; } = new();
        public Table<TextStyle> TextStyles { get; } = new();
        public Table<BlockRecord> BlockRecords { get; } = new();
        /// <summary>The model space entities.</summary>
        public List<Entity> Entities => ModelSpace.Entities;
    }

    /// <summary>An ACI index (0 ByBlock, 256 ByLayer) or a 24-bit true colour.</summary>
    public readonly struct Color
    {
        private const int TrueFlag = 1 << 30;
        private readonly int _v;

        public Color(short index)
        {
            if (index is < 0 or > 256) throw new ArgumentOutOfRangeException(nameof(index));
            _v = index;
        }

        public Color(byte r, byte g, byte b) => _v = TrueFlag | r << 16 | g << 8 | b;

        public static Color ByLayer => new(256);
        public static Color ByBlock => new(0);
        public bool IsTrueColor => (_v & TrueFlag) != 0;
        public bool IsByLayer => _v == 256;
        public bool IsByBlock => _v == 0;
        public short Index => IsTrueColor ? (short)-1 : (short)_v;
        public byte R => (byte)(Rgb >> 16);
        public byte G => (byte)(Rgb >> 8);
        public byte B => (byte)Rgb;
        internal int Rgb => IsTrueColor ? _v & 0xFFFFFF : Aci(_v);

        internal static Color FromRgb(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        // The standard AutoCAD Color Index palette: 1-9 fixed, 10-249 24 hues x 5 shades x full/half
        // saturation, 250-255 greys.
        private static int Aci(int i)
        {
            if (i is <= 0 or >= 256) return 0;
            if (i < 10) return new[] { 0, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 }[i];
            if (i >= 250) return new[] { 0x333333, 0x505050, 0x696969, 0x828282, 0xBEBEBE, 0xFFFFFF }[i - 250];
            int k = i - 10, sector = k / 40;
            double v = new[] { 255, 204, 153, 127, 76 }[k % 10 / 2], lo = k % 2 == 1 ? v / 2 : 0, f = k / 10 % 4 / 4.0;
            double up = lo + (v - lo) * f, down = v - (v - lo) * f;
            var (r, g, b) = sector switch
            {
                0 => (v, up, lo), 1 => (down, v, lo), 2 => (lo, v, up),
                3 => (lo, down, v), 4 => (up, lo, v), _ => (v, lo, down),
            };
            return (int)r << 16 | (int)g << 8 | (int)b;
        }
    }
}
