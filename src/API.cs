/*
 * Wraps the image service's HTTP interface: session cookies, account data, upload signing, file
 * upload, task submission, polling, history deletion, result download and payment entry links.
 * Read calls go through SafeRequest, which tries the preferred origin and falls back to the other
 * one on a timeout, 408, 5xx or connection-level failure, remembering a working secondary origin
 * for sixty seconds. State-changing calls first run a user preflight (MutationContext) that picks
 * one endpoint and checks the expected account, then send the change once to that endpoint with no
 * fallback. Cookies live in one shared container, are attached by hand in Authenticate and are
 * only taken from trusted origins through ReceiveCookies and StoreCookie. Uploads and downloads
 * use separate clients that carry no cookies.
 */
using System.Net;
using System.Text.Json;
namespace Brivizo;
public sealed class API : IDisposable {
 /// <summary>
 /// Primary origin; ResponseFailure accepts a no-login answer as real session loss only from this
 /// endpoint.
 /// </summary>
 public readonly Uri Base = new("https://brivizo.com/");
 /// <summary>
 /// Fallback origin, tried first only during a sixty-second window opened after the base origin had
 /// an availability failure.
 /// </summary>
 static readonly Uri Secondary = new("https://brivizo.jpghd.com/");
 /// <summary>
 /// Exact host names that may send or receive cookies; cookie domains are compared after stripping
 /// a leading dot.
 /// </summary>
 static readonly string[] TrustedHosts = ["brivizo.com", "brivizo.jpghd.com"];
  /// <summary>
  /// Name of the session cookie; StoreCookie copies it to every trusted host, and ReceiveCookies
  /// expires stored copies when a header for it parses to nothing.
  /// </summary>
  const string SessionCookie = "brivizo_sid";
 /// <summary>
 /// Shared jar for both origins. The handlers run with UseCookies off, so cookies enter only
 /// through ReceiveCookies, StoreCookie and RestoreCookies, and leave only through Authenticate.
 /// </summary>
 public readonly CookieContainer Cookies = new();
 /// <summary>
 /// auth carries cookies and service headers with a 60-second timeout; files handles uploads and
 /// downloads handles results, both without cookies and with five minutes.
 /// </summary>
 readonly HttpClient auth, files, downloads;
 readonly object endpointLock = new();
 /// <summary>
 /// Environment.TickCount64 deadline in milliseconds until which the secondary origin is tried
 /// first; zero or any past value means the base origin. Only touched under endpointLock.
 /// </summary>
 long secondaryUntil;
 /// <summary>
 /// Handlers can be injected; both default handlers disable automatic redirects, so 3xx responses
 /// reach the code that sent the request.
 /// </summary>
 public API(HttpMessageHandler? authenticated = null, HttpMessageHandler? anonymous = null) {
  // The ordinary session cookie is fixed to brivizo.com. Keep it manual only so the
  // separately validated secondary origin can receive its own scoped session cookie.
  auth = new HttpClient(authenticated ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
  files = new HttpClient(anonymous ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
  // Both anonymous clients share one injected handler; downloads disposes its handler only when it
  // created that handler itself, since the second argument is true only then.
  downloads = new HttpClient(anonymous ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }, anonymous is null) { Timeout = TimeSpan.FromMinutes(5) };
  // Referrer and user agent are set only on the authenticated client, never on upload or download
  // requests.
  auth.DefaultRequestHeaders.Referrer = Base;
  auth.DefaultRequestHeaders.UserAgent.ParseAdd(AppVersion.UserAgent);
 }
 // The client interface captures URLs as strings. Keep that boundary without
 // weakening the rule that every outbound request is an absolute HTTPS URL.
 public static Uri Safe(string value) {
  // Relative or malformed text throws UriFormatException here, before the scheme check.
  var uri = new Uri(value, UriKind.Absolute);
  // Unlike Trusted, any host and port pass, so this limits only the scheme, the presence of a host
  // and embedded credentials.
  if (uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
   throw new InvalidDataException("无效 HTTPS 地址");
  return uri;
 }
 /// <summary>
 /// Gate for cookie-bearing requests: a case-insensitive host match plus the default HTTPS port, so
 /// a trusted host with an explicit port 8443 fails.
 /// </summary>
 static bool Trusted(Uri uri) => uri.Scheme == "https" && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo) && TrustedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Decides which faults justify trying the other origin: cancellations (HttpClient timeouts
 /// surface as TaskCanceledException), 408 and any 5xx, or status-less DNS, connection, TLS and
 /// truncated-response errors. A 4xx, or a 3xx turned into an error by EnsureSuccessStatusCode,
 /// does not qualify.
 /// </summary>
 static bool AvailabilityFailure(Exception e) => e is TaskCanceledException || e is HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout or >= (HttpStatusCode)500 and <= (HttpStatusCode)599 } or HttpRequestException { StatusCode: null, HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or HttpRequestError.ResponseEnded };
 /// <summary>
 /// Builds the Cookie header by hand because the handler's cookie support is off, and refuses
 /// untrusted URIs before any value is read.
 /// </summary>
 void Authenticate(HttpRequestMessage request) {
  if (!Trusted(request.RequestUri!)) throw new InvalidDataException("无效 HTTPS API 地址");
  // GetCookies applies the container's own domain and path matching; the extra filter keeps only
  // cookies stored under a trusted host.
  var cookies = Cookies.GetCookies(request.RequestUri!).Where(c => TrustedHosts.Contains(c.Domain.TrimStart('.'), StringComparer.OrdinalIgnoreCase)).Select(c => $"{c.Name}={c.Value}");
  var header = string.Join("; ", cookies);
  // An empty jar adds no Cookie header at all.
  if (header != "") request.Headers.TryAddWithoutValidation("Cookie", header);
 }
 /// <summary>
 /// One attempt against one endpoint; retries are the caller's choice. Returns a cloned root
 /// object, or default(JsonElement) with ValueKind Undefined when allowNonJson accepts an empty,
 /// unparsable or non-object body.
 /// </summary>
 async Task<JsonElement> Send(string path, Uri endpoint, Dictionary<string, string>? fields = null, bool post = false, CancellationToken cancellation = default, HttpMethod? method = null, bool allowNonJson = false) {
  // path is relative and both origin URIs end in a slash, so a path such as api/sign_upload keeps
  // both segments.
  var uri = new Uri(endpoint, path);
  fields ??= new();
  using var form = new FormUrlEncodedContent(fields);
  // Non-POST calls carry the same encoded fields in the query instead of a body; this also covers
  // the DELETE sent by DeleteHistory.
  if (!post && fields.Count > 0) uri = new Uri(uri + "?" + await form.ReadAsStringAsync());
  using var request = new HttpRequestMessage(method ?? (post ? HttpMethod.Post : HttpMethod.Get), uri);
  // Runs after the final URI is built, so the trust check and cookie matching see the address
  // actually requested.
  Authenticate(request);
  if (post) request.Content = form;
  using var response = await auth.SendAsync(request, cancellation);
  // A non-2xx status throws HttpRequestException with StatusCode set, which AvailabilityFailure
  // inspects for 408 and 5xx.
  response.EnsureSuccessStatusCode();
  var text = await response.Content.ReadAsStringAsync(cancellation);
  if (string.IsNullOrWhiteSpace(text)) {
   if (allowNonJson) return default;
   throw new InvalidDataException("服务器响应格式无效");
  }
  JsonDocument document;
  try { document = JsonDocument.Parse(text); }
  catch (JsonException) when (allowNonJson) { return default; }
  using (document) {
   if (document.RootElement.ValueKind != JsonValueKind.Object) {
    if (allowNonJson) return default;
    throw new InvalidDataException("服务器响应格式无效");
   }
   // The origin reports an absent login state with HTTP 200. Accepting the
   // cookie header there would store a deleted session as an apparent login cookie.
   if (Text(document.RootElement, "status") != "no_login") ReceiveCookies(response, uri);
   // Clone detaches the element from the document disposed when this block ends.
   return document.RootElement.Clone();
  }
 }
 /// <summary>
 /// The secondary origin is chosen only while the window set by Prefer is still open.
 /// </summary>
 Uri PreferredEndpoint() { lock (endpointLock) return Environment.TickCount64 < secondaryUntil ? Secondary : Base; }
 /// <summary>
 /// Preferring the secondary opens a 60,000 ms window from now; preferring the base zeroes it.
 /// </summary>
 void Prefer(Uri endpoint) { lock (endpointLock) secondaryUntil = endpoint == Secondary ? Environment.TickCount64 + 60_000 : 0; }
 // A network failure cannot distinguish degraded service from an intentional
 // refusal to serve this client. Retry every safe endpoint, preserving the
 // original failure when the alternate origin supplies no usable response.
 static bool RecognizableResponse(string path, JsonElement json) {
  // Any string status other than ok counts as a service-shaped answer, even though it reports an
  // error.
  if (json.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String && status.GetString() != "ok") return true;
  return path switch {
   "conf" => json.TryGetProperty("lng_dict", out var lang) && lang.ValueKind == JsonValueKind.Object && lang.TryGetProperty("price_compare", out var price) && price.ValueKind == JsonValueKind.Object,
   "user" => json.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object && user.TryGetProperty("username", out var name) && name.ValueKind == JsonValueKind.String,
   "api/sign_upload" => new[] { "url", "fileurl", "storage" }.All(key => json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String),
   "free" => json.EnumerateObject().All(property => property.Value.ValueKind == JsonValueKind.Array && property.Value.GetArrayLength() >= 2),
   _ => false,
  };
 }
 /// <summary>
 /// Returns which endpoint answered, so CheckedResponse and ResponseFailure can weigh a failure
 /// status by its origin.
 /// </summary>
 async Task<(Uri Endpoint, JsonElement Result)> SafeRequest(string path, Dictionary<string, string>? fields = null, bool post = false, CancellationToken cancellation = default) {
  var first = PreferredEndpoint();
  var alternate = first == Base ? Secondary : Base;
  try {
   var result = await Send(path, first, fields, post, cancellation);
   // A success at the base origin clears any leftover secondary window.
   if (first == Base) Prefer(Base);
   return (first, result);
  } catch (Exception e) when (!cancellation.IsCancellationRequested && AvailabilityFailure(e)) {
   // A failing secondary closes the window at once, so the next call starts at the base origin
   // even if the alternate also fails.
   if (first == Secondary) Prefer(Base);
   var result = await Send(path, alternate, fields, post, cancellation);
   // The alternate is adopted only when its body looks like a real answer. Example: base times
   // out, secondary returns a user object with a string username, so calls go to the secondary
   // first for the next 60 seconds.
   if (RecognizableResponse(path, result)) Prefer(alternate);
   return (alternate, result);
  }
 }
 /// <summary>
 /// replaySafe picks between the retrying read path and the single-shot mutation path;
 /// expectedUsername is used only on the latter.
 /// </summary>
 async Task<JsonElement> Request(string path, Dictionary<string, string>? fields = null, bool post = false, bool replaySafe = true, string? expectedUsername = null) {
  if (!replaySafe) return (await Mutate(path, fields, post, expectedUsername)).Result;
  // A task can commit before a provisional or empty availability failure.
  // Submission therefore has one primary origin and no silent replay path.
  var (endpoint, result) = await SafeRequest(path, fields, post);
  return await CheckedResponse(result, endpoint);
 }
 /// <summary>
 /// A missing status counts as success; any other non-ok value becomes the exception built by
 /// ResponseFailure, which may first query the base origin.
 /// </summary>
 async Task<JsonElement> CheckedResponse(JsonElement result, Uri endpoint) {
  var status = Text(result, "status");
  if (status != "" && status != "ok") throw await ResponseFailure(status, endpoint);
  return result;
 }
 // One server-directed endpoint must authenticate and authorize every phase
 // of a mixed mutation plan. A transport fault may be retried here only
 // because no earlier deletion or create phase has been submitted yet.
 async Task<(Uri Endpoint, bool? OnlinePlanActive)> MutationContext(string? expectedUsername, CancellationToken cancellation = default, bool requireOnlinePlan = false) {
  try {
   // page_size 1 keeps the listing short; only the user object and status are read.
   var sent = await SafeRequest("user", new() { ["page_size"] = "1" }, cancellation: cancellation);
   var endpoint = sent.Endpoint;
   var result = sent.Result;
   bool present = result.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object;
   // A body with neither a user object nor a string status is treated as malformed rather than as
   // logged out.
   if (!present && (!result.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String)) throw new InvalidDataException("服务器账户响应格式无效");
   bool? onlinePlanActive = present ? OnlinePlanActive(user) : null;
   // Without an expected username, a logged-out response still yields an endpoint; identity is
   // enforced only when a name is supplied.
   if (expectedUsername is not null) {
    if (Text(result, "status") == "no_login") throw await ResponseFailure("no_login", endpoint, cancellation);
    // The username comparison is exact and case-sensitive.
    if (!present || Text(user, "username") != expectedUsername) throw new IOException("账户已变化，请重新登录");
    // Missing plan state cannot prove eligibility.
    if (requireOnlinePlan) {
     if (onlinePlanActive is null) throw new InvalidDataException("服务器账户响应格式无效");
     if (onlinePlanActive == false)
      throw new APIRejection("online_plan_required", "在线放大 8× 或 16× 需要有效套餐。若已购买，请刷新账户。", false);
    }
   }
   return (endpoint, onlinePlanActive);
  } catch (Exception e) {
   throw new MutationPreflightFailure(e);
  }
 }
 async Task<(JsonElement Result, bool? OnlinePlanActive)> Mutate(string path, Dictionary<string, string>? fields, bool post, string? expectedUsername, bool requireOnlinePlan = false) {
  // The preflight may fall back to the other origin; its endpoint is then used for the single Send
  // below, whose failures are neither wrapped nor retried.
  var context = await MutationContext(expectedUsername, requireOnlinePlan: requireOnlinePlan);
  var endpoint = context.Endpoint;
  var result = await Send(path, endpoint, fields, post);
  // The plan state comes from the preflight, so Submit can scale its time estimate without another
  // request.
  return (await CheckedResponse(result, endpoint), context.OnlinePlanActive);
 }
 /// <summary>
 /// Runs the preflight alone so callers can send their own request to the returned origin, as
 /// DeleteHistory and the payment methods do.
 /// </summary>
 public async Task<Uri> SelectMutationEndpoint(string? expectedUsername = null, CancellationToken cancellation = default, bool requireOnlinePlan = false)
  => (await MutationContext(expectedUsername, cancellation, requireOnlinePlan)).Endpoint;
 /// <summary>
 /// Builds the exception instead of throwing it, so each caller throws at its own position.
 /// </summary>
 async Task<Exception> ResponseFailure(string code, Uri endpoint, CancellationToken cancellation = default) {
  // This code is shared by an expired/foreign cookie and some degraded no-user
  // webpage responses. Never clear the session on a provisional secondary
  // response; only brivizo.com's canonical no-login body can identify real
  // authentication state. If the contradiction is at the secondary endpoint,
  // move back to brivizo.com and verify there before invalidating.
  if (code != "no_login") return Failure(code);
  // At the base origin a no-login body marks the session as invalidated without further checks.
  if (endpoint == Base) return Failure(code, true);
  // Moves later calls back to the base origin before verifying there.
  Prefer(Base);
  using var check = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
  // The verification is capped at eight seconds and also honours the caller's token.
  check.CancelAfter(TimeSpan.FromSeconds(8));
  try {
   var primary = await Send("user", Base, new() { ["page_size"] = "1" }, cancellation: check.Token);
   // Only a no-login answer from the base origin invalidates; any other status reports the failure
   // but keeps the session.
   return Failure(code, Text(primary, "status") == "no_login");
  } catch { return Failure(code); }
 }
 /// <summary>
 /// Expires every cookie in the jar, trusted or not, by re-adding each one flagged as expired, then
 /// returns the preference to the base origin.
 /// </summary>
 public void ClearCookies() { foreach (Cookie c in Cookies.GetAllCookies()) { c.Expired = true; Cookies.Add(c); } Prefer(Base); }
 static Exception Failure(string code, bool invalidatesSession = false) {
  var message = code switch {
   "password_error" => WebCopy.Get("password_error"),
   "not_exist" => WebCopy.Get("not_exist"),
   "no_login" => "请先登录",
   "month_limit" => WebCopy.Get("month_limit"),
   "param_error" => "服务器不支持当前放大参数",
   "parallel_limit" => WebCopy.Get("num_limit"),
   "max_parallel_limit" => WebCopy.Get("max_limit"),
   "size_limit" => WebCopy.Get("size_limit"),
   "type_error" => WebCopy.Get("type_error"),
   _ => "操作未完成：" + code,
  };
  // Six codes become APIRejection, carrying the code and the invalidation flag; all others,
  // including password and type errors, become IOException with the mapped message.
  return code is "no_login" or "month_limit" or "param_error" or "parallel_limit" or "max_parallel_limit" or "size_limit"
   ? new APIRejection(code, message, invalidatesSession)
   : new IOException(message);
 }
 /// <summary>
 /// Uses the mutation path, so a user preflight picks the endpoint and the login is sent once. A
 /// plain sign-in sends not_reg=1; registration omits it.
 /// </summary>
 public Task Login(string username, string password, bool register = false) {
  var f = new Dictionary<string, string> { ["username"] = username, ["password"] = password };
  if (!register) f["not_reg"] = "1";
  return Request("login", f, true, false);
 }
 public async Task Logout() {
  try {
  // Sends the logout path to both origins in turn with whatever cookies each host accepts,
  // ignoring every error and response.
  foreach (var origin in new[] { Base, Secondary }) {
   try {
    using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, "logout"));
    Authenticate(request); using var response = await auth.SendAsync(request);
   } catch {}
  }
  } finally {
   // Sign-out is local intent. Do not resurrect the session merely because every endpoint is offline.
   foreach (Cookie cookie in Cookies.GetAllCookies()) { cookie.Expired = true; cookie.Expires = DateTime.UtcNow.AddDays(-1); Cookies.Add(cookie); }
   // The next request, such as a new login, starts at the base origin.
   Prefer(Base);
  }
 }
 /// <summary>
 /// Writes a cookie to the jar only under trusted hosts and forces Secure on every stored copy.
 /// </summary>
 void StoreCookie(Cookie cookie) {
  // Preserve the web service's cross-subdomain session model, but only while
  // scoping it to trusted hosts and the first-party HTTPS origins.
  var domain = cookie.Domain.TrimStart('.');
  if (!TrustedHosts.Contains(domain, StringComparer.OrdinalIgnoreCase)) return;
  // The session cookie is duplicated to both hosts so either origin can authenticate; any other
  // cookie stays on its own host.
  var domains = cookie.Name == SessionCookie ? TrustedHosts : [domain];
  foreach (var host in domains)
   Cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, host) { Expires = cookie.Expires, Secure = true, HttpOnly = cookie.HttpOnly, Expired = cookie.Expired });
 }
 /// <summary>
 /// Accepts Set-Cookie headers only from a trusted origin and keeps only cookies scoped to that
 /// exact host; a Domain attribute naming the other trusted host drops the header.
 /// </summary>
 void ReceiveCookies(HttpResponseMessage response, Uri origin) {
  if (!Trusted(origin) || !response.Headers.TryGetValues("Set-Cookie", out var values)) return;
  foreach (var header in values) {
   if (string.IsNullOrWhiteSpace(header)) continue;
   // Skip(1) drops the leading name=value pair, leaving attributes such as Domain and Path split
   // at their first equals sign.
   var attributes = header.Split(';').Skip(1).Select(part => part.Split('=', 2)).Where(part => part.Length == 2).ToArray();
   var domain = attributes.FirstOrDefault(part => part[0].Trim().Equals("Domain", StringComparison.OrdinalIgnoreCase));
   if (domain is not null && !domain[1].Trim().TrimStart('.').Equals(origin.Host, StringComparison.OrdinalIgnoreCase)) continue;
   // A scratch container parses each header alone, so the result can be filtered before touching
   // the shared jar; a malformed header is skipped.
   var parser = new CookieContainer();
   try { parser.SetCookies(origin, header); } catch (CookieException) { continue; }
   var parsed = parser.GetAllCookies().Where(c => c.Domain.TrimStart('.').Equals(origin.Host, StringComparison.OrdinalIgnoreCase)).ToList();
   foreach (var cookie in parsed) StoreCookie(cookie);
   // Preserve PHP's ordinary host-only session lifetime, but do not let one
   // degraded origin fan an apparently authenticated cookie to another.
   if (header.TrimStart().StartsWith(SessionCookie + "=", StringComparison.Ordinal) && !parsed.Any(c => c.Name == SessionCookie)) {
    // Without a Path attribute the path is the origin path up to its last slash, at least one
    // character: /user gives /, /api/sign_upload gives /api.
    var path = (attributes.FirstOrDefault(part => part[0].Trim().Equals("Path", StringComparison.OrdinalIgnoreCase))?[1].Trim()) ?? origin.AbsolutePath[..Math.Max(1, origin.AbsolutePath.LastIndexOf('/'))];
    // Expires only session cookies on exactly that path, on either host.
    foreach (Cookie stored in Cookies.GetAllCookies().Where(c => c.Name == SessionCookie && c.Path == path).ToArray()) { stored.Expired = true; Cookies.Add(stored); }
   }
  }
 }
 /// <summary>
 /// HttpOnly defaults to true when saved data lacks it.
 /// </summary>
 public record SavedCookie(string Name, string Value, string Domain, string Path, DateTime Expires, bool Secure, bool HttpOnly = true);
 /// <summary>
 /// Serializes trusted-host cookies, expired ones included, always marked Secure.
 /// </summary>
 public string ExportCookies() => JsonSerializer.Serialize(Cookies.GetAllCookies().Where(c => TrustedHosts.Contains(c.Domain.TrimStart('.'), StringComparer.OrdinalIgnoreCase)).Select(c => new SavedCookie(c.Name, c.Value, c.Domain, c.Path, c.Expires, true)));
 public void RestoreCookies(string data) {
  // Goes through StoreCookie, so a restored session cookie is copied to both hosts again; a null
  // deserialization restores nothing.
  foreach (var c in JsonSerializer.Deserialize<List<SavedCookie>>(data) ?? []) if (TrustedHosts.Contains(c.Domain.TrimStart('.'), StringComparer.OrdinalIgnoreCase)) StoreCookie(new(c.Name, c.Value, c.Path, c.Domain) { Expires = c.Expires, Secure = true, HttpOnly = c.HttpOnly });
 }
 /// <summary>
 /// A missing key gives an empty string; a non-string value gives its raw JSON text, so the number
 /// 5 becomes "5".
 /// </summary>
 static string Text(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.ToString() : "";
 /// <summary>
 /// Anything that does not parse as an int, such as 1.5 or a missing key, becomes 0.
 /// </summary>
 static int Num(JsonElement e, string k) => int.TryParse(Text(e, k), out var n) ? n : 0;
 /// <summary>
 /// is_expire true means no active plan and false means active; any other kind, or absence, yields
 /// null, meaning unknown.
 /// </summary>
 static bool? OnlinePlanActive(JsonElement user)
  => user.TryGetProperty("is_expire", out var expired) && expired.ValueKind is JsonValueKind.True or JsonValueKind.False ? !expired.GetBoolean() : null;
 /// <summary>
 /// Objects, arrays and null give an empty string, so they never pass as ids, links or states.
 /// </summary>
 static string TextOf(JsonElement e) => e.ValueKind switch { JsonValueKind.String => e.GetString() ?? "", JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => e.ToString(), _ => "" };
 /// <summary>
 /// Only positive integers count; 0, negatives and decimals give null.
 /// </summary>
 static long? ResultBytes(JsonElement value) => long.TryParse(TextOf(value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var bytes) && bytes > 0 ? bytes : null;
 /// <summary>
 /// Non-throwing counterpart of Safe with the same scheme, host and user-info rules.
 /// </summary>
 static bool TrySafe(string value, out Uri? uri) => Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);
 // The live page serializes the moment as 'Y-m-d H:i:s' in the server's
 // UTC+8 timezone; other formats are parsed as given.
 static bool TryDate(string? text, out DateTimeOffset date) {
  // An exact match is given a +8 hour offset regardless of the machine's time zone.
  if (DateTimeOffset.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var serverTime)) {
   date = new(serverTime.DateTime, TimeSpan.FromHours(8));
   return true;
  }
  // The fallback keeps any offset written in the text; without one the local offset applies.
  return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
 }
 /// <summary>
 /// Unknown states map to Uncertain, which Poll drops rather than reports.
 /// </summary>
 public static TaskState State(string state) => state switch { "new" => TaskState.Waiting, "process" => TaskState.Processing, "success" => TaskState.Complete, "error" => TaskState.Failed, _ => TaskState.Uncertain };
 /// <summary>
 /// Reads up to 100 history entries plus the account. Both cursor values must be given to request
 /// the following page; one alone is ignored.
 /// </summary>
 public async Task<Profile> Profile(string? time = null, string? id = null) {
  var f = new Dictionary<string, string> { ["page_size"] = "100" };
  if (time is not null && id is not null) { f["cursor_time"] = time; f["cursor_fid"] = id; f["direction"] = "next"; }
  // Read path: it may be served by the secondary origin, and a non-ok status throws via
  // CheckedResponse.
  var j = await Request("user", f);
  // GetProperty throws KeyNotFoundException when the user key is absent.
  var user = j.GetProperty("user");
  if (user.ValueKind != JsonValueKind.Object) throw new InvalidDataException("服务器账户响应格式无效");
  // Authorization must be keyed by the account identifier, never by a
  // heuristic over mutable profile values such as quotas.
  var username = Text(user, "username");
  if (username == "") throw new InvalidDataException("服务器账户响应缺少用户名");
  var plans = new List<Plan>();
  if (user.TryGetProperty("plans", out var apiPlans) && apiPlans.ValueKind == JsonValueKind.Array)
   foreach (var p in apiPlans.EnumerateArray())
    if (p.ValueKind == JsonValueKind.Object && TryDate(Text(p, "start_date"), out var start) && TryDate(Text(p, "end_date"), out var end)) {
     var reset = Text(p, "next_reset_time");
     plans.Add(new(Text(p, "id"), Text(p, "goods"), Num(p, "monthly_quota"), Num(p, "current_remain"), start, end, reset != "" && TryDate(reset, out var r) ? r : null));
    }
  var orders = new List<Purchase>();
  if (j.TryGetProperty("orders", out var apiOrders) && apiOrders.ValueKind == JsonValueKind.Array)
   foreach (var o in apiOrders.EnumerateArray())
    if (o.ValueKind == JsonValueKind.Object) { var receipt = Text(o, "receipt_url"); orders.Add(new(Text(o, "oid"), Text(o, "goods"), Text(o, "pay_time"), receipt != "" && Uri.TryCreate(Base, receipt, out var u) ? u.ToString() : null)); }
  // The fetch moment is stamped locally with DateTimeOffset.Now.
  var account = new Account(username, Num(user, "total"), Num(user, "remain"), plans, DateTimeOffset.Now, orders, OnlinePlanActive(user));
  var tasks = new List<ImageTask>();
  if (j.TryGetProperty("logs", out var logs) && logs.ValueKind == JsonValueKind.Array)
   foreach (var l in logs.EnumerateArray()) {
    // Each log row is an array: [0] task object, [1] result link, [2] creation time, [3] state,
    // [4] server id, optionally [5] result size. Shorter rows are skipped.
    if (l.ValueKind != JsonValueKind.Array || l.GetArrayLength() < 5) continue;
    var log = l[0]; if (log.ValueKind != JsonValueKind.Object) continue;
    // Rows without an id or with an input that is not a credential-free HTTPS link are dropped.
    var fid = TextOf(l[4]); if (fid == "" || !TrySafe(Text(log, "input"), out var input)) continue;
    var resultText = TextOf(l[1]);
    // An unsafe result link is cleared while the row itself is kept.
    if (resultText != "" && !TrySafe(resultText, out _)) resultText = "";
    var style = Text(log, "style") == "art" ? "art" : "photo";
    // Scale is 2 raised to x2 clamped to 1..4: x2 3 gives 8, missing or 0 gives 2, 9 gives 16.
    // Noise is clamped to -1..3, any style but art becomes photo, and result size is kept only
    // when a link survived.
    tasks.Add(new() { Id = "server-" + fid, ServerId = fid, Name = Text(log, "file_name"), Source = input!.ToString(), Width = Num(log, "file_width"), Height = Num(log, "file_height"), Bytes = Num(log, "files_size"), Parameters = new(1 << Math.Clamp(Num(log, "x2"), 1, 4), style, Math.Clamp(Num(log, "noise"), -1, 3)), Created = TryDate(TextOf(l[2]), out var when) ? when : DateTimeOffset.Now, State = State(TextOf(l[3])), Local = false, InHome = false, RemoteResult = resultText == "" ? null : resultText, RemoteResultBytes = resultText == "" || l.GetArrayLength() <= 5 ? null : ResultBytes(l[5]) });
   }
  var hasNext = j.TryGetProperty("has_next", out var flag) && flag.ValueKind == JsonValueKind.True;
  var nextTime = hasNext ? Text(j, "next_cursor_time") : null;
  var nextId = hasNext ? Text(j, "next_cursor_fid") : null;
  // A page claiming more results but lacking either cursor is treated as the last page.
  if (string.IsNullOrEmpty(nextTime) || string.IsNullOrEmpty(nextId)) { nextTime = nextId = null; }
  return new(account, tasks, nextTime, nextId);
 }
 /// <summary>
 /// Asks for an upload target on the retrying read path, so the secondary origin may sign it.
 /// </summary>
 public async Task<Signature> Sign(ImageTask t, string? storage = null) {
  // Keeps the task's display stem but takes the lowercased extension of the source file: a task
  // named cat.PNG whose source is photo.JPG sends cat.jpg.
  var f = new Dictionary<string, string> { ["filename"] = Path.GetFileNameWithoutExtension(t.Name) + Path.GetExtension(t.Source).ToLowerInvariant(), ["filetype"] = Mime(t.Source) };
  if (storage is not null) f["storage"] = storage;
  var j = await Request("api/sign_upload", f, true);
  // The upload and input links must both pass Safe or this throws; storage is handed back to
  // Submit unchecked.
  return new(Safe(Text(j, "url")), Safe(Text(j, "fileurl")), Text(j, "storage"));
 }
 /// <summary>
 /// JPEG-family extensions as judged by RasterConversion, then .webp; everything else is labelled
 /// PNG.
 /// </summary>
 static string Mime(string path) => RasterConversion.IsJpegExtension(Path.GetExtension(path)) ? "image/jpeg" : Path.GetExtension(path).Equals(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/png";
 public async Task Upload(string source, Signature signature) {
  // Re-checks the signed link; the returned Uri is discarded because only the exception matters.
  Safe(signature.Url.ToString());
  using var stream = File.OpenRead(source);
  using var content = new StreamContent(stream);
  content.Headers.ContentType = new(Mime(source));
  using var request = new HttpRequestMessage(HttpMethod.Put, signature.Url) { Content = content };
  // Sent on the anonymous client, so no cookies or service headers go to the storage target.
  using var response = await files.SendAsync(request);
  response.EnsureSuccessStatusCode();
 }
 /// <summary>
 /// Keeps only the server id; cachedPlanActive stays false.
 /// </summary>
 public async Task<string> Create(ImageTask t, Signature s, string? expectedUsername = null) => (await Submit(t, s, expectedUsername)).ServerId;
 public async Task<TaskSubmission> Submit(ImageTask t, Signature s, string? expectedUsername = null, bool cachedPlanActive = false) {
  t.Parameters.Validate();
  var conf = JsonSerializer.Serialize(new { x2 = t.Parameters.Passes, style = t.Parameters.Style, noise = t.Parameters.Noise, file_name = t.Name, files_size = t.Bytes, file_width = t.Width, file_height = t.Height, input = s.Input.ToString(), storage = s.Storage });
  // Scales above 4, that is 8 and 16, make the preflight require an active online plan.
  bool highScale = t.Parameters.Scale > 4;
  // The whole task description travels as one JSON string in the conf field, posted once to the
  // preflight's endpoint.
  var submitted = await Mutate("task", new() { ["conf"] = conf }, true, expectedUsername, highScale);
  var j = submitted.Result;
  var onlinePlanActive = submitted.OnlinePlanActive;
  // The server id comes back in info; its absence is an error even when the status was ok.
  var fid = Text(j, "info"); if (fid == "") throw new IOException("任务响应缺少编号，请核对网页记录");
  // ?? binds tighter than ?:, so a known plan state from the preflight decides, and only an
  // unknown one falls back to highScale or cachedPlanActive; true gives 5, false 1.
  var divisor = onlinePlanActive ?? (highScale || cachedPlanActive) ? 5 : 1;
  // The divisor uses integer division. A "time" of 600 gives 1 + 120 = 121 minutes with a divisor of 5,
  // or 601 with 1. NumberStyles.None rejects signs and whitespace.
  var estimatedReadyAt = int.TryParse(Text(j, "time"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? DateTimeOffset.UtcNow.AddMinutes(1 + seconds / divisor) : (DateTimeOffset?)null;
  return new(fid, estimatedReadyAt);
 }
 /// <summary>
 /// Read path with refresh=1. The map holds only ids with a recognized state, so a missing id means
 /// no reliable news.
 /// </summary>
 public async Task<Dictionary<string, RemoteState>> Poll(string[] ids) {
  var j = await Request("free", new() { ["fids"] = JsonSerializer.Serialize(ids), ["refresh"] = "1" });
  var result = new Dictionary<string, RemoteState>();
  foreach (var p in j.EnumerateObject()) {
   // Each value is [state, link, optional size]; shorter or non-array values are skipped.
   if (p.Value.ValueKind != JsonValueKind.Array || p.Value.GetArrayLength() < 2) continue;
   var state = State(TextOf(p.Value[0]));
   // An unrecognized value is not proof of terminal service loss, complete
   // work, or permission to leave a server download state unchanged.
   if (state == TaskState.Uncertain) continue;
   string? link = null;
   if (state == TaskState.Complete) {
    // A completed entry without a safe HTTPS link is skipped rather than reported as complete.
    if (!TrySafe(TextOf(p.Value[1]), out var parsed)) continue;
    link = parsed!.ToString();
   }
   result[p.Name] = new(state, link, link is not null && p.Value.GetArrayLength() > 2 ? ResultBytes(p.Value[2]) : null);
  }
  return result;
 }
 /// <summary>
 /// Single-shot mutation sent as GET with the ids JSON-encoded in the query.
 /// </summary>
 public Task Retry(string[] ids, string? expectedUsername = null) => Request("retry", new() { ["fids"] = JsonSerializer.Serialize(ids) }, false, false, expectedUsername);
 public async Task<string> DeleteHistory(string[] ids, string? expectedUsername = null) {
  // The preflight chooses the origin; the DELETE is then sent once with the ids in the query
  // string.
  var endpoint = await SelectMutationEndpoint(expectedUsername);
  var j = await Send("free", endpoint, new() { ["fids"] = JsonSerializer.Serialize(ids) }, method: HttpMethod.Delete, allowNonJson: true);
  // An empty or non-JSON body counts as success; a non-ok status goes through ResponseFailure.
  var status = j.ValueKind == JsonValueKind.Undefined ? "" : Text(j, "status"); if (status != "" && status != "ok") throw await ResponseFailure(status, endpoint);
  // Returns the status for display, or the literal (empty) when none was given.
  return status == "" ? "(empty)" : status;
 }
 // Streams the bytes served by the result origin, following up to five redirects.
 public async Task Download(string url, string destination, CancellationToken cancellation = default) {
  var current = Safe(url);
  // Redirects are followed by hand because the handler does not; each Location resolves against
  // the current URL and is re-checked by Safe, which accepts any HTTPS host.
  for (var hop = 0; ; hop++) {
   using var request = new HttpRequestMessage(HttpMethod.Get, current);
   // Reading headers first lets the body stream into the file instead of being buffered whole.
   using var response = await downloads.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
   var status = (int)response.StatusCode;
   if (status is >= 300 and < 400) {
    // hop counts redirects already followed, so a sixth redirect response, seen at hop 5, throws.
    if (hop >= 5 || response.Headers.Location is null) throw new IOException("下载重定向过多或无效");
    current = Safe(new Uri(current, response.Headers.Location).ToString());
    continue;
   }
   response.EnsureSuccessStatusCode();
   // Other 2xx statuses such as 204 or 206 are rejected, so an empty or partial body is never
   // saved as the result.
   if (response.StatusCode != HttpStatusCode.OK) throw new IOException("结果已到期或下载失败：HTTP " + status);
   // A file already at the destination makes CreateNew throw before the try, so it is never deleted.
   var stream = new FileStream(destination, FileMode.CreateNew);
   try {
    await using (stream) await response.Content.CopyToAsync(stream, cancellation);
   } catch {
    // Removes the partial file after a failed or cancelled copy, then rethrows.
    if (File.Exists(destination)) File.Delete(destination);
    throw;
   }
   break;
  }
 }
 /// <summary>
 /// Single-shot path; the email travels in the username field.
 /// </summary>
 public Task ResetPassword(string email) => Request("reset", new() { ["username"] = email }, true, false);
 public Task Password(string value, string? expectedUsername = null) => Request("user", new() { ["new"] = value }, true, false, expectedUsername);
 /// <summary>
 /// Both overloads post a new password to the user path on the single-shot path; this one also
 /// sends the current password.
 /// </summary>
 public Task Password(string value, string current, string? expectedUsername = null) => Request("user", new() { ["new"] = value, ["old_password"] = current }, true, false, expectedUsername);
 /// <summary>
 /// Account deletion; with expectedUsername set, the preflight stops it if another account is
 /// signed in.
 /// </summary>
 public Task Delete(string? expectedUsername = null) => Request("user", new() { ["delete"] = "1" }, true, false, expectedUsername);
 public async Task Region(bool us, string? expectedUsername = null) {
  // The account API toggles the stored preference. Treat equality as success
  // only after the response, and toggle once more when it does not match.
  if ((await Request("user", new() { ["oss_us"] = "1" }, true, false, expectedUsername)).GetProperty("info").GetBoolean() == us) return;
  if ((await Request("user", new() { ["oss_us"] = "1" }, true, false, expectedUsername)).GetProperty("info").GetBoolean() != us) throw new IOException("区域切换失败");
 }
 /// <summary>
 /// Returns the service catalog as raw JSON text for caching.
 /// Reads the same endpoint PriceCatalog uses, but returns raw text
 /// rather than a structured PriceCatalog.
 /// </summary>
 public async Task<string> PriceCatalogJSON() {
  // Returns the body without CheckedResponse, so a non-ok status is cached as text rather than
  // thrown.
  var (_, result) = await SafeRequest("conf");
  return result.GetRawText();
 }
 public async Task<Brivizo.PriceCatalog> PriceCatalog() {
  var (_, result) = await SafeRequest("conf");
  // No status check happens here; shape handling is left to PriceCatalog.Parse.
  return Brivizo.PriceCatalog.Parse(result);
 }
 static void ValidateGoods(string goods) {
  // Only these three plan codes may be sent.
  if (goods is not ("basic" or "std" or "pro")) throw new InvalidDataException("套餐无效");
 }
 public async Task<PaymentQRCode> CreateQRCode(string goods, PaymentMethod method, string username, CancellationToken cancellation = default) {
  ValidateGoods(goods);
  if (method is not (PaymentMethod.Wechat or PaymentMethod.Alipay)) throw new InvalidDataException("支付方式无效");
  // Preflight with the caller's username; cancellation is checked again before the order request.
  var endpoint = await SelectMutationEndpoint(username, cancellation);
  cancellation.ThrowIfCancellationRequested();
  // The two QR methods use different paths and field names; the second sends the username
  // explicitly.
  var fields = method == PaymentMethod.Wechat ? new Dictionary<string, string> { ["goods"] = goods } : new Dictionary<string, string> { ["a"] = "1", ["g"] = goods, ["u"] = username };
  // Sent once as GET, with fields in the query, to the preflight's endpoint.
  var result = await Send(method == PaymentMethod.Wechat ? "xorpay_order" : "bill", endpoint, fields, cancellation: cancellation);
  // Needs both status ok and a non-empty qr_url; anything else is reported as incomplete.
  if (Text(result, "status") != "ok" || Text(result, "qr_url") == "") throw new IOException("创建支付二维码未完成，请核对购买记录");
  // qr must pass Safe; the expiry is set five minutes after this local moment.
  return new(Safe(Text(result, "qr")), Text(result, "qr_url"), DateTimeOffset.Now.AddMinutes(5));
 }
 /// <summary>
 /// Builds a payment link on the preflight's endpoint; no order request is sent here.
 /// </summary>
 public async Task<Uri> PaymentEntry(string goods, PaymentMethod method, string expectedUsername, CancellationToken cancellation = default) {
  ValidateGoods(goods);
  if (method is not (PaymentMethod.Stripe or PaymentMethod.Payssion or PaymentMethod.Yoomoney)) throw new InvalidDataException("支付方式无效");
  var endpoint = await SelectMutationEndpoint(expectedUsername, cancellation);
  cancellation.ThrowIfCancellationRequested();
  // Payssion and Yoomoney share one action; Yoomoney adds pm_id=yamoney to the query.
  var action = method == PaymentMethod.Stripe ? "stripe_order" : "payssion_order";
  // goods is already one of three plain codes, so escaping leaves it unchanged.
  var query = "?goods=" + Uri.EscapeDataString(goods) + (method == PaymentMethod.Yoomoney ? "&pm_id=yamoney" : "");
  return new(endpoint, action + query);
 }
 /// <summary>
 /// Live trusted cookies for a browser: flagged or past-expiry cookies are excluded, MinValue
 /// counts as a session cookie, and the domain loses its leading dot.
 /// </summary>
 public List<SavedCookie> BrowserCookies() => Cookies.GetAllCookies().Where(c => TrustedHosts.Contains(c.Domain.TrimStart('.')) && !c.Expired && (c.Expires == DateTime.MinValue || c.Expires > DateTime.Now)).Select(c => new SavedCookie(c.Name, c.Value, c.Domain.TrimStart('.'), c.Path, c.Expires, true)).ToList();
 /// <summary>
 /// Disposing files also disposes an injected anonymous handler, which downloads leaves alone.
 /// </summary>
 public void Dispose() { auth.Dispose(); downloads.Dispose(); files.Dispose(); }
}
