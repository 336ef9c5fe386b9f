namespace Dratarel.SNav;

/// <summary>
/// A text label rendered as a map marker — a “pill” with a background behind its text.
/// </summary>
public sealed record SNavMarker(string Id, LngLat At, string Text)
{
    /// <summary>Text colour (any CSS colour string).</summary>
    public string Color { get; init; } = "#202124";

    /// <summary>Pill background colour (any CSS colour string, e.g. an rgba() with alpha for a see-through pill).</summary>
    public string Background { get; init; } = "#ffffff";

    /// <summary>Pill border colour; <c>null</c> for no border.</summary>
    public string? BorderColor { get; init; } = "#9aa0a6";

    /// <summary>Pill text size in pixels.</summary>
    public double FontSize { get; init; } = 13;

    /// <summary>Pill text weight — bold by default.</summary>
    public bool Bold { get; init; } = true;

    /// <summary>Pill corner radius in pixels.</summary>
    public double CornerRadius { get; init; } = 12;

    /// <summary>Paint order of the pill among the markers.</summary>
    public int ZIndex { get; init; }
}
