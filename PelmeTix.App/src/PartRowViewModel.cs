/*
 * Bindable row that shows one part and sends the user's edits back to the owner by part Id. Update
 * copies a Part into every display property while _updating is set, so during a refresh the
 * editable setters only store their values and never call _owner. Outside Update, each editable
 * setter stores the new value and then asks the owner to change the part, through UpdatePart with
 * a description text and a transform, or through SetPartQuantity. When input cannot be used, the
 * setter calls RefreshFromSession instead of changing the part.
 */
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;

namespace PelmeTix.App;

public sealed class PartRowViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    /// <summary>
    /// True only while Update runs. The setters check it so values loaded from the part are not
    /// sent back to the owner as edits.
    /// </summary>
    private bool _updating;
    private string _name = "";
    private string _quantityText = "";
    private string _placedText = "";
    private string _sizeText = "";
    private string _areaText = "";
    private string _perimeterText = "";
    private string _rotationText = "";
    private ImageSource? _thumbnail;
    private Brush? _colorBrush;
    private bool _isVisible = true;
    private bool _isLocked;
    private bool _rotationEnabled = true;
    private string? _issueText;
    private bool _hasError;
    private bool _isComplete;
    private bool _isChecked;
    private string _issueMark = "";
    private string _mirrorText = "";
    private int _rotationIndex;
    /// <summary>
    /// Starts at 1, the middle of the three priority choices, until Update loads the real index.
    /// </summary>
    private int _priorityIndex = 1;
    private bool _mirrorAllowed;
    private string _order = "";
    private string _materialText = "";

    public PartRowViewModel(MainViewModel owner, Guid id)
    {
        _owner = owner;
        Id = id;
        // Both commands change the quantity through the owner rather than through Part. They are
        // enabled only while the owner reports IsEditable.
        IncrementCommand = new RelayCommand(() => _owner.ChangePartQuantity(Id, 1), () => _owner.IsEditable);
        // Decrement is also disabled when Part is null, because the lifted null > 0 comparison is
        // false. It is disabled as well when the quantity is already 0, so this command never
        // steps below zero.
        DecrementCommand = new RelayCommand(() => _owner.ChangePartQuantity(Id, -1), () => _owner.IsEditable && Part?.Quantity > 0);
    }

    public ICommand IncrementCommand { get; }
    public ICommand DecrementCommand { get; }

    /// <summary>Index priority v combobu (0 = Vysoká … 2 = Nízká).</summary>
    public int PriorityIndex
    {
        get => _priorityIndex;
        set
        {
            // A negative index, which a combo box reports when nothing is selected, is stored but
            // never written to the part.
            if (!Set(ref _priorityIndex, value, nameof(PriorityIndex)) || _updating || value < 0) return;
            // The combo index is mapped to the stored priority value. The label in the description
            // text is then derived from that value rather than from the index.
            int priority = PartOptions.PriorityValue(value);
            _owner.UpdatePart(Id, L.T("Priorita: {0}", PartOptions.PriorityLabel(priority).ToLowerInvariant()), p => p with { Priority = priority });
        }
    }

    /// <summary>Index režimu rotace v combobu — libovolný krok je nastavovaný číslem ve vlastnostech.</summary>
    public int RotationIndex
    {
        get => _rotationIndex;
        set
        {
            if (!Set(ref _rotationIndex, value, nameof(RotationIndex)) || _updating) return;
            // Indexes from CustomIndex upward cannot be applied from the combo, because they need
            // a step or an angle list. The row shows a hint and reloads from the session without
            // writing anything.
            if (value < 0 || value >= PartOptions.CustomIndex)
            {
                _owner.StatusText = L.T("Vlastní krok nebo seznam úhlů nastavte ve vlastnostech dílu (vpravo).");
                _owner.RefreshFromSession(); // vrátí combo na skutečný režim
                return;
            }
            // PartOptions.Rotation receives the part's current policy as well as the chosen index.
            // WithRotation then applies the resulting policy to the part.
            _owner.UpdatePart(Id, L.T("Otáčení: {0}", PartOptions.RotationChoices[value].ToLowerInvariant()),
                p => PartOptions.WithRotation(p, PartOptions.Rotation(value, p.Rotation)));
        }
    }

    public Guid Id { get; }

    /// <summary>Posledně zobrazená data dílu — pro editaci vlastností v panelu.</summary>
    public Part? Part { get; private set; }

    public string Name { get => _name; private set => Set(ref _name, value, nameof(Name)); }

    public bool IsChecked
    {
        get => _isChecked;
        // The checked flag is UI-only and never modifies the part. Unlike the editable setters, it
        // notifies the owner even during Update.
        set { if (Set(ref _isChecked, value, nameof(IsChecked))) _owner.OnPartCheckedChanged(); }
    }
    public string QuantityText
    {
        get => _quantityText;
        // Blank input is stored as typed without touching the part, so the user can clear the box
        // while typing. During Update this branch is skipped, and the assignment below only stores
        // the text.
        set { if (string.IsNullOrWhiteSpace(value) && !_updating) { Set(ref _quantityText, value ?? "", nameof(QuantityText)); return; }
            if (!Set(ref _quantityText, value, nameof(QuantityText)) || _updating) return;
            // Only whole numbers of 0 or more, parsed in the current culture, reach the owner. For
            // example " 3 " sends 3, while "-1" or "abc" call RefreshFromSession instead.
            if (int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int quantity) && quantity >= 0)
                _owner.SetPartQuantity(Id, quantity);
            else _owner.RefreshFromSession();
        }
    }
    public string PlacedText { get => _placedText; private set => Set(ref _placedText, value, nameof(PlacedText)); }
    public string SizeText { get => _sizeText; private set => Set(ref _sizeText, value, nameof(SizeText)); }
    public string AreaText { get => _areaText; private set => Set(ref _areaText, value, nameof(AreaText)); }
    public string PerimeterText { get => _perimeterText; private set => Set(ref _perimeterText, value, nameof(PerimeterText)); }
    public string RotationText { get => _rotationText; private set => Set(ref _rotationText, value, nameof(RotationText)); }
    public ImageSource? Thumbnail { get => _thumbnail; private set => Set(ref _thumbnail, value, nameof(Thumbnail)); }
    public Brush? ColorBrush { get => _colorBrush; private set => Set(ref _colorBrush, value, nameof(ColorBrush)); }

    public bool IsVisible
    {
        get => _isVisible;
        // The part stores the inverse flag, so making the row visible writes Hidden = false.
        set { if (!Set(ref _isVisible, value, nameof(IsVisible)) || _updating) return; _owner.UpdatePart(Id, value ? L.T("Zobrazit díl") : L.T("Skrýt díl"), p => p with { Hidden = !value }); }
    }
    public bool IsLocked
    {
        get => _isLocked;
        set { if (!Set(ref _isLocked, value, nameof(IsLocked)) || _updating) return; _owner.UpdatePart(Id, value ? L.T("Zamknout díl") : L.T("Odemknout díl"), p => p with { Locked = value }); }
    }
    public bool MirrorAllowed
    {
        get => _mirrorAllowed;
        set { if (!Set(ref _mirrorAllowed, value, nameof(MirrorAllowed)) || _updating) return; _owner.UpdatePart(Id, value ? L.T("Povolit zrcadlení") : L.T("Zakázat zrcadlení"), p => PartOptions.WithMirror(p, value)); }
    }
    public bool RotationEnabled
    {
        get => _rotationEnabled;
        set { if (!Set(ref _rotationEnabled, value, nameof(RotationEnabled)) || _updating) return;
            // Turning rotation back on keeps any mode other than None and changes
            // None to Step90, so a custom step is not lost by toggling.
            _owner.UpdatePart(Id, value ? L.T("Povolit rotaci") : L.T("Zakázat rotaci"), p => p with
            {
                Rotation = value ? (p.Rotation.Mode == RotationMode.None ? p.Rotation with { Mode = RotationMode.Step90 } : p.Rotation)
                                 : p.Rotation with { Mode = RotationMode.None }
            }); }
    }
    public string? IssueText { get => _issueText; private set => Set(ref _issueText, value, nameof(IssueText)); }
    public bool HasError { get => _hasError; private set => Set(ref _hasError, value, nameof(HasError)); }
    public bool IsComplete { get => _isComplete; private set => Set(ref _isComplete, value, nameof(IsComplete)); }
    public string IssueMark { get => _issueMark; private set => Set(ref _issueMark, value, nameof(IssueMark)); }
    public string MirrorText { get => _mirrorText; private set => Set(ref _mirrorText, value, nameof(MirrorText)); }
    /// <summary>Zakázka dílu.</summary>
    public string Order
    {
        get => _order;
        set
        {
            value = value?.Trim() ?? "";
            if (!Set(ref _order, value, nameof(Order)) || _updating) return;
            // The value is already trimmed, and null has become empty. So " A1 " and "A1" count as
            // the same order, and an empty order gets its own description text.
            _owner.UpdatePart(Id, L.T("Zakázka: {0}", value.Length == 0 ? L.T("bez zakázky") : value), p => p with { Order = value });
        }
    }
    /// <summary>Materiál dílu (pro panel vlastností).</summary>
    public string MaterialText { get => _materialText; private set => Set(ref _materialText, value, nameof(MaterialText)); }

    /// <summary>
    /// Refreshes every display property from the given part data in one pass. _updating is cleared
    /// in finally, so an exception cannot leave the row ignoring later edits. The issues argument
    /// is null when there is nothing to report.
    /// </summary>
    public void Update(Part part, int placed, UnitFormatter units, string? issues, bool hasError)
    {
        _updating = true;
        try
        {
            Part = part;
            Name = part.Name;
            // This goes through the public setter, but with _updating set it only stores the text.
            QuantityText = part.Quantity.ToString(CultureInfo.CurrentCulture);
            PlacedText = $"{placed} / {part.Quantity}";
            // A part with quantity 0 is never complete. For example, 3 placed of 3 is complete,
            // while 0 of 0 is not.
            IsComplete = placed >= part.Quantity && part.Quantity > 0;
            SizeText = units.FormatValue(part.Geometry.WidthMm) + " × " + units.FormatValue(part.Geometry.HeightMm);
            AreaText = units.FormatArea(part.Geometry.AreaMm2);
            PerimeterText = units.Format(part.Geometry.CutLengthMm);
            RotationText = DescribeRotation(part.Rotation);
            // The fallback text is used only when the material is blank and the thickness is not
            // positive. Otherwise material and formatted thickness are joined and trimmed, so a
            // blank material with a positive thickness shows just the thickness.
            MaterialText = string.IsNullOrWhiteSpace(part.Material) && part.ThicknessMm <= 0
                ? L.T("libovolný")
                : (part.Material + " " + (part.ThicknessMm > 0 ? units.Format(part.ThicknessMm) : "")).Trim();
            Thumbnail = RenderCache.ThumbnailOf(part.Geometry, part.ColorArgb);
            ColorBrush = RenderCache.BrushesOf(part.ColorArgb).Outline;
            IsVisible = !part.Hidden;
            IsLocked = part.Locked;
            // The rotation flag and the rotation index both come from the same policy. While
            // _updating is set, neither setter writes the policy back.
            RotationEnabled = part.Rotation.IsRotationAllowed;
            RotationIndex = PartOptions.RotationIndex(part.Rotation);
            PriorityIndex = PartOptions.PriorityIndex(part.Priority);
            MirrorAllowed = PartOptions.IsMirrorAllowed(part.Mirror);
            Order = part.Order;
            IssueText = issues;
            HasError = hasError;
            // The error mark takes precedence. Any non-null issues text without an error gives the
            // warning mark, and only a null text with no error gives the OK mark.
            IssueMark = hasError ? L.T("✖ chyba") : issues != null ? L.T("⚠ varování") : "✔ OK";
            // Both axes allowed gives "H + V", a single axis gives its letter, and neither gives a
            // dash.
            MirrorText = part.Mirror.AllowHorizontal && part.Mirror.AllowVertical ? "H + V"
                       : part.Mirror.AllowHorizontal ? "H"
                       : part.Mirror.AllowVertical ? "V" : "–";
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Maps a rotation policy to short text. Only CustomStep uses the policy's own number,
    /// formatted with at most two decimals in the current culture. For example, 7.5 becomes "7.5°",
    /// or "7,5°" under a comma-decimal culture. Unknown modes give "?".
    /// </summary>
    public static string DescribeRotation(RotationPolicy r) => r.Mode switch
    {
        RotationMode.None => "0°",
        RotationMode.Step90 => "90°",
        RotationMode.Step45 => "45°",
        RotationMode.Step15 => "15°",
        RotationMode.Step5 => "5°",
        RotationMode.CustomStep => r.CustomStepDegrees.ToString("0.##", CultureInfo.CurrentCulture) + "°",
        RotationMode.List => L.T("seznam"),
        RotationMode.Free => L.T("libovolná"),
        _ => "?"
    };
}
