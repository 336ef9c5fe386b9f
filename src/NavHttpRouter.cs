using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Headers;

namespace Dratarel.SNav;

/// <summary>
/// a router that POSTs the need over HTTP: the URL and the body are the subclass's to say,
/// because the three Dratarel APIs agree neither on where the route lives nor on what the
/// body has to hold. What all three have in common - one POST, one answer, the same errors -
/// lives here.
/// </summary>
public abstract class NavHttpRouter : INavRouter, INavFreeDriveRouter, INavProbeRouter
{
    /// <summary>
    /// This applies to each request, from authorization through reading the body. The HttpClient's
    /// own Timeout still applies as well.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(40);

    // One client for the whole process, when the caller does not bring his own.
    private static readonly HttpClient Shared = new();

    protected HttpClient Http { get; }

    protected NavHttpRouter(HttpClient? http)
    {
        // Every router built without a client shares this one instance.
        Http = http ?? Shared;
    }

    public abstract Uri UrlFor(NeedRoute need);
    public abstract JsonObject BodyFor(NeedRoute need);

    /// <summary>
    /// lets the subclass add what the API asks for: a key, or a token
    /// </summary>
    protected virtual Task AuthorizeAsync(HttpRequestMessage request, CancellationToken cancel)
        => Task.CompletedTask;

    /// <summary>where the free drive lives. Empty when the service has none</summary>
    public Uri? FreeDriveUrl { get => freeDriveUrl ?? DefaultFreeDriveUrl; init => freeDriveUrl = value; }
    /// <summary>
    /// When this is null, the getter falls back to DefaultFreeDriveUrl.
    /// </summary>
    private Uri? freeDriveUrl;

    /// <summary>where the positions go. Empty when the service has none</summary>
    public Uri? ProbesUrl { get => probesUrl ?? DefaultProbesUrl; init => probesUrl = value; }
    private Uri? probesUrl;

    protected virtual Uri? DefaultFreeDriveUrl => null;
    protected virtual Uri? DefaultProbesUrl => null;

    /// <summary>
    /// whether a probe names his session in the URL
    /// </summary>
    protected virtual bool ProbesCarrySession => true;

