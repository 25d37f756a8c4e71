/*
 * Records listing a step's panels with key, title, default order and visibility.
 */
using System.Collections.Generic;

namespace PelmeTix.App;

public sealed record StepPanels(
    string StepTitle,
    IReadOnlyList<StepPanel> Panels)
    { }

public sealed record StepPanel(string Key, string Title, int DefaultOrder, bool Visible);
