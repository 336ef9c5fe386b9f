namespace Dratarel.SNav;

/// <summary>
/// What else to ask for alongside the route.
/// </summary>
/// <param name="Alternatives">
/// How many alternate routes to ask for. <c>0</c> asks for none.
/// </param>
/// <param name="Avoid">
/// Road kinds to leave off the route. <see langword="null" /> or empty leaves
/// them on.
/// </param>
public readonly record struct NavRouteChoices(int Alternatives = 0, IReadOnlyList<NavAvoid>? Avoid = null);