    public Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(need);
        // A null need throws at once, not through the returned task, because this method is not
        // async.
        return PostAsync(UrlFor(need), BodyFor(need), "route", cancel);
    }

    public Task<string> MatchAsync(NavNeedMatch need, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(need);
        // With no free-drive URL, this throws synchronously rather than returning a faulted task.
        Uri url = FreeDriveUrl ?? throw new NavRouteException("sNav: this router has no free drive");
        return PostAsync(url, need.Body, "free-drive", cancel);
    }

    public async Task<bool?> SendProbesAsync(NavProbe probe, string session, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(probe);
        Uri? url = ProbesUrl;

        // no remote at all is a normal case - these are live readings, not a log, and a
        // navigation app set up without one is the state most of them begin in
        if (url == null) return null;

        // The session is appended to url as one more segment. The probe item is spliced into the
        // JSON text, so it must be a single valid JSON value, or Parse throws a JsonException.
        string answer = await PostAsync(
            ProbesCarrySession ? Resolve(url, session) : url,
            JsonObject.Parse("{\"probes\":[" + probe.ToJsonItem() + "]}")!.AsObject(),
            "probes", cancel).ConfigureAwait(false);

        // the service changes no route for them: only a message, and a verdict on the
        // device stands
        if (answer.Length == 0) return null;

        string? verdict = Json.S(Json.ObjectAt(Json.Parse(answer).AsObject(), "api_validation")["verdict"]);
        // "invalid" gives true (a flag) and "valid" gives false. Any other verdict, or none, gives
        // null.
        return verdict == "invalid" ? true : (verdict == "valid" ? false : null);
    }

    /// <summary>
    /// POSTs the body and gives the body of the answer; raises NavRouteException on anything
    /// but a 200, with the message the service itself gave when it gave one
    /// </summary>
    protected async Task<string> PostAsync(Uri url, JsonObject body, string what, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(body);

        // The source is linked, so either the caller's token or the Timeout ends the request. The
        // catches below tell the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Timeout);

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8,
                                        "application/json"),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The token fetch runs under the timeout, so its time counts toward Timeout. It sits
        // outside the try blocks, so its exceptions reach the caller unwrapped.
        await AuthorizeAsync(request, timeout.Token).ConfigureAwait(false);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancel.IsCancellationRequested)
        {
            throw new NavRouteException($"the {what} request timed out", null, null, true, ex);
        }
        catch (HttpRequestException ex)
        {
            // the request never got an answer: no network, DNS, a refused connection
            throw new NavRouteException(ex.Message, null, null, true, ex);
        }

        using (response)
        {
            string text;
            try
            {
                // The body is read before the status is checked, so an error answer can still
                // supply its message.
                text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancel.IsCancellationRequested)
            {
                throw new NavRouteException($"the {what} request timed out", null, null, true, ex);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                throw new NavRouteException(ex.Message, null, null, true, ex);
            }

            int status = (int)response.StatusCode;
            // Only a 200 counts as success. A 201 or a 204 is raised as an error too.
            if (status != 200)
                throw new NavRouteException(MessageOf(text, status), status, ServerMessageOf(text), false);
            return text;
        }
    }

    /// <summary>
    /// what an error answer says to the user: the message the service gave, or the status
    /// </summary>
    public static string MessageOf(string body, int status) => ServerMessageOf(body) ?? "HTTP " + status;

    /// <summary>
    /// the message the service gave, as Laravel sends them: a "message" as a string or as
    /// an array of strings, or an "error" as a string or an object with a "message"
    /// </summary>
    public static string? ServerMessageOf(string body)
    {
        JsonNode? root = null;
        // A body that is empty or not JSON, such as an HTML error page, yields null. MessageOf
        // then gives "HTTP 502" or the like.
        try { root = string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body); }
        catch (JsonException) { }
        if (root is not JsonObject node) return null;
        // The order matters: "message" wins over "error", and only the first entry of an array is
        // used.
        if (node["message"] is JsonArray list && list.Count > 0)
        {
            string? first = Json.S(list[0]);
            if (first is { Length: > 0 }) return first;
        }
        string? message = Json.S(node["message"]);
        if (message is { Length: > 0 }) return message;
        string? error = Json.S(node["error"]);
        if (error is { Length: > 0 }) return error;
        if (node["error"] is JsonObject eo && eo["message"] is { } inner)
        {
            string? fromInner = Json.S(inner);
            if (fromInner is { Length: > 0 }) return fromInner;
        }
        return null;
    }

    internal static Uri Resolve(Uri b, string relative) => new(
        b.AbsoluteUri.EndsWith('/') ? b : new Uri(b.AbsoluteUri + "/"),
        relative);
}

/// <summary>
/// a router for the Dratarel driver API: the need into
///     POST /v1/driver/routes/{route}/navigation
/// Progress, free drive and probes are separate endpoints of the same router.
/// </summary>
public sealed class DratarelDriverRouter : NavHttpRouter, INavProgressRouter
{
    public Uri ApiBase { get; }
    public long RouteId { get; }
    public Uri ProgressUrl
    {
        // Unless init gave a URL, this is rebuilt from ApiBase and RouteId on each read.
        get => progressUrl ?? Resolve(ApiBase, $"v1/driver/routes/{RouteId}/navigation/progress");
        init => progressUrl = value;
    }
    private readonly Uri? progressUrl;

    // Called for each request, because a driver's token is short-lived and S-Nav has no part in renewing it.
    private readonly Func<CancellationToken, Task<string>> token;

    public DratarelDriverRouter(Uri apiBase, long routeId, Func<CancellationToken, Task<string>> token,
                                  HttpClient? http = null) : base(http)
    {
        ApiBase = apiBase ?? throw new ArgumentNullException(nameof(apiBase));
        RouteId = routeId;
        this.token = token ?? throw new ArgumentNullException(nameof(token));
    }

