namespace Dratarel.SNav;

/// <summary>Base for every event a nav session publishes.</summary>
public abstract record NavEvent;

/// <summary>Fired whenever the session transitions to a new state.</summary>
public sealed record NavStateEvent(NavState State) : NavEvent;

/// <summary>Fired after a route is computed.</summary>
public sealed record NavRouteEvent(NavRoute Route) : NavEvent;

/// <summary>Progress snapshot while a navigation is running.</summary>
public sealed record NavProgressEvent(NavProgress Progress) : NavEvent;

/// <summary>A spoken announcement is ready for the host to speak.</summary>
public sealed record NavAnnouncementEvent(NavAnnouncement Announcement) : NavEvent;

/// <summary>The traveller has arrived.</summary>
public sealed record NavArriveEvent(NavArrival Arrival) : NavEvent;

/// <summary>Informational: the session re-plans.</summary>
public sealed record NavRerouteEvent(NavRerouteReason Reason) : NavEvent;

/// <summary>The session needs a new route.</summary>
public sealed record NavNeedRouteEvent(NeedRoute Need) : NavEvent;

/// <summary>A faster route has appeared.</summary>
public sealed record NavFasterRouteEvent(NavFasterRoute Faster) : NavEvent;

/// <summary>The traveller is approaching the next point of interest on the route.</summary>
public sealed record NavApproachEvent(NavApproach Approach) : NavEvent;

/// <summary>The traveller left an unfinished route.</summary>
public sealed record NavLeftUnfinishedEvent(NavLeftUnfinished Left) : NavEvent;

/// <summary>The traveller is speeding.</summary>
public sealed record NavSpeedingEvent(NavSpeeding Speeding) : NavEvent;

/// <summary>The traveller slowed back within the limit.</summary>
public sealed record NavSpeedingEndedEvent : NavEvent;

/// <summary>Informational: the network changed.</summary>
public sealed record NavConnectionEvent(bool Online) : NavEvent;
