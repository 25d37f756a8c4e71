namespace PelmeTix.App;
using PelmeTix.Domain;
using PelmeTix.Editor;

/// <summary>Co si skladové okno z otevřeného modelu vezme do projektu.</summary>
/// <param name="Take">Položky skladu, které se mají vzít do projektu.</param>
public sealed record WarehouseDialogResult(SheetWarehouse Warehouse, IReadOnlyList<WarehouseItem> Take);

/// <summary>
/// Položka skladu jako řádek skladového okna.
/// </summary>
public sealed class WarehouseRowViewModel : ObservableObject
{
    private WarehouseItem _item;
    private bool _take;

    public WarehouseRowViewModel(WarehouseItem item, UnitFormatter units, bool inProject = false)
    {
        _item = item;
        Units = units;
        InProject = inProject;
        // Náhled jen k rozpoznání tvaru; zbytky a tabule mají jinou barvu.
        Thumbnail = RenderCache.ThumbnailOf(
            item.Stock.Outline ?? PartGeometry.Rectangle(item.Stock.WidthMm, item.Stock.HeightMm, 0.01),
            item.Stock.IsRemnant ? 0xFFE0A030u : 0xFF90A4AEu);

        // The decrement button is disabled at 0, and the setter also clamps at 0, so the count
        // never goes negative.
        DecrementCommand = new RelayCommand(() => Quantity = Math.Max(0, Quantity - 1), () => Quantity > 0);
        IncrementCommand = new RelayCommand(() => Quantity++);
    }

    private UnitFormatter Units { get; }

    /// <summary>Položka sama.</summary>
    public WarehouseItem Item => _item;

    /// <summary>Náhled tvaru.</summary>
    public System.Windows.Media.ImageSource Thumbnail { get; }

    /// <summary>Položka je v otevřeném projektu.</summary>
    public bool InProject { get; }

    /// <inheritdoc cref="StockSheet.Name"/>
    public string Name => _item.Stock.Name;

    /// <summary>Co je zač: tabule, nebo zbytek.</summary>
    public string KindText => _item.Stock.IsRemnant ? L.T("Zbytek") : L.T("Tabule");

    /// <summary>Rozměr jako <c>2500 × 1250 mm</c>.</summary>
    public string SizeText => $"{Units.FormatValue(_item.Stock.WidthMm)} × {Units.FormatValue(_item.Stock.HeightMm)} {Units.Symbol}";

    /// <inheritdoc cref="StockSheet.Material"/>
    public string MaterialText => _item.Stock.Material;

    /// <summary>Tloušťka v mm.</summary>
    public double ThicknessMm => _item.Stock.ThicknessMm;

    /// <summary>Tloušťka jako text.</summary>
    public string ThicknessText => WarehouseWindow.FormatThickness(_item.Stock.ThicknessMm);

    /// <summary>Značka <c>✓</c> u položek z otevřeného projektu.</summary>
    public string InProjectText => InProject ? "✓" : "";

    /// <inheritdoc cref="StockSheet.Priority"/>
    public int PriorityIndex
    {
        get => PartOptions.PriorityIndex(_item.Stock.Priority);
        set
        {
            var priority = PartOptions.PriorityValue(value);
            if (priority != _item.Stock.Priority)
            {
                // Items are immutable records, so each edit builds a new copy with `with` and
                // replaces _item.
                _item = _item with { Stock = _item.Stock with { Priority = priority } };
                OnPropertyChanged(nameof(PriorityIndex));
            }
        }
    }

    /// <inheritdoc cref="WarehouseItem.Quantity"/>
    public int Quantity
    {
        get => _item.Quantity;
        set
        {
            // Negative values are clamped to 0 rather than rejected. QuantityText is raised along
            // with Quantity so that the text field stays in sync.
            var quantity = Math.Max(0, value);
            if (quantity != _item.Quantity)
            {
                _item = _item with { Quantity = quantity };
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(QuantityText));
            }
        }
    }

    /// <summary>Kolik je ve skladu. Neplatný text vrátí předchozí hodnotu.</summary>
    public string QuantityText
    {
        get => _item.Quantity.ToString(System.Globalization.CultureInfo.CurrentCulture);
        set
        {
            // Text that is not a valid number, or is negative, leaves the quantity as it was. The
            // change notice is raised anyway, so the box shows the stored value again, for example
            // "abc" is reset to "5".
            if (int.TryParse(value?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var quantity) && quantity >= 0)
                Quantity = quantity;
            OnPropertyChanged(nameof(QuantityText));
        }
    }

    /// <inheritdoc cref="WarehouseItem.Location"/>
    public string Location
    {
        get => _item.Location;
        set
        {
            if (value != _item.Location)
            {
                // Null is stored as an empty string, so the getter never returns null.
                _item = _item with { Location = value ?? "" };
                OnPropertyChanged(nameof(Location));
            }
        }
    }

    /// <inheritdoc cref="WarehouseItem.Note"/>
    public string Note
    {
        get => _item.Note;
        set
        {
            if (value != _item.Note)
            {
                // Null is stored as an empty string, the same as for Location.
                _item = _item with { Note = value ?? "" };
                OnPropertyChanged(nameof(Note));
            }
        }
    }

    /// <summary>Vezmi tuhle položku do projektu.</summary>
    public bool Take
    {
        get => _take;
        set => Set(ref _take, value);
    }

    /// <summary>Tlačítko <c>−</c> u množství.</summary>
    public RelayCommand DecrementCommand { get; }

    /// <summary>Tlačítko <c>+</c> u množství.</summary>
    public RelayCommand IncrementCommand { get; }

    /// <summary>Dosadí jinou položku a překreslí celý řádek.</summary>
    public void Replace(WarehouseItem item)
    {
        _item = item;
        // An empty property name tells WPF bindings to refresh every property of the row at once.
        OnPropertyChanged(string.Empty);
    }
}