    /// <summary>
    /// A fixed token is wrapped, so every request sends the same string.
    /// </summary>
    public DratarelDriverRouter(Uri apiBase, long routeId, string token, HttpClient? http = null)
        : this(apiBase, routeId, _ => Task.FromResult(token), http)
    {
    }

    public override Uri UrlFor(NeedRoute need) => Resolve(ApiBase, $"v1/driver/routes/{RouteId}/navigation");
    public override JsonObject BodyFor(NeedRoute need) => need.DratarelBody;

    protected override Uri? DefaultFreeDriveUrl => Resolve(ApiBase, "v1/driver/navigation/free-drive");
    protected override Uri? DefaultProbesUrl => Resolve(ApiBase, "v1/driver/navigation/probes");
    /// <summary>
    /// Probes go to one fixed URL, and the session argument is not used.
    /// </summary>
    protected override bool ProbesCarrySession => false;

    protected override async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // The delegate is awaited under the request's timeout token on every request.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                                                                       await token(cancel).ConfigureAwait(false));
    }

    /// <summary>progress goes to the service's own endpoint, /navigation/progress</summary>
    public async Task<bool?> SendProgressAsync(NavReport report, CancellationToken cancel = default)
    {
        // Only the status matters here: a non-200 throws, and the answer body is dropped.
        await PostAsync(ProgressUrl, report.ToJson(),
                        "progress report", cancel).ConfigureAwait(false);

        // the one route the service does change: a "no" to the wish the driver did not
        // have, kept by the device past a healthy re-match
        return report.Missed ? false : null;
    }
}

/// <summary>
/// a router for the Dratarel Open Platform: a public key carries the calls, or a bearer
/// token does, and the same routing serves re-routes, probes and free drive - one base and
/// three paths. Keys and tokens change nothing but the base and the credential.
/// </summary>
public sealed class OpenPlatformRouter : NavHttpRouter
{
    public static readonly Uri DefaultBase = new("https://open.platform.example");

    public Uri Base { get; }

    private readonly string? mapKey;

    // Called for each request, because an open-platform token, too, is short-lived and S-Nav has no part in renewing it.
    private readonly Func<CancellationToken, Task<string>>? token;

    /// <summary>
    /// This is private, so instances come only from the factories, each of which sets exactly one
    /// of mapKey and token.
    /// </summary>
    private OpenPlatformRouter(Uri? baseUrl, string? mapKey, Func<CancellationToken, Task<string>>? token,
                               HttpClient? http) : base(http)
    {
        Base = baseUrl ?? DefaultBase;
        this.mapKey = mapKey;
        this.token = token;
    }

    public static OpenPlatformRouter WithMapKey(string mapKey, Uri? baseUrl = null,
                                                HttpClient? http = null)
    {
        // An empty key is rejected here, because AuthorizeAsync only checks for null and would
        // send an empty header.
        if (string.IsNullOrEmpty(mapKey))
            throw new ArgumentException("sNav: a map key is needed", nameof(mapKey));
        return new OpenPlatformRouter(baseUrl, mapKey, null, http);
    }

    public static OpenPlatformRouter WithToken(Func<CancellationToken, Task<string>> token, Uri? baseUrl = null,
                                               HttpClient? http = null)
        => new(baseUrl, null, token ?? throw new ArgumentNullException(nameof(token)), http);

    public static OpenPlatformRouter WithToken(string token, Uri? baseUrl = null, HttpClient? http = null)
        => WithToken(_ => Task.FromResult(token), baseUrl, http);

    public override Uri UrlFor(NeedRoute need) => Resolve(Base, "v1/navigation/route");
    public override JsonObject BodyFor(NeedRoute need) => need.OpenBody;

    /// <summary>
    /// SPathRouter has no such default, so its MatchAsync throws unless FreeDriveUrl is given at
    /// init.
    /// </summary>
    protected override Uri? DefaultFreeDriveUrl => Resolve(Base, "v1/navigation/free-drive");
    protected override Uri? DefaultProbesUrl => Resolve(Base, "v1/navigation/probes");

