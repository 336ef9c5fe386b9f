namespace Dratarel.SNav;

/// <summary>
/// Sheet height policy for the continuous-driving surface. The math is
/// engine-free so it stays testable; hosts apply the returned height to their rect.
/// </summary>
public sealed class SNavSheetLayout
{
    private double fraction = 0.5;

    public SNavSheetMode Mode { get; set; }
    public double FixedHeight { get; set; } = 240;
    /// <summary>Whether the sheet may fold to its thin handle.</summary>
    public bool Foldable { get; set; } = true;
    public bool Folded { get; private set; }

    /// <summary>
    /// Fraction of the room used in <see cref="SNavSheetMode.Resizable"/>, clamped to 0-1.
    /// </summary>
    public double Fraction
    {
        get => fraction;
        // A non-finite value resets to the 50% default instead of propagating NaN into heights.
        set => fraction = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.5;
    }

    /// <summary>
    /// Sheet height for the given room and collapsed handle height: full room
    /// in <see cref="SNavSheetMode.Full"/>, <see cref="FixedHeight"/> in
    /// <see cref="SNavSheetMode.Fixed"/>, room × <see cref="Fraction"/> in
    /// <see cref="SNavSheetMode.Resizable"/>, always within
    /// <c>[handle, room]</c>, and exactly the handle while folded.
    /// </summary>
    public double HeightFor(double room, double handle)
    {
        // This raises room to at least handle, so the clamp below always has min ≤ max. Math.Clamp
        // throws otherwise.
        room = Math.Max(room, handle);
        // While folded the height is the handle in every mode.
        if (Folded) return handle;
        double target = Mode switch
        {
            SNavSheetMode.Full => room,
            SNavSheetMode.Fixed => FixedHeight,
            _ => room * Fraction,
        };
        return Math.Clamp(target, handle, room);
    }

    /// <summary>
    /// Applies a drag (screen <c>deltaY</c>, dragging up grows the sheet)
    /// against a room of <paramref name="room"/>: shrinking far enough to
    /// touch the collapsed handle folds (while <see cref="Foldable"/>),
    /// otherwise the sheet unfolds and its height follows the drag, clamped to
    /// the room. Only <see cref="SNavSheetMode.Resizable"/> responds to drags. Returns
    /// whether the layout changed.
    /// </summary>
    public bool Drag(double deltaY, double room, double handle)
    {
        if (Mode != SNavSheetMode.Resizable || room <= handle) return false;
        // Dragging down (positive deltaY) shrinks the sheet. With room 800, handle 40 and Fraction
        // 0.5, the height is 400; deltaY 100 gives 300 and Fraction 0.375.
        double height = Math.Clamp(HeightFor(room, handle) - deltaY, handle, room);
        // Coming within 1 unit of the handle folds. When not Foldable the sheet stays at handle
        // height.
        if (height <= handle + 1 && Foldable)
        {
            Folded = true;
            return true;
        }
        Folded = false;
        // This is stored as a fraction of the current room, so the height rescales when the room
        // changes.
        Fraction = height / room;
        return true;
    }

    /// <summary>
    /// Toggles the fold. Unfolding to a vanishing sliver (below 10% of the room)
    /// restores the 50% default so taps always produce a usable sheet.
    /// Returns whether the layout changed.
    /// </summary>
    public bool ToggleFold()
    {
        // A folded sheet can still unfold after Foldable is turned off.
        if (!Foldable && !Folded) return false;
        Folded = !Folded;
        if (!Folded && Fraction < 0.1) Fraction = 0.5;
        return true;
    }

    /// <summary>
    /// Unlike ToggleFold, this keeps Fraction even when it is tiny.
    /// </summary>
    public void Unfold() => Folded = false;
}
