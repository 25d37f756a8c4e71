/*
 * Display state for one sheet tab: texts and flags set by the owner, a cached sheet thumbnail, and
 * an export selection flag. UpdateThumbnail re-renders only when the sheet, the stock object or
 * the dark flag changes. Changing the export selection notifies the owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;

namespace PelmeTix.App;

public sealed class SheetTabViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private string _title = "";
    private string _subtitle = "";
    private bool _hasProblem;
    private string _formatText = "";
    private string _partsText = "";
    private string _utilizationText = "";
    private ImageSource? _thumbnail;
    /// <summary>
    /// Key of the last rendered thumbnail. Sheet and stock are compared by reference, so a new
    /// object with equal contents still forces a re-render.
    /// </summary>
    private (SheetLayout, SheetStock, bool)? _thumbnailKey;
    private bool _isDimmed;
    private bool _isSelectedForExport = true;
    private int _repeatCount = 1;
    private string _burnText = "";
    private bool _isGroupLead = true;

    public SheetTabViewModel(MainViewModel owner, int index) { _owner = owner; Index = index; }

    public int Index { get; }
    public string Title { get => _title; set => Set(ref _title, value, nameof(Title)); }
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value, nameof(Subtitle)); }
    public bool HasProblem { get => _hasProblem; set => Set(ref _hasProblem, value, nameof(HasProblem)); }
    public string FormatText { get => _formatText; set => Set(ref _formatText, value, nameof(FormatText)); }
    public string PartsText { get => _partsText; set => Set(ref _partsText, value, nameof(PartsText)); }
    public string UtilizationText { get => _utilizationText; set => Set(ref _utilizationText, value, nameof(UtilizationText)); }

    /// <summary>
    /// ThumbnailOpacity is derived from the dim flag, so its change is raised explicitly whenever
    /// IsDimmed changes.
    /// </summary>
    public bool IsDimmed { get => _isDimmed; set { if (Set(ref _isDimmed, value, nameof(IsDimmed))) OnPropertyChanged(nameof(ThumbnailOpacity)); } }
    public double ThumbnailOpacity => _isDimmed ? 0.35 : 1.0;
    public ImageSource? Thumbnail { get => _thumbnail; private set => Set(ref _thumbnail, value, nameof(Thumbnail)); }

    public void UpdateThumbnail(ProjectState state, SheetLayout sheet, SheetStock? stock, bool dark)
    {
        // Without a stock, the thumbnail is cleared but the key is kept. The existing thumbnail
        // must also be non-null for a cache hit, so after a clear the same key still causes a
        // fresh render.
        if (stock == null) { Thumbnail = null; return; }
        if (ReferenceEquals(_thumbnailKey?.Item1, sheet) && ReferenceEquals(_thumbnailKey?.Item2, stock)
            && _thumbnailKey?.Item3 == dark && _thumbnail != null) return;
        _thumbnailKey = (sheet, stock, dark);
        Thumbnail = RenderCache.SheetThumbnail(state, sheet, stock, dark);
    }

    public bool IsSelectedForExport
    {
        get => _isSelectedForExport;
        set { if (Set(ref _isSelectedForExport, value, nameof(IsSelectedForExport))) _owner.OnExportSelectionChanged(); }
    }

    /// <summary>
    /// One-based number for display. For example, Index 0 is shown as 1.
    /// </summary>
    public int Number => Index + 1;

    /// <summary>
    /// Unlike the row setters above, the tab's texts and this count only store values and never
    /// call back into the owner.
    /// </summary>
    public int RepeatCount { get => _repeatCount; set => Set(ref _repeatCount, value, nameof(RepeatCount)); }

    public string BurnText { get => _burnText; set => Set(ref _burnText, value, nameof(BurnText)); }
    public bool IsGroupLead { get => _isGroupLead; set => Set(ref _isGroupLead, value, nameof(IsGroupLead)); }
}
