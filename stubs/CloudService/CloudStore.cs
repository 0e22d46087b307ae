// Part of the stand-in for the upscaler's cloud service (see Program.cs): its state, in memory only.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ImageMagick;

namespace Brivizo.Stubs;

/// <summary>
/// Accounts, sessions, uploaded files, tasks and orders. Every member takes the lock; the upscale
/// itself runs on the thread pool outside it.
/// </summary>
public sealed class CloudStore(IConfiguration settings)
{
    public const int FreeQuota = 10;
    /// <summary>The output pixels an upscale makes each second, which the estimate of a new task is worked out from.</summary>
    const long PixelsPerSecond = 4_000_000;
    static readonly Dictionary<string, int> Quotas = new() { ["basic"] = 200, ["std"] = 500, ["pro"] = 1500 };

    sealed class User { public string Name = "", Password = ""; public bool Us; public int Free = FreeQuota; public List<PlanRow> Plans = []; }
    sealed class PlanRow { public string Id = "", Goods = ""; public int Quota, Remain; public DateTime Start, End; }
    sealed class Upload { public string Owner = "", Type = ""; public byte[]? Data; }
    sealed class Job { public long Fid; public string Owner = "", Created = "", State = "new"; public JsonElement Log; public byte[] Input = []; public int Passes, Run; public long Pixels; public byte[]? Result; }
    sealed class Order { public string Oid = "", Owner = "", Goods = "", Method = ""; public DateTime? Paid; }

    readonly object gate = new();
    readonly Dictionary<string, User> users = [];
    readonly Dictionary<string, string> sessions = [];
    readonly Dictionary<string, Upload> uploads = [];
    readonly Dictionary<long, Job> jobs = [];
    readonly Dictionary<string, Order> orders = [];
    readonly int pageLimit = settings.GetValue("HistoryPageLimit", 100);
    long nextFid = 1000;

    static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
    /// <summary>The service's clock: UTC+8, "yyyy-MM-dd HH:mm:ss".</summary>
    static string Time(DateTime utc) => utc.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    static bool Active(User user) => user.Plans.Any(p => p.Start <= DateTime.UtcNow && DateTime.UtcNow < p.End);

    public string? UserOf(string? sid)
    {
        lock (gate) return sid is not null && sessions.TryGetValue(sid, out var name) && users.ContainsKey(name) ? name : null;
    }

    /// <summary>Signs in, or registers first when asked and the name is new. Returns a status and, on success, a session id.</summary>
    public (string Status, string? Sid) Login(string name, string password, bool register)
    {
        lock (gate)
        {
            if (name == "" || password == "") return ("param_error", null);
            if (!users.TryGetValue(name, out var user))
            {
                if (!register) return ("not_exist", null);
                users[name] = user = new User { Name = name, Password = password };
            }
            if (user.Password != password) return ("password_error", null);
            var sid = NewId();
            sessions[sid] = name;
            return ("ok", sid);
        }
    }

    public void Logout(string? sid) { lock (gate) if (sid is not null) sessions.Remove(sid); }

    /// <summary>Ends every session of an account, as when its sign-in lapses on the service.</summary>
    public void EndSessions(string name)
    {
        lock (gate) foreach (var sid in sessions.Where(s => s.Value == name).Select(s => s.Key).ToList()) sessions.Remove(sid);
    }

    /// <summary>A reset mail is not sent; the answer only says whether the account exists.</summary>
    public string Reset(string name) { lock (gate) return users.ContainsKey(name) ? "ok" : "not_exist"; }

    public string ChangePassword(string name, string value, string? old)
    {
        lock (gate)
        {
            var user = users[name];
            if (old is not null && old != user.Password) return "password_error";
            if (value == "") return "param_error";
            user.Password = value;
            return "ok";
        }
    }

    public void Delete(string name)
    {
        lock (gate)
        {
            users.Remove(name);
            foreach (var fid in jobs.Values.Where(j => j.Owner == name).Select(j => j.Fid).ToList()) jobs.Remove(fid);
            foreach (var key in uploads.Where(u => u.Value.Owner == name).Select(u => u.Key).ToList()) uploads.Remove(key);
        }
        EndSessions(name);
    }

    public bool ToggleRegion(string name) { lock (gate) return users[name].Us = !users[name].Us; }

    /// <summary>A new upload slot; storage defaults to the account's region (r2 for US, oss_acc otherwise).</summary>
    public (string Key, string Storage) Sign(string name, string type, string? storage)
    {
        lock (gate)
        {
            var key = NewId();
            uploads[key] = new Upload { Owner = name, Type = type };
            return (key, storage ?? (users[name].Us ? "r2" : "oss_acc"));
        }
    }

