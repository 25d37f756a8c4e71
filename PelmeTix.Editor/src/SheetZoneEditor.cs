namespace PelmeTix.Editor;

using PelmeTix.Domain;

/// <summary>Edits sheet zone rectangles with drag, select, and delete actions.</summary>
public sealed class SheetZoneEditor
{
	/// <summary>Gets the collection of zone rectangles.</summary>
	public List<SheetZone> Zones { get; } = new();
	/// <summary>Gets the selected zone index, or -1 when no zone is selected.</summary>
	public int Selected { get; private set; } = -1;
	/// <summary>Gets or sets the sheet width bounds in millimetres.</summary>
	public double SheetWidth { get; set; } = 3000.0;
	/// <summary>Gets or sets the sheet height bounds in millimetres.</summary>
	public double SheetHeight { get; set; } = 1500.0;
	/// <summary>Gets the zone currently being drawn.</summary>
	public SheetZone? Drawing { get; private set; }
	private const double MinSizeMm = 3.0;
	private (double X, double Y)? _start;
	private SheetZone? _moving;

	/// <summary>Returns the topmost zone at the coordinate, or -1 when none exists.</summary>
	public int HitTest(double x, double y)
	{
		// Scans from the end so the most recently added zone wins where zones overlap.
		for (int i = Zones.Count - 1; i >= 0; i--)
		{
			SheetZone zone = Zones[i];
			if (x >= zone.X && x <= zone.X + zone.WidthMm && y >= zone.Y && y <= zone.Y + zone.HeightMm) return i;
		}
		return -1;
	}

	/// <summary>Selects a zone or starts drawing a new zone.</summary>
	public void Press(double x, double y)
	{
		Selected = HitTest(x, y);
		// The start point is clamped to the sheet, so a drawn zone never extends past its edges.
		_start = (Clamp(x, SheetWidth), Clamp(y, SheetHeight));
		_moving = Selected >= 0 ? Zones[Selected] : null;
		Drawing = null;
	}

	/// <summary>Updates the active drag and returns true if a moved zone changed.</summary>
	public bool Drag(double x, double y)
	{
		if (_start is not { } start) return false;
		if (_moving is { } moving)
		{
			// Offsets are measured from the press point against the zone as captured at press, so
			// the move never accumulates. The range keeps the zone inside the sheet; e.g. width
			// 3000, zone 500 wide allows X from 0 to 2500.
			double moveX = Math.Round(Math.Clamp(moving.X + x - start.X, 0.0, Math.Max(0.0, SheetWidth - moving.WidthMm)));
			double moveY = Math.Round(Math.Clamp(moving.Y + y - start.Y, 0.0, Math.Max(0.0, SheetHeight - moving.HeightMm)));
			// Returns false when rounding leaves the position unchanged, so callers redraw only on
			// a real move.
			if (moveX == Zones[Selected].X && moveY == Zones[Selected].Y) return false;
			Zones[Selected] = moving with { X = moveX, Y = moveY };
			return true;
		}
		double endX = Clamp(x, SheetWidth), endY = Clamp(y, SheetHeight);
		// Min and max normalise the corners, so dragging up or left still gives a positive width
		// and height.
		double left = Math.Round(Math.Min(start.X, endX));
		double top = Math.Round(Math.Min(start.Y, endY));
		double right = Math.Round(Math.Max(start.X, endX));
		double bottom = Math.Round(Math.Max(start.Y, endY));
		Drawing = new SheetZone(left, top, right - left, bottom - top);
		return false;
	}

	/// <summary>Completes a drag and adds the drawn zone when it is large enough.</summary>
	public bool Release()
	{
		var drawn = Drawing;
		(_start, _moving, Drawing) = (null, null, null);
		// Zones under 3 mm on either side are dropped, as is a press that produced no drawing.
		if (drawn is null || drawn.WidthMm < MinSizeMm || drawn.HeightMm < MinSizeMm) return false;
		Zones.Add(drawn);
		Selected = Zones.Count - 1;
		return true;
	}

	/// <summary>Deletes a zone by index.</summary>
	public bool Delete(int index)
	{
		if (index < 0 || index >= Zones.Count) return false;
		Zones.RemoveAt(index);
		// Clears the selection, since indices after the removed zone shift down by one.
		Selected = -1;
		return true;
	}

	/// <summary>Replaces all zones and clears the selection.</summary>
	public void SetZones(IEnumerable<SheetZone> zones)
	{
		Zones.Clear();
		Zones.AddRange(zones);
		Selected = -1;
	}

	private static double Clamp(double value, double max) => Math.Clamp(value, 0.0, Math.Max(0.0, max));
}
