/*
 * Bindable row for one sheet stock entry that displays counts and usage and sends the user's edits
 * to the owner by stock Id. Update sets _updating, so the count, priority and enabled setters only
 * store values during a refresh. It rebuilds the thumbnail only when the outline or the size
 * changes. Outside Update, edits go to SetStockCount, SetStockPriority or SetStockEnabled on the
 * owner, and unparsable counts call RefreshFromSession.
 */
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;

namespace PelmeTix.App;

public sealed class SheetStockRowViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private bool _updating;
    /// <summary>
    /// The previously shown stock. It feeds the properties panel and lets Update decide whether the
    /// thumbnail must be redrawn.
    /// </summary>
    private SheetStock? _stock;
    private string _name = "";
    private string _sizeText = "";
    private string _thicknessText = "";
    private string _material = "";
    private string _availableText = "";
    private string _usedText = "";
    private string _kindText = "";
    private string _remainingText = "";
    private ImageSource? _thumbnail;
    private bool _isRemnant;
    private bool _isExhausted;
    private bool _isEnabled = true;
    private string _priorityText = "";
    private string _detailText = "";
    private string _usageText = "";
    private int _priorityIndex = 1;
    private string _materialLine = "";

    public SheetStockRowViewModel(MainViewModel owner, Guid id)
    {
        _owner = owner;
        Id = id;
        // Both steps are guarded only by IsEditable. Neither command checks the current count
        // here.
        IncrementCommand = new RelayCommand(() => _owner.ChangeStockCount(Id, 1), () => _owner.IsEditable);
        DecrementCommand = new RelayCommand(() => _owner.ChangeStockCount(Id, -1), () => _owner.IsEditable);
    }

    public string PriorityText { get => _priorityText; private set => Set(ref _priorityText, value, nameof(PriorityText)); }

    public int PriorityIndex
    {
        get => _priorityIndex;
        set
        {
            // As in the part row, a negative index is stored but not sent to the owner.
            if (!Set(ref _priorityIndex, value, nameof(PriorityIndex)) || _updating || value < 0) return;
            _owner.SetStockPriority(Id, PartOptions.PriorityValue(value));
        }
    }

    public string DetailText { get => _detailText; private set => Set(ref _detailText, value, nameof(DetailText)); }

    public string UsageText { get => _usageText; private set => Set(ref _usageText, value, nameof(UsageText)); }
    public System.Windows.Input.ICommand IncrementCommand { get; }
    public System.Windows.Input.ICommand DecrementCommand { get; }
    public bool IsEnabled
    {
        get => _isEnabled;
        set { if (!Set(ref _isEnabled, value, nameof(IsEnabled)) || _updating) return; _owner.SetStockEnabled(Id, value); }
    }
    public Guid Id { get; }

    /// <summary>Sklad pro panel Vlastnosti.</summary>
    public SheetStock? Stock { get => _stock; private set => Set(ref _stock, value, nameof(Stock)); }
    public string Name { get => _name; private set => Set(ref _name, value, nameof(Name)); }
    public string SizeText { get => _sizeText; private set => Set(ref _sizeText, value, nameof(SizeText)); }
    public string ThicknessText { get => _thicknessText; private set => Set(ref _thicknessText, value, nameof(ThicknessText)); }
    public string Material { get => _material; private set => Set(ref _material, value, nameof(Material)); }

    public string MaterialLine { get => _materialLine; private set => Set(ref _materialLine, value, nameof(MaterialLine)); }

    /// <summary>Editovatelný „k dispozici" — „∞" nebo číslo.</summary>
    public string AvailableText
    {
        get => _availableText;
        set { if (!Set(ref _availableText, value, nameof(AvailableText)) || _updating) return;
            string t = (value ?? "").Trim();
            // Empty input and the infinity sign both send a count of 0 to the owner.
            if (t.Length == 0 || t == "∞") { _owner.SetStockCount(Id, 0); return; }
            // Other input must be a non-negative integer in the current culture. For example "5"
            // sends 5, while "-2" or "abc" call RefreshFromSession.
            if (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int n) && n >= 0)
                _owner.SetStockCount(Id, n);
            else _owner.RefreshFromSession(); }
    }

    public string UsedText { get => _usedText; private set => Set(ref _usedText, value, nameof(UsedText)); }
    public string KindText { get => _kindText; private set => Set(ref _kindText, value, nameof(KindText)); }
    public string RemainingText { get => _remainingText; private set => Set(ref _remainingText, value, nameof(RemainingText)); }
    public ImageSource? Thumbnail { get => _thumbnail; private set => Set(ref _thumbnail, value, nameof(Thumbnail)); }
    public bool IsRemnant { get => _isRemnant; private set => Set(ref _isRemnant, value, nameof(IsRemnant)); }
    public bool IsExhausted { get => _isExhausted; private set => Set(ref _isExhausted, value, nameof(IsExhausted)); }

    /// <summary>
    /// priority is an optional display rank. A value of 0 or less leaves PriorityText empty, and 2
    /// gives "2.". The used count drives the usage, remaining and exhausted values.
    /// </summary>
    public void Update(SheetStock stock, int used, UnitFormatter units, int priority = 0)
    {
        _updating = true;
        try
        {
            // Redraws on the first call, when the outline compares unequal, or when width or
            // height changes. A stock without an outline is drawn as a rectangle of its size, and
            // remnants get a different fixed color.
            if (_stock?.Outline != stock.Outline || _stock == null || _stock.WidthMm != stock.WidthMm || _stock.HeightMm != stock.HeightMm)
                Thumbnail = RenderCache.ThumbnailOf(stock.Outline ?? PartGeometry.Rectangle(stock.WidthMm, stock.HeightMm, 0.01),
                    stock.IsRemnant ? 0xFFE0A030 : 0xFF90A4AE);
            Stock = stock;
            Name = stock.Name;
            SizeText = units.FormatValue(stock.WidthMm) + " × " + units.FormatValue(stock.HeightMm);
            ThicknessText = units.Format(stock.ThicknessMm);
            Material = stock.Material;
            // Unlimited stock shows the infinity sign whatever its AvailableCount is. Assigning
            // here only stores the text because _updating is set.
            AvailableText = stock.IsUnlimited ? "∞"
                : stock.AvailableCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
            UsedText = used.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Remaining is clamped at 0. For example, 3 available and 5 used shows 0, not -2.
            RemainingText = stock.IsUnlimited ? "∞"
                : Math.Max(0, stock.AvailableCount - used).ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Becomes true once used reaches the available count, so 3 used of 3 already counts as
            // exhausted. It is never true for unlimited stock.
            IsExhausted = !stock.IsUnlimited && used >= stock.AvailableCount;
            IsRemnant = stock.IsRemnant;
            KindText = stock.IsRemnant ? L.T("Zbytek") : L.T("Tabule");
            IsEnabled = stock.Enabled;
            PriorityText = priority > 0 ? priority.ToString(System.Globalization.CultureInfo.CurrentCulture) + "." : "";
            PriorityIndex = PartOptions.PriorityIndex(stock.Priority);
            // These lines read SizeText and ThicknessText, so they must stay after those
            // assignments.
            DetailText = $"{SizeText} {units.Symbol} · {stock.Material} {ThicknessText} · {(stock.IsRemnant ? L.T("zbytek") : L.T("tabule"))}";
            MaterialLine = $"{(string.IsNullOrWhiteSpace(stock.Material) ? "–" : stock.Material)} · {L.T("tl.")} {ThicknessText}";
            // Limited stock shows used and the same clamped remaining count. Unlimited stock
            // mentions the used count only when it is above 0.
            UsageText = stock.IsUnlimited
                ? (used > 0 ? L.T("neomezeně · použito {0}", used) : L.T("neomezeně"))
                : L.T("použito {0} · zbývá {1}", used, Math.Max(0, stock.AvailableCount - used));
        }
        finally { _updating = false; }
    }
}
