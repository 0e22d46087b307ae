/*
 * Wraps the site's HTTP API for a desktop client. Authenticated calls go through Send, which
 * attaches cookies by hand from one CookieContainer (limited to two trusted hosts) and reads
 * Set-Cookie replies back into it. Read-only calls use SafeRequest: it tries the preferred origin
 * and, on an availability failure, tries the other one and can remember the secondary for 60
 * seconds. Mutations first run SelectMutationEndpoint's "user" preflight and are then sent once,
 * with no fallback. Uploads and downloads use separate clients that carry no cookies. The
 * container and the secondaryUntil deadline are shared by all calls.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace Brivizo;
public sealed class API : IDisposable
{
    /// <summary>
    /// Serialised cookie form used by ExportCookies, RestoreCookies and BrowserCookies;
    /// ExportCookies and BrowserCookies pass only six arguments, so their output always has
    /// HttpOnly true.
    /// </summary>
    public record SavedCookie(string Name, string Value, string Domain, string Path, DateTime Expires, bool Secure, bool HttpOnly = true);
    /// <summary>
    /// Primary origin; also the default referrer and the base for resolving relative receipt URLs
    /// in Profile.
    /// </summary>
    public readonly Uri Base = new("https://brivizo.com/");
    private static readonly Uri Secondary = new("https://brivizo.jpghd.com/");
    /// <summary>
    /// A cookie is sent, stored or exported only if its domain, with any leading dot removed,
    /// matches one of these hosts, compared case-insensitively.
    /// </summary>
    private static readonly string[] TrustedHosts = ["brivizo.com", "brivizo.jpghd.com"];
    /// <summary>
    /// StoreCookie copies a cookie with this name to every trusted host, so one login serves both
    /// origins.
    /// </summary>
    private const string SessionCookie = "brivizo_sid";
    public readonly CookieContainer Cookies = new();
    private readonly HttpClient auth, files, downloads;
    private readonly object endpointLock = new();
    /// <summary>
    /// Deadline in Environment.TickCount64 milliseconds; before it PreferredEndpoint returns
    /// Secondary, and 0 means prefer Base. It is read and written only under endpointLock.
    /// </summary>
    private long secondaryUntil;
    public API(HttpMessageHandler? authenticated = null, HttpMessageHandler? anonymous = null)
    {
        // Automatic cookies and redirects are off, so cookies come only from Authenticate and
        // redirects are never followed silently.
        authenticated ??= new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
        auth = new HttpClient(authenticated) { Timeout = TimeSpan.FromSeconds(60) };
        files = new HttpClient(anonymous ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
        // When the caller supplies an anonymous handler, files and downloads both use it, and
        // downloads is told not to dispose it.
        downloads = new HttpClient(anonymous ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }, disposeHandler: anonymous == null) { Timeout = TimeSpan.FromMinutes(5) };
        auth.DefaultRequestHeaders.Referrer = Base;
        auth.DefaultRequestHeaders.UserAgent.ParseAdd("BrivizoDesktop/0.2");
    }
    /// <summary>
    /// Throws InvalidDataException unless the URI is absolute HTTPS with a host and no user info;
    /// the Uri constructor itself throws on strings that are not absolute.
    /// </summary>
    public static Uri Safe(string value)
    {
        if (new Uri(value, UriKind.Absolute) is not { Scheme: "https", Host.Length: > 0 } uri || uri.UserInfo.Length > 0) throw new InvalidDataException("无效 HTTPS 地址");
        return uri;
    }
    /// <summary>
    /// Stricter than Safe: it also requires port 443 and a trusted host. It gates both sending
    /// cookies (Authenticate) and accepting them (ReceiveCookies).
    /// </summary>
    private static bool Trusted(Uri uri) => uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && TrustedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts as the origin being unavailable: cancellations and timeouts, status 408, any 5xx, or
    /// a connection, DNS, TLS or truncated-response failure with no status. A 404 or 403 does not
    /// count, so it is not retried on the other origin.
    /// </summary>
    private static bool AvailabilityFailure(Exception e) => e is TaskCanceledException or HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599 } or HttpRequestException { StatusCode: null, HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError or HttpRequestError.ResponseEnded };
    private void Authenticate(HttpRequestMessage request)
    {
        // The check runs before any cookie is read, so cookies are only ever attached to the two
        // trusted HTTPS origins.
        if (!Trusted(request.RequestUri!)) throw new InvalidDataException("无效 HTTPS API 地址");
        // Builds "name=value" pairs joined by "; " from the cookies matching the URI, filtering on
        // trusted domains a second time.
        var header = string.Join("; ", Cookies.GetCookies(request.RequestUri!).Cast<Cookie>().Where(c => TrustedHosts.Contains(c.Domain.TrimStart('.'), StringComparer.OrdinalIgnoreCase)).Select(c => $"{c.Name}={c.Value}"));
        if (header != "") request.Headers.TryAddWithoutValidation("Cookie", header);
    }
    /// <summary>
    /// Shared transport for JSON calls: it encodes the fields, sends them, stores cookies and
    /// returns the cloned root object. allowNonJson turns an empty, unparseable or non-object body
    /// into a default (Undefined) element instead of an exception.
    /// </summary>
    private async Task<JsonElement> Send(string path, Uri endpoint, Dictionary<string, string>? fields = null, bool post = false, CancellationToken cancellation = default, HttpMethod? method = null, bool allowNonJson = false)
    {
        var uri = new Uri(endpoint, path);
        fields ??= new();
        using var form = new FormUrlEncodedContent(fields);
        // For non-POST methods the fields become the query string, e.g. GET "user" with
        // page_size=1 becomes .../user?page_size=1. DeleteHistory relies on this to send DELETE
        // with a query.
        if (!post && fields.Count > 0) uri = new Uri(uri + "?" + await form.ReadAsStringAsync());
        using var request = new HttpRequestMessage(method ?? (post ? HttpMethod.Post : HttpMethod.Get), uri);
        Authenticate(request);
        if (post) request.Content = form;
        using var response = await auth.SendAsync(request, cancellation);
        // Cookies are stored before the status check, so Set-Cookie on an error response still
        // takes effect.
        ReceiveCookies(response, uri);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellation);
        if (text.Trim().Length == 0) return allowNonJson ? default : throw new InvalidDataException("服务器响应格式无效");
        if (allowNonJson)
            try { using var probe = JsonDocument.Parse(text); return probe.RootElement.ValueKind == JsonValueKind.Object ? probe.RootElement.Clone() : default; }
            catch (JsonException) { return default; }
        using var document = JsonDocument.Parse(text);
        // Clone is needed because the document is disposed on return and its elements would become
        // unusable.
        return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : throw new InvalidDataException("服务器响应格式无效");
    }
    private Uri PreferredEndpoint() { lock (endpointLock) return Environment.TickCount64 < secondaryUntil ? Secondary : Base; }
    /// <summary>
    /// Prefer(Secondary) opens a 60-second window, e.g. a tick of 1,000,000 sets the deadline to
    /// 1,060,000; any other endpoint clears it.
    /// </summary>
    private void Prefer(Uri endpoint) { lock (endpointLock) secondaryUntil = endpoint == Secondary ? Environment.TickCount64 + 60_000 : 0; }
    /// <summary>
    /// Decides whether a fallback answer really came from the site. Any string status other than
    /// "ok" counts, since only the site sends that. Otherwise each known path needs its expected
    /// shape, and unknown paths never count. An empty "free" object passes, because All holds on no
    /// properties.
    /// </summary>
    private static bool RecognizableResponse(string path, JsonElement json)
    {
        if (json.TryGetProperty("status", out var apiStatus) && apiStatus.ValueKind == JsonValueKind.String && apiStatus.GetString() != "ok") return true;
        return path switch
        {
            "conf" => json.TryGetProperty("lng_dict", out var copy) && copy.ValueKind == JsonValueKind.Object && copy.TryGetProperty("price_compare", out var comparison) && comparison.ValueKind == JsonValueKind.Object,
            "user" => json.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object && user.TryGetProperty("username", out var name) && name.ValueKind == JsonValueKind.String,
            "api/sign_upload" => new[] { "url", "fileurl", "storage" }.All(key => json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String),
            "free" => json.EnumerateObject().All(p => p.Value.ValueKind == JsonValueKind.Array && p.Value.GetArrayLength() >= 2),
            _ => false,
        };
    }
    /// <summary>
    /// Returns the endpoint that answered, so SelectMutationEndpoint can send mutations to that
    /// origin. A success on Secondary leaves the window as it was rather than extending it.
    /// </summary>
    private async Task<(Uri Endpoint, JsonElement Json)> SafeRequest(string path, Dictionary<string, string>? fields = null, bool post = false, CancellationToken cancellation = default)
    {
        var first = PreferredEndpoint();
        var alternate = first == Base ? Secondary : Base;
        try
        {
            var json = await Send(path, first, fields, post, cancellation);
            if (first == Base) Prefer(Base);
            return (first, json);
        }
        catch (Exception e) when (!cancellation.IsCancellationRequested && AvailabilityFailure(e))
        {
            // A failing secondary hands preference back to Base even before the alternate is
            // tried; an error from the second attempt propagates unchanged.
            if (first == Secondary) Prefer(Base);
            var fallback = await Send(path, alternate, fields, post, cancellation);
            // Only an endpoint that produced a site-level response should later receive mutations.
            if (RecognizableResponse(path, fallback)) Prefer(alternate);
            return (alternate, fallback);
        }
    }
    /// <summary>
    /// replaySafe picks the path: true allows the fallback retry, while false preflights and then
    /// sends exactly once, so a mutation is never replayed. A missing status is accepted, and any
    /// other non-"ok" status is turned into an exception by Failure.
    /// </summary>
    private async Task<JsonElement> Request(string path, Dictionary<string, string>? fields = null, bool post = false, bool replaySafe = true)
    {
        JsonElement json;
        if (replaySafe) json = (await SafeRequest(path, fields, post)).Json;
        else
        {
            var endpoint = await SelectMutationEndpoint();
            json = await Send(path, endpoint, fields, post);
        }
        if (json.TryGetProperty("status", out var status) && status.GetString() != "ok") throw Failure(status.GetString() ?? "unknown");
        return json;
    }
    /// <summary>
    /// Uses the replay-safe "user" read with page_size 1 to find a reachable origin. A user object
    /// or a string status (such as a not-logged-in error) is accepted; anything else is a format
    /// error. Every exception, including cancellation, is wrapped in MutationPreflightFailure.
    /// </summary>
    public async Task<Uri> SelectMutationEndpoint(string? expectedUsername = null, CancellationToken cancellation = default)
    {
        bool verified;
        try
        {
            var (endpoint, json) = await SafeRequest("user", new() { ["page_size"] = "1" }, cancellation: cancellation);
            verified = json.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object;
            if (!verified && (!json.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String))
                throw new InvalidDataException("服务器账户响应格式无效");
            // With expectedUsername, the call fails unless a user is logged in under exactly that
            // name; this stops a payment or mutation from going to a different account.
            if (expectedUsername is not null && (!verified || Text(user, "username") != expectedUsername)) throw new IOException("账户已变化，请重新登录");
            return endpoint;
        }
        catch (Exception e) { throw new MutationPreflightFailure(e); }
    }
    /// <summary>
    /// Re-adding each cookie marked expired is how CookieContainer drops it; preference then
    /// returns to Base.
    /// </summary>
    public void ClearCookies()
    {
        foreach (Cookie cookie in Cookies.GetAllCookies())
        {
            cookie.Expired = true;
            Cookies.Add(cookie);
        }
        Prefer(Base);
    }
    /// <summary>
    /// Maps server status codes to user messages. The codes in the second list become APIRejection
    /// and every other code becomes IOException; an unknown code "x" yields IOException "操作未完成：x".
    /// parallel_limit and max_parallel_limit look up num_limit and max_limit.
    /// </summary>
    private static Exception Failure(string code)
    {
        var text = code switch { "password_error" => WebCopy.Get("password_error"), "not_exist" => WebCopy.Get("not_exist"), "no_login" => "请先登录", "month_limit" => WebCopy.Get("month_limit"), "param_error" => "服务器不支持当前放大参数", "parallel_limit" => WebCopy.Get("num_limit"), "max_parallel_limit" => WebCopy.Get("max_limit"), "size_limit" => WebCopy.Get("size_limit"), "type_error" => WebCopy.Get("type_error"), _ => "操作未完成：" + code };
        return code is "no_login" or "month_limit" or "param_error" or "parallel_limit" or "max_parallel_limit" or "size_limit" ? new APIRejection(code, text) : new IOException(text);
    }
    /// <summary>
    /// Sent as a non-replayable POST after a preflight. not_reg=1 is added unless register is true.
    /// </summary>
    public Task Login(string username, string password, bool register = false)
    {
        var fields = new Dictionary<string, string> { ["username"] = username, ["password"] = password };
        if (!register) fields["not_reg"] = "1";
        return Request("login", fields, true, false);
    }
    /// <summary>
    /// Sends a raw GET to each origin and ignores every error. Because Send is bypassed, replies
    /// store no cookies.
    /// </summary>
    public async Task Logout()
    {
        try
        {
            // The logout route is idempotent for an anonymous client; it is sent to both origins.
            foreach (var endpoint in new[] { Base, Secondary })
                try { using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, "logout")); Authenticate(request); using var response = await auth.SendAsync(request); }
                catch { }
        }
        finally
        {
            // The local app and built-in browser share this session.  Never wait for the server to clear it.
            foreach (Cookie cookie in Cookies.GetAllCookies()) { cookie.Expired = true; cookie.Expires = DateTime.UtcNow.AddDays(-1); Cookies.Add(cookie); }
            Prefer(Base);
        }
    }
    /// <summary>
    /// Cookies from untrusted domains are dropped. Secure is forced on, and the stored domain has
    /// no leading dot, e.g. ".brivizo.com" becomes "brivizo.com".
    /// </summary>
    private void StoreCookie(Cookie cookie)
    {
        var source = cookie.Domain.TrimStart('.');
        if (!TrustedHosts.Contains(source, StringComparer.OrdinalIgnoreCase)) return;
        // A session cookie from either HTTPS origin is also stored for the other trusted origin.
        var domains = cookie.Name == SessionCookie ? TrustedHosts : [source];
        foreach (var domain in domains)
            Cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, domain)
            {
                Expires = cookie.Expires, Secure = true, HttpOnly = cookie.HttpOnly, Expired = cookie.Expired,
            });
    }
    /// <summary>
    /// Each Set-Cookie header is handled on its own. A Domain attribute naming another host skips
    /// the header, e.g. Domain=brivizo.com sent by brivizo.jpghd.com.
    /// </summary>
    private void ReceiveCookies(HttpResponseMessage response, Uri origin)
    {
        if (!Trusted(origin) || !response.Headers.TryGetValues("Set-Cookie", out var values)) return;
        foreach (var header in values)
        {
            if (string.IsNullOrWhiteSpace(header)) continue;
            var attributes = header.Split(';').Skip(1).Select(part => part.Split('=', 2)).Where(part => part.Length == 2).ToArray();
            var domain = attributes.FirstOrDefault(part => part[0].Trim().Equals("Domain", StringComparison.OrdinalIgnoreCase));
            if (domain != null && !domain[1].Trim().TrimStart('.').Equals(origin.Host, StringComparison.OrdinalIgnoreCase)) continue;
            // A throwaway container applies the standard parsing rules; a malformed header raises
            // CookieException and is skipped.
            var probe = new CookieContainer();
            try { probe.SetCookies(origin, header); } catch (CookieException) { continue; }
            var received = probe.GetAllCookies().Cast<Cookie>().Where(cookie => cookie.Domain.TrimStart('.').Equals(origin.Host, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var cookie in received) StoreCookie(cookie);
            // Only headers that set the session cookie reach the next check.
            if (!header.TrimStart().StartsWith(SessionCookie + "=", StringComparison.Ordinal)) continue;
            // If such a header produced no stored cookie (for example, an expiry that deletes it),
            // matching local session cookies are expired too.
            if (!received.Any(cookie => cookie.Name == SessionCookie))
            {
                // Without a Path attribute, the default is the request's directory, e.g.
                // "/api/sign_upload" gives "/api". For "/user", LastIndexOf gives 0, Math.Max
                // raises it to 1, and the path is "/".
                var path = attributes.FirstOrDefault(part => part[0].Trim().Equals("Path", StringComparison.OrdinalIgnoreCase))?[1].Trim() ?? origin.AbsolutePath[..Math.Max(1, origin.AbsolutePath.LastIndexOf('/'))];
                foreach (Cookie cookie in Cookies.GetAllCookies().Cast<Cookie>().Where(cookie => cookie.Name == SessionCookie && cookie.Path == path).ToArray())
                    { cookie.Expired = true; Cookies.Add(cookie); }
            }
        }
    }
    public string ExportCookies() => JsonSerializer.Serialize(Cookies.GetAllCookies().Cast<Cookie>().Where(c => TrustedHosts.Contains(c.Domain.TrimStart('.'), StringComparer.OrdinalIgnoreCase)).Select(c => new SavedCookie(c.Name, c.Value, c.Domain, c.Path, c.Expires, true)));
    /// <summary>
    /// Null JSON restores nothing. Each cookie goes through StoreCookie, so a restored session
    /// cookie is again copied to both hosts.
    /// </summary>
    public void RestoreCookies(string data) { foreach (var c in JsonSerializer.Deserialize<List<SavedCookie>>(data) ?? []) if (TrustedHosts.Contains(c.Domain.TrimStart('.'), StringComparer.OrdinalIgnoreCase)) StoreCookie(new(c.Name, c.Value, c.Path, c.Domain) { Expires = c.Expires, Secure = true, HttpOnly = c.HttpOnly }); }
    /// <summary>
    /// A missing key gives ""; strings come back raw and other kinds as their JSON text.
    /// </summary>
    private static string Text(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.ToString() : "";
    /// <summary>
    /// "12" gives 12; "1.5", "" or a missing key give 0.
    /// </summary>
    private static int Num(JsonElement e, string key) => int.TryParse(Text(e, key), out var n) ? n : 0;
    /// <summary>
    /// Only scalars yield text; objects, arrays and null give "".
    /// </summary>
    private static string TextOf(JsonElement e) => e.ValueKind is JsonValueKind.String ? e.GetString() ?? "" : e.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? e.ToString() : "";
    /// <summary>
    /// Non-throwing counterpart of Safe with the same HTTPS, host and user-info rules.
    /// </summary>
    private static bool TrySafe(string value, out Uri uri) => Uri.TryCreate(value, UriKind.Absolute, out uri!) && uri.Scheme == "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
    /// <summary>Timestamps in the server's plain format are taken as UTC+8.</summary>
    private static bool TryDate(string text, out DateTimeOffset date)
    {
        if (DateTimeOffset.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var server))
        {
            // The parsed value's offset is discarded and only the wall-clock time is kept, tagged
            // +08:00. Other formats fall back to general parsing below.
            date = new DateTimeOffset(server.DateTime, TimeSpan.FromHours(8));
            return true;
        }
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
    /// <summary>
    /// Any unrecognised state, including "", becomes Failed.
    /// </summary>
    public static TaskState State(string state) => state switch { "new" => TaskState.Waiting, "process" => TaskState.Processing, "success" => TaskState.Complete, _ => TaskState.Failed };
    /// <summary>
    /// Reads one page of up to 100 history rows through the replay-safe path; the cursor is sent
    /// only when both time and id are given. Plans without two parseable dates are skipped.
    /// </summary>
    public async Task<Profile> Profile(string? time = null, string? id = null)
    {
        var request = new Dictionary<string, string> { ["page_size"] = "100" };
        if (time != null && id != null) { request["cursor_time"] = time; request["cursor_fid"] = id; request["direction"] = "next"; }
        var json = await Request("user", request, replaySafe: true);
        var user = json.GetProperty("user");
        if (user.ValueKind != JsonValueKind.Object) throw new InvalidDataException("服务器账户响应格式无效");
        var name = Text(user, "username"); if (name == "") throw new InvalidDataException("服务器账户响应缺少用户名");
        var plans = new List<Plan>();
        if (user.TryGetProperty("plans", out var pl) && pl.ValueKind == JsonValueKind.Array) foreach (var e in pl.EnumerateArray()) if (e.ValueKind == JsonValueKind.Object && TryDate(Text(e, "start_date"), out var start) && TryDate(Text(e, "end_date"), out var end)) plans.Add(new(Text(e, "id"), Text(e, "goods"), Num(e, "monthly_quota"), Num(e, "current_remain"), start, end, Text(e, "next_reset_time") is var reset && reset != "" && TryDate(reset, out var reset2) ? reset2 : null));
        var orders = new List<Purchase>();
        // Receipt URLs may be relative and are resolved against Base.
        if (json.TryGetProperty("orders", out var ods) && ods.ValueKind == JsonValueKind.Array) foreach (var e in ods.EnumerateArray()) if (e.ValueKind == JsonValueKind.Object) { var receipt = Text(e, "receipt_url"); orders.Add(new(Text(e, "oid"), Text(e, "goods"), Text(e, "pay_time"), receipt != "" && Uri.TryCreate(Base, receipt, out var u) ? u.ToString() : null)); }
        var account = new Account(name, Num(user, "total"), Num(user, "remain"), plans, DateTimeOffset.Now, orders);
        var tasks = new List<ImageTask>();
        // Each log row is an array: [0] app object, [1] output URL, [2] created time, [3] state,
        // [4] server id.
        if (json.TryGetProperty("logs", out var logs) && logs.ValueKind == JsonValueKind.Array) foreach (var row in logs.EnumerateArray())
            if (row.ValueKind == JsonValueKind.Array && row.GetArrayLength() >= 5 && row[0] is { ValueKind: JsonValueKind.Object } app)
            {
                var serverId = TextOf(row[4]);
                // Rows without a server id or a safe HTTPS input are skipped; an unsafe output is
                // kept as "" instead.
                if (serverId == "" || !TrySafe(Text(app, "input"), out var input)) continue;
                var output = TextOf(row[1]);
                if (output != "" && !TrySafe(output, out var outputUri)) output = "";
                var style = Text(app, "style") == "art" ? "art" : "photo";
                tasks.Add(new()
                {
                    Id = "server-" + serverId, ServerId = serverId, Name = Text(app, "file_name"), Source = input.ToString(),
                    Width = Num(app, "file_width"), Height = Num(app, "file_height"), Bytes = Num(app, "files_size"),
                    Parameters = new(1 << Math.Clamp(Num(app, "x2"), 1, 4), style, Math.Clamp(Num(app, "noise"), -1, 3)),
                    Created = TryDate(TextOf(row[2]), out var date) ? date : DateTimeOffset.Now, State = State(TextOf(row[3])), Local = false, InHome = false,
                    RemoteResult = output == "" ? null : output,
                });
            }
        string? nextTime = null, nextId = null;
        // Only a JSON true continues paging; a string "true" does not.
        if (json.TryGetProperty("has_next", out var hasNext) && hasNext.ValueKind is JsonValueKind.True)
        {
            nextTime = Text(json, "next_cursor_time");
            nextId = Text(json, "next_cursor_fid");
            // Do not follow a positive-but-malformed cursor: doing so would duplicate the page or loop forever.
            if (string.IsNullOrEmpty(nextTime) || string.IsNullOrEmpty(nextId)) { nextTime = null; nextId = null; }
        }
        return new(account, tasks, nextTime, nextId);
    }
    /// <summary>
    /// The name stem comes from the task and the extension from the source, e.g. Name "Cat.PNG",
    /// Source "a.JPG" gives "Cat.jpg" and image/jpeg. It is a replay-safe POST, and both returned
    /// URLs must pass Safe.
    /// </summary>
    public async Task<Signature> Sign(ImageTask t, string? storage = null)
    {
        var fields = new Dictionary<string, string> { ["filename"] = System.IO.Path.GetFileNameWithoutExtension(t.Name) + System.IO.Path.GetExtension(t.Source).ToLowerInvariant(), ["filetype"] = Mime(t.Source) };
        if (storage != null) fields["storage"] = storage;
        var json = await Request("api/sign_upload", fields, true);
        return new(Safe(Text(json, "url")), Safe(Text(json, "fileurl")), Text(json, "storage"));
    }
    /// <summary>
    /// Any extension other than jpg, jpeg or webp is labelled PNG.
    /// </summary>
    private static string Mime(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", _ => "image/png" };
    /// <summary>
    /// PUTs the file bytes to the signed URL through the files client, so no site cookies are sent;
    /// the URL is checked again first.
    /// </summary>
    public async Task Upload(string source, Signature signature)
    {
        _ = Safe(signature.Url.ToString());
        await using var stream = File.OpenRead(source);
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new(Mime(source));
        using var request = new HttpRequestMessage(HttpMethod.Put, signature.Url) { Content = content };
        using var response = await files.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Non-replayable; an empty "info" throws rather than returning, so the caller checks the web
    /// records instead of creating a duplicate task.
    /// </summary>
    public async Task<string> Create(ImageTask t, Signature s)
    {
        t.Parameters.Validate();
        var conf = new { enlarge = t.Parameters.Passes, style = t.Parameters.Style, noise = t.Parameters.Noise, name = t.Name, size = t.Bytes, width = t.Width, height = t.Height, input = s.Input.ToString(), storage = s.Storage };
        var result = await Request("task", new() { ["conf"] = JsonSerializer.Serialize(conf) }, true, replaySafe: false);
        var id = Text(result, "info"); if (id == "") throw new IOException("任务响应缺少编号，请核对网页记录"); return id;
    }
    public async Task<Dictionary<string, RemoteState>> Poll(string[] ids)
    {
        // refresh=1 is sent with the ids; the reply maps each id to [state, output URL].
        var json = await Request("free", new() { ["fids"] = JsonSerializer.Serialize(ids), ["refresh"] = "1" }, replaySafe: true);
        var result = new Dictionary<string, RemoteState>();
        foreach (var p in json.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Array) { var output = p.Value[1].ToString(); result[p.Name] = new(State(p.Value[0].ToString()), output == "" ? null : Safe(output).ToString()); }
        return result;
    }
    /// <summary>
    /// Sent as GET (post false) but still preflighted and never replayed.
    /// </summary>
    public Task Retry(string[] ids) => Request("retry", new() { ["fids"] = JsonSerializer.Serialize(ids) }, false, false);
    /// <summary>
    /// Sends DELETE with the ids in the query and tolerates an empty or non-JSON body, returning
    /// "(empty)" in that case.
    /// </summary>
    public async Task<string> DeleteHistory(string[] ids)
    {
        var endpoint = await SelectMutationEndpoint();
        var result = await Send("free", endpoint, new() { ["fids"] = JsonSerializer.Serialize(ids) }, method: HttpMethod.Delete, allowNonJson: true);
        var status = result.ValueKind == JsonValueKind.Undefined ? "" : Text(result, "status");
        if (status != "" && status != "ok") throw Failure(status);
        return status == "" ? "(empty)" : status;
    }
    public async Task Download(string url, string destination, CancellationToken cancellation = default)
    {
        var current = Safe(url);
        // Redirects are followed by hand, at most five, and only to HTTPS addresses.
        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            using var response = await downloads.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            // Hop 5 throws, so hops 0 to 4 allow at most five redirects; a relative Location is
            // resolved against the current URL.
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                if (hop >= 5 || response.Headers.Location == null) throw new IOException("下载重定向过多或无效");
                current = Safe(new Uri(current, response.Headers.Location).ToString());
                continue;
            }
            response.EnsureSuccessStatusCode();
            // CreateNew throws if the destination exists, so a file is never overwritten. That
            // failure happens before the try block, so the existing file is left in place.
            var output = new FileStream(destination, FileMode.CreateNew);
            try
            {
                await using (output) await response.Content.CopyToAsync(output, cancellation);
            }
            catch { if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination); throw; }
            break;
        }
    }
    public Task ResetPassword(string email) => Request("reset", new() { ["username"] = email }, true, false);
    public Task Password(string value) => Request("user", new() { ["new"] = value }, true, false);
    public Task Delete() => Request("user", new() { ["delete"] = "1" }, true, false);
    /// <summary>
    /// Sends the same oss_us request up to twice and compares the returned info with us. If us is
    /// true and the first reply is false, a second reply of true succeeds; a second mismatch
    /// throws.
    /// </summary>
    public async Task Region(bool us)
    {
        if ((await Request("user", new() { ["oss_us"] = "1" }, true, false)).GetProperty("info").GetBoolean() != us)
            if ((await Request("user", new() { ["oss_us"] = "1" }, true, false)).GetProperty("info").GetBoolean() != us) throw new IOException("区域切换失败");
    }
    public void Dispose() { auth.Dispose(); downloads.Dispose(); files.Dispose(); }
    /// <summary>
    /// Uses SafeRequest directly, so a non-"ok" status is returned as raw text rather than thrown.
    /// </summary>
    public async Task<string> PriceCatalogJSON()
    {
        var json = (await SafeRequest("conf")).Json;
        return json.GetRawText();
    }
    public async Task<PriceCatalog> PriceCatalog()
        => Brivizo.PriceCatalog.Parse((await SafeRequest("conf")).Json, null);

    private static void ValidateGoods(string goods)
    {
        if (goods is not ("basic" or "std" or "pro")) throw new InvalidDataException("套餐无效");
    }
    /// <summary>
    /// The preflight checks the username, so no code is created for a different account. Alipay
    /// sends goods to xorpay_order; Wechat sends a, g and u to bill. The code is given a
    /// five-minute expiry from local time.
    /// </summary>
    public async Task<PaymentQRCode> CreateQRCode(string goods, PaymentMethod method, string username, CancellationToken cancellation = default)
    {
        ValidateGoods(goods);
        if (method is not (PaymentMethod.Alipay or PaymentMethod.Wechat)) throw new InvalidDataException("支付方式无效");
        var endpoint = await SelectMutationEndpoint(username, cancellation);
        cancellation.ThrowIfCancellationRequested();
        var fields = method == PaymentMethod.Alipay
            ? new Dictionary<string, string> { ["goods"] = goods }
            : new Dictionary<string, string> { ["a"] = "1", ["g"] = goods, ["u"] = username };
        var json = await Send(method == PaymentMethod.Alipay ? "xorpay_order" : "bill", endpoint, fields, cancellation: cancellation);
        if (Text(json, "status") != "ok" || Text(json, "qr_url") == "") throw new IOException("创建支付二维码未完成，请核对购买记录");
        return new PaymentQRCode(Safe(Text(json, "qr")), Text(json, "qr_url"), DateTimeOffset.Now.AddMinutes(5));
    }
    public async Task<Uri> PaymentEntry(string goods, PaymentMethod method, string expectedUsername, CancellationToken cancellation = default)
    {
        ValidateGoods(goods);
        if (method is not (PaymentMethod.Stripe or PaymentMethod.Payoneer or PaymentMethod.Yoomoney)) throw new InvalidDataException("支付方式无效");
        var endpoint = await SelectMutationEndpoint(expectedUsername, cancellation);
        cancellation.ThrowIfCancellationRequested();
        var script = method == PaymentMethod.Stripe ? "stripe_order" : "payssion_order";
        var query = "?goods=" + Uri.EscapeDataString(goods) + (method == PaymentMethod.Yoomoney ? "&pm_id=yamoney" : "");
        return new Uri(endpoint, script + query);
    }
    /// <summary>
    /// Expired or past-expiry cookies are dropped; Expires of DateTime.MinValue means a session
    /// cookie with no expiry. Domains are returned without a leading dot.
    /// </summary>
    public List<SavedCookie> BrowserCookies() => Cookies.GetAllCookies().Cast<Cookie>().Where(c => TrustedHosts.Contains(c.Domain.TrimStart('.'))
        && !c.Expired && (c.Expires == DateTime.MinValue || c.Expires > DateTime.Now))
        .Select(c => new SavedCookie(c.Name, c.Value, c.Domain.TrimStart('.'), c.Path, c.Expires, true)).ToList();
}
