/*
 * Pairs the main window's command actions with the predicates that enable them. The commands cover
 * stopping nesting, clearing sheets, sheet navigation, starting nesting, help and folder opening,
 * and display toggles. Project edits go through Session.Execute with a label from L.T. Display
 * changes go through UpdateSettings with a record copy, always passing true. Most predicates
 * require IsEditable, while the stop-nesting commands require IsNesting, and deleting checked
 * items requires that nesting is not running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelmeTix.Domain;
using PelmeTix.Editor;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    private void StopNestingCore()
    {
        StopNesting(false);
    }

    private bool CanStopNesting()
    {
        return IsNesting;
    }

    /// <summary>
    /// Differs from StopNestingCore only by passing true to StopNesting, and it has the same
    /// enablement rule.
    /// </summary>
    private void StopNestingForSave()
    {
        StopNesting(true);
    }

    private bool CanStopNestingForSave()
    {
        return IsNesting;
    }

    private void ClearSheet()
    {
        // Clears only the sheet at _currentSheetIndex, and CanClearSheet keeps this unavailable
        // when there is no current sheet.
        Session.Execute(L.T("Vyčistit plech"), s => ProjectOperations.ClearSheet(s, _currentSheetIndex));
    }

    private bool CanClearSheet()
    {
        return IsEditable && CurrentSheet is not null;
    }

    private void ClearLayout()
    {
        Session.Execute(L.T("Vyčistit všechny plechy"), ProjectOperations.ClearLayout);
    }

    private bool CanClearLayout()
    {
        // Needs at least one sheet in the layout, so clearing an empty layout is never offered.
        return IsEditable && State.Layout.Sheets.Count > 0;
    }

    private bool CanRemoveSheets()
    {
        return IsEditable && State.SheetStocks.Count > 0;
    }

    private bool CanSplitCurrentSheetTab()
    {
        return IsEditable && CurrentSheet is not null;
    }

    private void PreviousSheet()
    {
        // CanPreviousSheet keeps this from running at index 0, so the index stays at zero or
        // above.
        CurrentSheetIndex--;
    }

    private bool CanPreviousSheet()
    {
        return _currentSheetIndex > 0;
    }

    private void NextSheet()
    {
        CurrentSheetIndex++;
    }

    private bool CanNextSheet()
    {
        // With three sheets, NextSheet is enabled at indices 0 and 1 but not at 2. An index of -1
        // disables it even when sheets exist.
        return _currentSheetIndex >= 0 && _currentSheetIndex < State.Layout.Sheets.Count - 1;
    }

    private bool CanCreateNewSheet()
    {
        return IsEditable;
    }

    private bool CanDecrementProductionGaps(SheetStockRowViewModel stock)
    {
        return IsEditable && stock is not null;
    }

    private bool CanDeleteSheets(SheetStockRowViewModel stock)
    {
        // Requires at least two stock rows, so the last remaining row cannot be deleted through
        // this command.
        return IsEditable && stock is not null && State.SheetStocks.Count > 1;
    }

    private bool CanMergeSheetTabs(IReadOnlyList<Guid> identifiers)
    {
        return IsEditable && identifiers is not null && identifiers.Count > 0;
    }

    private void Nest()
    {
        Fire(() => RunNestingAsync());
    }

    private bool CanNest()
    {
        // Enabled when at least one visible part still has a positive remaining count. Hidden
        // parts and fully placed parts are ignored.
        return IsEditable && State.Parts.Any(p => State.RemainingCount(p) > 0 && !p.Hidden);
    }

    private bool CanSearchPlates()
    {
        return IsEditable;
    }

    private bool CanDeleteChecked()
    {
        return !IsNesting;
    }

    private void OpenShortcuts()
    {
        Ui.ShowText(L.T("Klávesové zkratky"), ShortcutsText);
    }

    private void OpenAbout()
    {
        Ui.ShowInfo(L.T("O programu"), AboutText);
    }

    private void OpenLogFolder()
    {
        Ui.OpenFolder(_paths.LogDirectory);
    }

    private void OpenAutosaveFolder()
    {
        Ui.OpenFolder(_paths.AutosaveDirectory);
    }

    private void ImportSamples()
    {
        Fire(() => ImportSamplesAsync());
    }

    private bool CanImportSamples()
    {
        return IsEditable;
    }

    private void ToggleGrid()
    {
        UpdateSettings(s => s with { ShowGrid = !s.ShowGrid }, true);
    }

    private void ChangeRotationStep(object? parameter)
    {
        UpdateSettings(s => s with
        {
            DefaultRotationStepDegrees = parameter is int step && (step == 1 || step == 5 || step == 15) ? step : s.DefaultRotationStepDegrees
        }, true);
    }

    private void ChangeSheetView(object? parameter)
    {
        // Any parameter that is not a SheetViewMode, null included, leaves the settings alone and
        // sets _overviewUnfitted to the negation of OverviewVisible.
        if (parameter is not SheetViewMode mode)
        {
            // The overview of all sheets is opened or closed by the window on this notification.
            _overviewUnfitted = !OverviewVisible;
            OnPropertyChanged(nameof(OverviewUnfitted));
            return;
        }
        UpdateSettings(s => s with { SheetView = mode }, true);
        // Raised after the mode is stored, so listeners refit to the new view. Nothing happens
        // when no handler is attached.
        FitRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ToggleSnap()
    {
        UpdateSettings(s => s with { SnapToGrid = !s.SnapToGrid }, true);
    }

    private void ToggleLabels()
    {
        UpdateSettings(s => s with { ShowLabels = !s.ShowLabels }, true);
    }

    private void ToggleDimensions()
    {
        UpdateSettings(s => s with { ShowDimensions = !s.ShowDimensions }, true);
    }

    private void ToggleMargin()
    {
        UpdateSettings(s => s with { ShowMargin = !s.ShowMargin }, true);
    }

    private void ToggleTheme()
    {
        UpdateSettings(s => s with
        {
            Theme = s.Theme == ColorTheme.Dark ? ColorTheme.Light : ColorTheme.Dark
        }, true);
    }

    private void ClearIssues()
    {
        Issues.Clear();
    }

    private bool CanClearIssues()
    {
        return Issues.Count > 0;
    }

    private bool IsPartMarkedWithError(Part p)
    {
        // A part counts as erroneous only if it is visible and its _partIssues entry holds at
        // least one Error-severity issue. A part with no entry is never marked.
        return !p.Hidden
               && _partIssues.TryGetValue(p.Id, out var list)
               && list.Any(i => i.Severity == PelmeTix.Dxf.ImportSeverity.Error);
    }

    /// <summary>Immutable snapshot of an in-progress drag preview: the part set being moved, the current preview delta, preview layout, and per-part placement statuses.</summary>
    public sealed record DragState(
        IReadOnlyList<Guid> Ids,
        double DX,
        double DY,
        ProjectState? Preview,
        IReadOnlyDictionary<Guid, PlacementStatus>? Statuses);
}
