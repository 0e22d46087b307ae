/*
 * Runs the app's API client against CloudService.Build hosted on the ASP.NET Core TestServer, so
 * every request goes through an in-memory handler and not a socket. InitializeAsync starts the
 * app, then fetches the CloudStore singleton and the first client. Picture, Send, Finished and
 * History build, submit, wait for and page through tasks. Tests call the store directly only where
 * HTTP offers no way, as in marking an order paid or ending sessions.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Brivizo.Stubs;
using ImageMagick;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Brivizo.Tests;

/// <summary>
/// The online jobs through API and the classes MainWindow joins to it, against the cloud stand-in hosted in
/// memory (a fresh one per test). Its history pages hold two entries, so paging shows with three tasks.
/// </summary>
public sealed class CloudTests : IAsyncLifetime
{
    const string User = "ann@example.com", Password = "first-secret";
    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so two folders up from
    /// tests/Brivizo.Tests is the repository root that holds stubs/CloudService and
    /// src/engine.json.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Here(), "..", ".."));
    /// <summary>
    /// Each test instance gets its own temporary folder for pictures, downloads and the library,
    /// and DisposeAsync deletes it with everything in it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("brivizo-cloud-").FullName;
    /// <summary>
    /// These are set in InitializeAsync, which is why they start as null!.
    /// </summary>
    WebApplication app = null!;
    CloudStore store = null!;
    API api = null!;

    static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = Path.Combine(Root, "stubs", "CloudService") });
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        builder.Configuration["HistoryPageLimit"] = "2";
        app = CloudService.Build(builder);
        await app.StartAsync();
        store = app.Services.GetRequiredService<CloudStore>();
        api = Client();
    }

    public async Task DisposeAsync()
    {
        api.Dispose();
        await app.DisposeAsync();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Each API gets a fresh handler from the test server, passed for both constructor parameters.
    /// A second client made this way holds its own sign-in apart from api.
    /// </summary>
    API Client() { var handler = app.GetTestServer().CreateHandler(); return new API(handler, handler); }

    /// <summary>A 6×4 PNG on disk and its queue task, as the import makes them.</summary>
    ImageTask Picture(int scale = 2)
    {
        var path = Path.Combine(folder, Guid.NewGuid() + ".png");
        using (var image = new MagickImage(MagickColors.OrangeRed, 6, 4)) image.Write(path, MagickFormat.Png);
        // Bytes is the written file's real length, and Local false makes this an online task. The
        // Parameters are the scale, the "photo" style and noise 0.
        return new ImageTask { Name = "cat.png", Source = path, Width = 6, Height = 4, Bytes = new FileInfo(path).Length, Local = false, Parameters = new(scale, "photo", 0) };
    }

    /// <summary>What ProcessQueuedTask does for an online task: sign, upload, submit, and keep the id and estimate.</summary>
    async Task<string> Send(ImageTask task)
    {
        var signature = await api.Sign(task);
        await api.Upload(task.Source, signature);
        (task.ServerId, task.EstimatedReadyAt) = await api.Submit(task, signature, User);
        return task.ServerId;
    }

    async Task<RemoteState> Finished(string id)
    {
        // 400 polls 50 ms apart give about 20 seconds. A missing id or any state but Complete or
        // Failed keeps the loop going, and running out throws TimeoutException with the id.
        for (var wait = 0; wait < 400; wait++)
        {
            if ((await api.Poll([id])).TryGetValue(id, out var state) && state.State is TaskState.Complete or TaskState.Failed) return state;
            await Task.Delay(50);
        }
        throw new TimeoutException(id);
    }

    /// <summary>Every history page, as Sync walks them.</summary>
    async Task<(Account Account, List<ImageTask> Tasks, int Pages)> History()
    {
        var tasks = new List<ImageTask>();
        Profile profile;
        string? time = null, id = null;
        var pages = 0;
        // The first call passes null cursors, and each later one passes the previous page's
        // NextTime and NextId. A null NextTime ends the walk, so three tasks at two per page take
        // two calls. The account returned is the one from the last page.
        do { profile = await api.Profile(time, id); tasks.AddRange(profile.Tasks); (time, id) = (profile.NextTime, profile.NextId); pages++; } while (time is not null);
        return (profile.Account, tasks, pages);
    }

    [Fact]
    public async Task RegisterThenSignInAndReadTheProfile()
    {
        await api.Login(User, Password, register: true);
        using var other = Client();
        await other.Login(User, Password);
        var profile = await other.Profile();
        Assert.Equal(User, profile.Account.Username);
        Assert.Equal((CloudStore.FreeQuota, CloudStore.FreeQuota), (profile.Account.Total, profile.Account.Remain));
        Assert.False(profile.Account.OnlinePlanActive);
        Assert.Empty(profile.Account.Plans);
        Assert.Empty(profile.Tasks);
        Assert.Null(profile.NextTime);
    }

    [Fact]
    public async Task SignInRefusesAWrongPasswordAndAnUnknownUser()
    {
        await api.Login(User, Password, register: true);
        using var other = Client();
        // Assert.ThrowsAsync matches the exact type, so both refusals arrive as plain IOException
        // carrying the WebCopy text for the status code.
        var wrong = await Assert.ThrowsAsync<IOException>(() => other.Login(User, "not-it"));
        Assert.Equal(WebCopy.Get("password_error"), wrong.Message);
        var unknown = await Assert.ThrowsAsync<IOException>(() => other.Login("nobody@example.com", Password));
        Assert.Equal(WebCopy.Get("not_exist"), unknown.Message);
        Assert.IsNotType<APIRejection>(unknown);
    }

    [Fact]
    public async Task AnOnlineUpscaleComesBackScaled()
    {
        await api.Login(User, Password, register: true);
        // Scale 4 on the 6×4 picture must give 24×16, and this single submission leaves FreeQuota
        // minus one.
        var task = Picture(4);
        var id = await Send(task);
        Assert.True(task.EstimatedReadyAt > DateTimeOffset.UtcNow);
        var done = await Finished(id);
        Assert.Equal(TaskState.Complete, done.State);
        var result = Path.Combine(folder, "result.png");
        await api.Download(done.Output!, result);
        // The ResultBytes the poll reports must equal the size of the file Download wrote.
        Assert.Equal(new FileInfo(result).Length, done.ResultBytes);
        using var image = new MagickImage(result);
        Assert.Equal((24u, 16u), (image.Width, image.Height));
        Assert.Equal(CloudStore.FreeQuota - 1, (await api.Profile()).Account.Remain);
    }

    [Fact]
    public async Task HistoryPagesDeleteAndRetryMergeIntoTheLibrary()
    {
        await api.Login(User, Password, register: true);
        var ids = new List<string>();
        // Three tasks at two per page make two history pages. They come back newest first, hence
        // the reversed ids.
        for (var i = 0; i < 3; i++) ids.Add(await Send(Picture()));
        foreach (var id in ids) await Finished(id);
        var library = Library.Open(folder, User);
        var shown = new RemoteHistorySnapshot();

        var (_, tasks, pages) = await History();
        Assert.Equal(2, pages);
        Assert.Equal(ids.AsEnumerable().Reverse(), tasks.Select(t => t.ServerId));
        Assert.True(library.Merge(tasks));
        shown.Replace(tasks.Select(t => t.ServerId!));
        // Every record the snapshot yields comes back Complete, at Picture's default scale 2, as
        // an online task.
        Assert.All(shown.Records(library), t => Assert.Equal((TaskState.Complete, 2, false), (t.State, t.Parameters.Scale, t.Local)));
        // This is the remote result before the retry; it is compared below to show that the retry
        // gave ids[1] a new result URL.
        var before = library.Tasks.Single(t => t.ServerId == ids[1]).RemoteResult;

        // After ids[0] is deleted, two tasks remain and fit on one page. Replace returns true
        // because the shown set changed.
        Assert.Equal("ok", await api.DeleteHistory([ids[0]], User));
        await api.Retry([ids[1]], User);
        Assert.Equal(TaskState.Complete, (await Finished(ids[1])).State);
        (_, tasks, pages) = await History();
        Assert.Equal(1, pages);
        Assert.True(library.Merge(tasks));
        Assert.True(shown.Replace(tasks.Select(t => t.ServerId!)));
        // Records yields library tasks only for ids in the snapshot, so the deleted ids[0] no
        // longer appears.
        Assert.Equal([ids[1], ids[2]], shown.Records(library).Select(t => t.ServerId).Order());
        var again = library.Tasks.Single(t => t.ServerId == ids[1]);
        Assert.NotEqual(before, again.RemoteResult);
        await api.Download(again.RemoteResult!, Path.Combine(folder, "again.png"));
        // A retry of a task that is gone is refused.
        Assert.Equal("param_error", (await Assert.ThrowsAsync<APIRejection>(() => api.Retry([ids[0]], User))).Code);
    }

    [Fact]
    public async Task PasswordChangeAndReset()
    {
        await api.Login(User, Password, register: true);
        // Password takes the new password, then the old one and the username. After it, the first
        // password fails on a fresh client.
        await api.Password("second-secret", Password, User);
        using var other = Client();
        await Assert.ThrowsAsync<IOException>(() => other.Login(User, Password));
        await other.Login(User, "second-secret");

        using var signedOut = Client();
        // A reset needs no session: a signed-out client asks for it, and the test only requires
        // that no exception is thrown.
        await signedOut.ResetPassword(User);
    }

    [Fact]
    public async Task DeletingTheAccountRemovesIt()
    {
        await api.Login(User, Password, register: true);
        await Send(Picture());
        await api.Delete(User);
        var cleared = false;
        // SignOut with api.Logout still reaches the clearing callback after the account was
        // deleted, and it leaves the client with no cookies.
        await SessionGate.SignOut(api.Logout, () => cleared = true);
        Assert.True(cleared);
        Assert.Empty(api.BrowserCookies());
        var gone = await Assert.ThrowsAsync<IOException>(() => api.Login(User, Password));
        Assert.Equal(WebCopy.Get("not_exist"), gone.Message);
    }

    [Fact]
    public async Task TheRegionToggleSettlesOnTheAskedRegion()
    {
        await api.Login(User, Password, register: true);
        var task = Picture();
        // A new account signs uploads to oss_acc, and Region(true) switches it to r2.
        Assert.Equal("oss_acc", (await api.Sign(task)).Storage);
        await api.Region(true, User);
        Assert.Equal("r2", (await api.Sign(task)).Storage);
        // Asking for the region already set toggles twice and lands on it again.
        await api.Region(true, User);
        Assert.Equal("r2", (await api.Sign(task)).Storage);
        await api.Region(false, User);
        Assert.Equal("oss_acc", (await api.Sign(task)).Storage);
    }

    [Fact]
    public async Task ThePriceCatalogParses()
    {
        // The catalog comes from /conf, where prices appear only inside the plan titles. "基础版 ¥
        // 29" in zh and "Basic $ 4.99 USD" in en give basic's (29, 4.99), although Parse is asked
        // for en.
        using var document = JsonDocument.Parse(await api.PriceCatalogJSON());
        var catalog = PriceCatalog.Parse(document.RootElement, "en");
        Assert.Equal(["basic", "std", "pro"], catalog.Plans.Select(p => p.Goods));
        Assert.Equal([(29m, 4.99m), (59m, 9.99m), (99m, 14.99m)], catalog.Plans.Select(p => (p.Cny, p.Usd)));
        Assert.Equal("Pro $ 14.99 USD", catalog.Plans[2].Title);
        // Plans keep catalog order, while Columns put free first and then the paid plans from pro
        // down to basic. The free column's seventh cell, Offline tasks, is false in the catalog
        // and parses as PriceCell(null, false).
        Assert.Equal(["free", "pro", "std", "basic"], catalog.Columns.Select(c => c.Goods));
        Assert.Equal("Duration", catalog.Labels[0]);
        Assert.Equal(new PriceCell(null, false), catalog.Columns[0].Cells[6]);
    }

    [Fact]
    public async Task EachPaymentMethodGetsItsQRCodeOrOrderEntry()
    {
        await api.Login(User, Password, register: true);
        // For both QR methods the expiry lies four to five minutes ahead, measured after the call
        // returns.
        foreach (var method in new[] { PaymentMethod.Wechat, PaymentMethod.Alipay })
            Assert.InRange((await api.CreateQRCode("basic", method, User)).Expires - DateTimeOffset.Now, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        // The entry opens on the origin that checked the account.
        foreach (var (method, entry) in new[] { (PaymentMethod.Stripe, "stripe_order?goods=pro"), (PaymentMethod.Payssion, "payssion_order?goods=pro"), (PaymentMethod.Yoomoney, "payssion_order?goods=pro&pm_id=yamoney") })
            Assert.Equal("https://brivizo.com/" + entry, (await api.PaymentEntry("pro", method, User)).ToString());
    }

    [Fact]
    public async Task Scale8WithoutAnOnlinePlanIsRefusedBeforeAnyTaskIsSent()
    {
        await api.Login(User, Password, register: true);
        var task = Picture(8);
        // Send fails as a whole, and the empty task list afterwards shows that no submission
        // reached the store.
        var refused = await Assert.ThrowsAsync<MutationPreflightFailure>(() => Send(task));
        Assert.Equal("online_plan_required", Assert.IsType<APIRejection>(refused.InnerException).Code);
        Assert.Empty((await api.Profile()).Tasks);

        // Once the test itself marks an order paid, the plan is active and the same task goes through.
        await api.CreateQRCode("basic", PaymentMethod.Wechat, User);
        Assert.NotNull(store.MarkPaid(User));
        Assert.NotEmpty(await Send(task));
    }

    [Fact]
    public async Task ANoLoginAnswerInvalidatesTheSession()
    {
        await api.Login(User, Password, register: true);
        // Ending the sessions in the store makes the client's cookie stale, so the next profile
        // read is answered no_login.
        store.EndSessions(User);
        var rejected = await Assert.ThrowsAsync<APIRejection>(() => api.Profile());
        Assert.Equal(("no_login", true), (rejected.Code, rejected.InvalidatesSession));
        // A mutation is stopped by its preflight; HandleExpiredSession unwraps the same rejection.
        var preflight = await Assert.ThrowsAsync<MutationPreflightFailure>(() => api.Retry(["1"], User));
        Assert.True(Assert.IsType<APIRejection>(preflight.InnerException).InvalidatesSession);
    }

    [Fact]
    public async Task TheUpdateCheckFindsTheNewerBuildOnly()
    {
        var handler = app.GetTestServer().CreateHandler();
        // The expected version 0.3 and build 8 are not the route's defaults of 0.2 and 7, so they
        // come from the app's configuration. Current build 7 finds the update, and build 8 finds
        // nothing.
        var info = await UpdateChecker.FindAsync("windows", 7, CancellationToken.None, handler);
        Assert.NotNull(info);
        Assert.Equal(("windows-8", "0.3", 8), (info.Key, info.Version, info.Build));
        Assert.Null(await UpdateChecker.FindAsync("windows", 8, CancellationToken.None, handler));
    }

    [Fact]
    public async Task TheEngineMirrorServesThePackageOfEngineJson()
    {
        // The first mirror joined with the manifest's file name is fetched through the test
        // server. The bytes must match the manifest's size and its lowercase hex SHA-256.
        var manifest = JsonSerializer.Deserialize<EngineManifest>(File.ReadAllText(Path.Combine(Root, "src", "engine.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        using var client = new HttpClient(app.GetTestServer().CreateHandler());
        var bytes = await client.GetByteArrayAsync(new Uri(new Uri(manifest.Mirrors[0]), manifest.File));
        Assert.Equal(manifest.Size, bytes.Length);
        Assert.Equal(manifest.Sha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        using var missing = await client.GetAsync(new Uri(new Uri(manifest.Mirrors[0]), "absent.zip"));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
    }
}
