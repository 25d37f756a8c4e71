// Stands in for the ACadSharp DXF library (a small replacement written from its callers in PelmeTix).
using System.Diagnostics.CodeAnalysis;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Tables
{
    public abstract class TableEntry(string name)
    {
        public string Name { get; } = name;
    }

    /// <summary>Table entries by name, case-insensitive, in insertion order.</summary>
    public class Table<T> : IEnumerable<T> where T : TableEntry
    {
        private readonly Dictionary<string, T> _map = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<T> _list = new();

        /// <exception cref="ArgumentException">An entry of that name exists.</exception>
        public void Add(T entry)
        {
            _map.Add(entry.Name, entry);
            _list.Add(entry);
        }

        public bool TryGetValue(string name, [MaybeNullWhen(false)] out T entry) => _map.TryGetValue(name, out entry);
        public T this[string name] => _map[name];
        internal T Get(string name, Func<T> create)
        {
            if (!_map.TryGetValue(name, out var e)) Add(e = create());
            return e;
        }
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Layer(string name) : TableEntry(name)
    {
        public Color Color { get; set; } = new(7);
        public LineType? LineType { get; set; }
    }

    public class LineType(string name) : TableEntry(name)
    {
        public string Description { get; set; } = "";
        internal List<Segment> Segments { get; } = new();
        public void AddSegment(Segment segment) => Segments.Add(segment);

        /// <summary>A dash (positive length) or a gap (negative).</summary>
        public class Segment
        {
            public double Length { get; set; }
        }
    }

    public class AppId(string name) : TableEntry(name);

    /// <summary>A text style; its font file (e.g. an SHX) is written as the STYLE entry's primary font.</summary>
    public class TextStyle(string name) : TableEntry(name)
    {
        public string Filename { get; set; } = "";
    }

    /// <summary>DIMZIN values.</summary>
    public enum ZeroHandling
    {
        /// <summary>
        /// This stub has no members for the DIMZIN values 2 and 3, the mixed feet-and-inches
        /// settings. ACadSharp's ZeroHandling enum defines those values as well.
        /// </summary>
        SuppressZeroFeetAndInches = 0, ShowZeroFeetAndInches = 1, SuppressDecimalLeadingZeroes = 4,
        SuppressDecimalTrailingZeroes = 8, SuppressDecimalLeadingAndTrailingZeroes = 12,
    }

    public class DimensionStyle(string name) : TableEntry(name)
    {
        public double TextHeight { get; set; } = 2.5;
        public double ArrowSize { get; set; } = 2.5;
        public double ExtensionLineExtension { get; set; } = 1.25;
        public double ExtensionLineOffset { get; set; } = 0.625;
        public short DecimalPlaces { get; set; } = 2;
        public ZeroHandling ZeroHandling { get; set; } = ZeroHandling.SuppressDecimalTrailingZeroes;
    }

    public class BlockRecord(string name) : TableEntry(name)
    {
        public List<Entity> Entities { get; } = new();
        public Blocks.Block BlockEntity { get; } = new();
    }
}

namespace ACadSharp.Blocks
{
    /// <summary>The BLOCK entity of a block record.</summary>
    public class Block
    {
        public XYZ BasePoint { get; set; }
    }
}

namespace ACadSharp.XData
{
    /// <summary>One XDATA group (code 1000-1071) with its value as written in DXF.</summary>
    public class ExtendedDataRecord
    {
        internal ExtendedDataRecord(int code, string raw) { Code = code; Raw = raw; }
        internal int Code { get; }
        internal string Raw { get; }
    }

    public class ExtendedDataString(string value) : ExtendedDataRecord(1000, value)
    {
        public string Value => Raw;
    }

    public class ExtendedData(IEnumerable<ExtendedDataRecord> records)
    {
        public List<ExtendedDataRecord> Records { get; } = records.ToList();
    }

    /// <summary>XDATA of one entity per registered application.</summary>
    public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
    {
        private readonly Dictionary<AppId, ExtendedData> _d = new();

        public void Add(AppId app, IEnumerable<ExtendedDataRecord> records)
        {
            if (_d.TryGetValue(app, out var x)) x.Records.AddRange(records);
            else _d[app] = new ExtendedData(records);
        }

        public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => _d.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
