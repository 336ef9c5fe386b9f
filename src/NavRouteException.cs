namespace Dratarel.SNav;

/// <summary>a route could not be fetched</summary>
public sealed class NavRouteException : Exception
{
    /// <summary>the HTTP status, null when the failure is not an HTTP one</summary>
    public int? Status { get; }

    /// <summary>the message the service answered with, when it did</summary>
    public string? ServerMessage { get; }

    /// <summary>the request never got an answer: no network, DNS, and so on</summary>
    public bool IsConnectionFailure { get; }

    /// <summary>
    /// This form always leaves ServerMessage null and IsConnectionFailure false.
    /// </summary>
    public NavRouteException(string message, int? status = null, Exception? inner = null) : base(message, inner)
    {
        Status = status;
    }

    public NavRouteException(string message, int? status, string? serverMessage,
                             bool connectionFailure, Exception? inner = null) : base(message, inner)
    {
        Status = status;
        ServerMessage = serverMessage;
        IsConnectionFailure = connectionFailure;
    }

    public NavRouteException() : this("the route could not be fetched")
    {
    }

    public NavRouteException(string message) : this(message, null, null)
    {
    }

    public NavRouteException(string message, Exception inner) : this(message, null, inner)
    {
    }

    /// <summary>any exception a router can meet, as a NavRouteException: one that already is one passes unchanged</summary>
    public static NavRouteException Of(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // An exception that is already a NavRouteException keeps its Status, ServerMessage and
        // connection flag.
        if (error is NavRouteException native) return native;
        // An HttpClient timeout surfaces as an OperationCanceledException whose inner exception is
        // a TimeoutException. That case counts as a connection failure, while a plain cancellation
        // does not.
        bool connection = error is System.Net.Http.HttpRequestException or TimeoutException or
                                   IOException or System.Net.Sockets.SocketException ||
                           (error is OperationCanceledException && error.InnerException is TimeoutException);
        // The status and the server message are both null, because nothing here came from an HTTP
        // answer.
        return new NavRouteException(error.Message, null, null, connection, error);
    }
}