    protected override async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        if (mapKey != null)
        {
            request.Headers.Add("X-SMap-Key", mapKey);
        }
        else if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                                                await token(cancel).ConfigureAwait(false));
        }
    }
}

/// <summary>
/// a router for a plain route service: the need into
///     POST /route
/// with the plm, cns and opts of the route. No progress, no free drive, no probes.
/// </summary>
public sealed class SPathRouter : NavHttpRouter
{
    public Uri Base { get; }

    /// <summary>
    /// "live": a re-match counts the traffic of the moment. Sent as the body's "traffic"
    /// field when set.
    /// </summary>
    public bool LiveTraffic { get; }

    public SPathRouter(Uri baseUrl, bool liveTraffic = false, HttpClient? http = null) : base(http)
    {
        Base = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        LiveTraffic = liveTraffic;
    }

    public override Uri UrlFor(NeedRoute need) => Resolve(Base, "route");

    /// <summary>
    /// the plm, cns and opts of the whole route, with the traffic this router was told to ask
    /// for
    /// </summary>
    public override JsonObject BodyFor(NeedRoute need)
    {
        // The body is cloned so that adding "traffic" leaves the need's own body unchanged between
        // calls.
        var body = (JsonObject)need.SpathBody.DeepClone();
        if (LiveTraffic) body["traffic"] = "live";
        return body;
    }
}

/// <summary>
/// a plain router: the needs, matches, probes and progress reports go into lists, and the
/// answers come out in the order they are given, the last one repeating - for the device
/// that runs with no remote at all, and for the tests that need to see what went over.
/// </summary>
public sealed class NavRecordedRouter : INavRouter, INavFreeDriveRouter, INavProbeRouter, INavProgressRouter
{
    private readonly IReadOnlyList<string> answers;
    private readonly List<NeedRoute> requests = new();
    private readonly List<NavNeedMatch> matches = new();
    private readonly List<NavProbe> probes = new();
    private readonly List<NavReport> reports = new();

    /// <summary>what a probe is answered with: true is a flag, false a confirmation, null nothing at all</summary>
    public bool? ProbesAnswer { get; init; }

    /// <summary>what the progress wish is answered with: false is a flag kept, null none</summary>
    public bool? ProgressAnswer { get; init; }

    /// <summary>what a free drive is answered with; with none listed, a match fails</summary>
    public IReadOnlyList<string> MatchAnswers { get; init; } = Array.Empty<string>();

    public NavRecordedRouter(params string[] answers)
    {
        // Requiring at least one answer keeps the index in FetchAsync valid.
        if (answers == null || answers.Length == 0)
            throw new ArgumentException("sNav: at least one answer", nameof(answers));
        this.answers = answers;
    }

    public IReadOnlyList<NeedRoute> Requests => requests;
    public IReadOnlyList<NavNeedMatch> Matches => matches;
    public IReadOnlyList<NavProbe> Probes => probes;
    public IReadOnlyList<NavReport> Reports => reports;

    /// <summary>
    /// records the need and gives the next answer, the last one once they run out
    /// </summary>
    public Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default)
    {
        requests.Add(need);
        // With answers [a, b], the third call takes index Min(2, 1) = 1 and gets b.
        return Task.FromResult(answers[Math.Min(requests.Count - 1, answers.Count - 1)]);
    }

    public Task<bool?> SendProgressAsync(NavReport report, CancellationToken cancel = default)
    {
        reports.Add(report);
        return Task.FromResult(ProgressAnswer);
    }

    public Task<string> MatchAsync(NavNeedMatch need, CancellationToken cancel = default)
    {
        matches.Add(need);
        // The match is recorded even when it fails. The failure comes back as a faulted task, not
        // as a throw.
        return MatchAnswers.Count == 0
            ? Task.FromException<string>(new NavRouteException("no recorded match"))
            : Task.FromResult(MatchAnswers[Math.Min(matches.Count - 1, MatchAnswers.Count - 1)]);
    }

    public Task<bool?> SendProbesAsync(NavProbe probe, string session, CancellationToken cancel = default)
    {
        probes.Add(probe);
        return Task.FromResult(ProbesAnswer);
    }
}