    public bool Put(string key, byte[] data) { lock (gate) return uploads.TryGetValue(key, out var upload) && (upload.Data = data) is not null; }

    public (byte[] Data, string Type)? File(string key)
    {
        lock (gate) return uploads.TryGetValue(key, out var upload) && upload.Data is not null ? (upload.Data, upload.Type) : null;
    }

    /// <summary>
    /// Creates a task from the client's conf JSON and starts its upscale. Returns a status, the fid and the seconds
    /// until it should be done: the output pixels of the tasks not yet finished and of this one, at PixelsPerSecond.
    /// </summary>
    public (string Status, string? Fid, long Seconds) Submit(string name, JsonElement conf)
    {
        int x2, noise; string style, input;
        try { (x2, noise, style, input) = (conf.GetProperty("x2").GetInt32(), conf.GetProperty("noise").GetInt32(), conf.GetProperty("style").GetString()!, conf.GetProperty("input").GetString()!); }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException) { return ("param_error", null, 0); }
        if (x2 is < 1 or > 4 || noise is < -1 or > 3 || style is not ("photo" or "art") || !Uri.TryCreate(input, UriKind.Absolute, out var url)) return ("param_error", null, 0);
        var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Job job;
        long ahead;
        lock (gate)
        {
            var user = users[name];
            if (segments is not ["files", var key, ..] || !uploads.TryGetValue(key, out var upload) || upload.Owner != name || upload.Data is null) return ("param_error", null, 0);
            // 8x and 16x need an active plan; 16x takes two credits.
            if (x2 > 2 && !Active(user)) return ("param_error", null, 0);
            var credits = x2 == 4 ? 2 : 1;
            var plan = user.Plans.FirstOrDefault(p => p.Start <= DateTime.UtcNow && DateTime.UtcNow < p.End && p.Remain >= credits);
            if (plan is not null) plan.Remain -= credits;
            else if (user.Free >= credits) user.Free -= credits;
            else return ("month_limit", null, 0);
            job = new Job { Fid = ++nextFid, Owner = name, Created = Time(DateTime.UtcNow), Log = conf.Clone(), Input = upload.Data, Passes = x2, Pixels = Pixels(upload.Data) << 2 * x2 };
            ahead = jobs.Values.Where(j => j.State is "new" or "process").Sum(j => j.Pixels);
            jobs[job.Fid] = job;
        }
        Start(job);
        return ("ok", job.Fid.ToString(CultureInfo.InvariantCulture), (ahead + job.Pixels + PixelsPerSecond - 1) / PixelsPerSecond);
    }

    /// <summary>The pixels of an uploaded image; none when it can't be read, as its upscale will then fail.</summary>
    static long Pixels(byte[] data)
    {
        try { var info = new MagickImageInfo(data); return (long)info.Width * info.Height; }
        catch (MagickException) { return 0; }
    }

    void Start(Job job)
    {
        var run = job.Run;
        _ = Task.Run(() =>
        {
            lock (gate) { if (job.Run != run || !jobs.ContainsKey(job.Fid)) return; job.State = "process"; }
            byte[]? result = null;
            try
            {
                using var image = new MagickImage(job.Input);
                image.Resize(new MagickGeometry(image.Width << job.Passes, image.Height << job.Passes) { IgnoreAspectRatio = true });
                image.Format = MagickFormat.Png;
                result = image.ToByteArray();
            }
            catch (MagickException) { }
            lock (gate) { if (job.Run != run) return; job.Result = result; job.State = result is null ? "error" : "success"; }
        });
    }

    string ResultUrl(Job job, string origin) => job.State == "success" ? $"{origin}/result/{job.Fid}-{job.Run}.png" : "";

    Job? Owned(string name, string fid) => long.TryParse(fid, out var id) && jobs.TryGetValue(id, out var job) && job.Owner == name ? job : null;

    /// <summary>[state, result URL, result bytes] of each of the account's tasks among the fids.</summary>
    public Dictionary<string, object?[]> Poll(string name, string[] fids, string origin)
    {
        lock (gate) return fids.Select(fid => (fid, job: Owned(name, fid))).Where(p => p.job is not null).DistinctBy(p => p.fid)
            .ToDictionary(p => p.fid, p => new object?[] { p.job!.State, ResultUrl(p.job, origin), p.job.Result?.Length });
    }

    /// <summary>Runs the listed tasks again from their stored input; any fid not the account's refuses them all.</summary>
    public string Retry(string name, string[] fids)
    {
        List<Job?> again;
        lock (gate)
        {
            again = fids.Select(fid => Owned(name, fid)).ToList();
            if (again.Count == 0 || again.Contains(null)) return "param_error";
            foreach (var job in again) { job!.Run++; job.State = "new"; job.Result = null; }
        }
        foreach (var job in again) Start(job!);
        return "ok";
    }

    public void Remove(string name, string[] fids) { lock (gate) foreach (var fid in fids) if (Owned(name, fid) is { } job) jobs.Remove(job.Fid); }

    public byte[]? Result(string file)
    {
        lock (gate) return jobs.Values.FirstOrDefault(j => j.State == "success" && file == $"{j.Fid}-{j.Run}.png")?.Result;
    }

    /// <summary>
    /// The account with its plans, paid orders and one page of history, newest first. The cursor is the
    /// (created, fid) of the last entry of the page before; the page size is capped by HistoryPageLimit.
    /// </summary>
    public object? Profile(string name, string origin, int size, string? cursorTime, string? cursorFid)
    {
        lock (gate)
        {
            if (!users.TryGetValue(name, out var user)) return null;
            var all = jobs.Values.Where(j => j.Owner == name).OrderByDescending(j => j.Created, StringComparer.Ordinal).ThenByDescending(j => j.Fid).ToList();
            if (cursorTime is not null && long.TryParse(cursorFid, out var after))
                all = all.Where(j => string.CompareOrdinal(j.Created, cursorTime) < 0 || j.Created == cursorTime && j.Fid < after).ToList();
            var page = all.Take(Math.Clamp(size, 1, pageLimit)).ToList();
            var more = all.Count > page.Count;
            var now = DateTime.UtcNow;
            return new Dictionary<string, object?>
            {
                ["user"] = new
                {
                    username = user.Name,
                    total = FreeQuota + user.Plans.Sum(p => p.Quota),
                    remain = user.Free + user.Plans.Where(p => p.Start <= now && now < p.End).Sum(p => p.Remain),
                    is_expire = !Active(user),
                    plans = user.Plans.Select(p => new { id = p.Id, goods = p.Goods, monthly_quota = p.Quota, current_remain = p.Remain, start_date = Time(p.Start), end_date = Time(p.End), next_reset_time = Time(p.End) }),
                },
                ["orders"] = orders.Values.Where(o => o.Owner == name && o.Paid is not null).Select(o => new { oid = o.Oid, goods = o.Goods, pay_time = Time(o.Paid!.Value), receipt_url = "order/" + o.Oid }),
                ["logs"] = page.Select(j => new object?[] { j.Log, ResultUrl(j, origin), j.Created, j.State, j.Fid.ToString(CultureInfo.InvariantCulture), j.Result?.Length }),
                ["has_next"] = more,
                ["next_cursor_time"] = more ? page[^1].Created : null,
                ["next_cursor_fid"] = more ? page[^1].Fid.ToString(CultureInfo.InvariantCulture) : null,
            };
        }
    }

    /// <summary>An unpaid order; nothing here ever pays it.</summary>
    public string NewOrder(string name, string goods, string method)
    {
        lock (gate)
        {
            var order = new Order { Oid = NewId(), Owner = name, Goods = goods, Method = method };
            orders[order.Oid] = order;
            return order.Oid;
        }
    }

    /// <summary>What the order page shows: its plan, method and whether it was paid; null for no such order.</summary>
    public (string Goods, string Method, string? Paid)? OrderState(string oid)
    {
        lock (gate) return orders.TryGetValue(oid, out var order) ? (order.Goods, order.Method, order.Paid is { } paid ? Time(paid) : null) : null;
    }

    /// <summary>
    /// Marks the account's newest unpaid order paid and grants its plan for 30 days. Only a test's own call
    /// reaches this: no endpoint pays anything. Returns the order id, or null when none was open.
    /// </summary>
    public string? MarkPaid(string name)
    {
        lock (gate)
        {
            var order = orders.Values.LastOrDefault(o => o.Owner == name && o.Paid is null);
            if (order is null || !users.TryGetValue(name, out var user)) return null;
            order.Paid = DateTime.UtcNow;
            user.Plans.Add(new PlanRow { Id = "p" + order.Oid, Goods = order.Goods, Quota = Quotas[order.Goods], Remain = Quotas[order.Goods], Start = order.Paid.Value, End = order.Paid.Value.AddDays(30) });
            return order.Oid;
        }
    }
}
