// Stands in for the upscaler's cloud service (https://brivizo.com/ and https://brivizo.jpghd.com/) as src/API.cs,
// src/UpdateChecker.cs and src/EngineInstaller.cs call it. It keeps accounts, sessions, uploads, tasks and orders in
// memory and does the upscale itself (Magick.NET, 2^x2 times). Sign-in is plain (register, then the password is
// checked; no mail is sent); billing answers unpaid and never changes a plan. The URLs it hands out are https URLs on
// the host a request came to. Start: dotnet run --project stubs/CloudService --urls http://127.0.0.1:5080
using System.Text.Json;
using QRCoder;

namespace Brivizo.Stubs;

public static class CloudService
{
    const string SessionCookie = "brivizo_sid";
    static readonly string[] Goods = ["basic", "std", "pro"];

    public static void Main(string[] args) => Build(WebApplication.CreateBuilder(args)).Run();

    /// <summary>Adds the store and maps the endpoints; tests pass a builder that uses the in-memory test server.</summary>
    public static WebApplication Build(WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<CloudStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<CloudStore>();
        string? Who(HttpContext c) => store.UserOf(c.Request.Cookies[SessionCookie]);
        var noLogin = Status("no_login");

        app.MapGet("/user", (HttpContext c) => Who(c) is { } name && store.Profile(name, Origin(c), int.TryParse(c.Request.Query["page_size"], out var size) ? size : 100,
            c.Request.Query["cursor_time"].FirstOrDefault(), c.Request.Query["cursor_fid"].FirstOrDefault()) is { } profile ? Results.Json(profile) : noLogin);
        app.MapPost("/login", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var (status, sid) = store.Login(form["username"].ToString(), form["password"].ToString(), !form.ContainsKey("not_reg"));
            if (sid is not null) c.Response.Cookies.Append(SessionCookie, sid, new CookieOptions { HttpOnly = true, Path = "/" });
            return Status(status);
        });
        app.MapGet("/logout", (HttpContext c) => { store.Logout(c.Request.Cookies[SessionCookie]); c.Response.Cookies.Delete(SessionCookie); return Status("ok"); });
        app.MapPost("/reset", async Task<IResult> (HttpContext c) => Status(store.Reset((await c.Request.ReadFormAsync())["username"].ToString())));
        app.MapPost("/user", async (HttpContext c) =>
        {
            if (Who(c) is not { } name) return noLogin;
            var form = await c.Request.ReadFormAsync();
            if (form.ContainsKey("oss_us")) return Results.Json(new { status = "ok", info = store.ToggleRegion(name) });
            if (form.ContainsKey("delete")) { store.Delete(name); return Status("ok"); }
            if (form.ContainsKey("new")) return Status(store.ChangePassword(name, form["new"].ToString(), form.TryGetValue("old_password", out var old) ? old.ToString() : null));
            return Status("param_error");
        });
        app.MapGet("/conf", () => Results.Json(Catalog));

        app.MapPost("/api/sign_upload", async (HttpContext c) =>
        {
            if (Who(c) is not { } name) return noLogin;
            var form = await c.Request.ReadFormAsync();
            string type = form["filetype"].ToString(), file = form["filename"].ToString(), storage = form["storage"].ToString();
            if (type is not ("image/jpeg" or "image/webp" or "image/png")) return Status("type_error");
            if (storage is not ("" or "r2" or "oss_acc")) return Status("param_error");
            var (key, used) = store.Sign(name, type, storage == "" ? null : storage);
            return Results.Json(new { url = $"{Origin(c)}/upload/{key}", fileurl = $"{Origin(c)}/files/{key}/{Uri.EscapeDataString(file)}", storage = used });
        });
        app.MapPut("/upload/{key}", async (string key, HttpContext c) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            return store.Put(key, body.ToArray()) ? Results.Ok() : Results.NotFound();
        });
        app.MapGet("/files/{key}/{name}", (string key) => store.File(key) is { } file ? Results.Bytes(file.Data, file.Type) : Results.NotFound());
        app.MapPost("/task", async (HttpContext c) =>
        {
            if (Who(c) is not { } name) return noLogin;
            JsonElement conf;
            try { conf = JsonDocument.Parse((await c.Request.ReadFormAsync())["conf"].ToString()).RootElement; }
            catch (JsonException) { return Status("param_error"); }
            var (status, fid, time) = store.Submit(name, conf);
            return fid is null ? Status(status) : Results.Json(new { status, info = fid, time });
        });
        app.MapGet("/free", (HttpContext c) => Who(c) is not { } name ? noLogin
            : Fids(c) is { } fids ? Results.Json(store.Poll(name, fids, Origin(c))) : Status("param_error"));
        app.MapDelete("/free", (HttpContext c) =>
        {
            if (Who(c) is not { } name) return noLogin;
            if (Fids(c) is not { } fids) return Status("param_error");
            store.Remove(name, fids);
            return Status("ok");
        });
        app.MapGet("/retry", (HttpContext c) => Who(c) is not { } name ? noLogin : Fids(c) is { } fids ? Status(store.Retry(name, fids)) : Status("param_error"));
        app.MapGet("/result/{file}", (string file) => store.Result(file) is { } data ? Results.Bytes(data, "image/png") : Results.NotFound());

        // Billing: every order stays unpaid here.
        IResult Qr(HttpContext c, string goods, string method)
        {
            if (Who(c) is not { } name) return noLogin;
            if (!Goods.Contains(goods)) return Status("param_error");
            var oid = store.NewOrder(name, goods, method);
            return Results.Json(new { status = "ok", qr = $"{Origin(c)}/qr/{oid}.png", qr_url = $"{Origin(c)}/order/{oid}" });
        }
        IResult Entry(HttpContext c, string method)
        {
            if (Who(c) is not { } name) return noLogin;
            var goods = c.Request.Query["goods"].ToString();
            if (!Goods.Contains(goods)) return Status("param_error");
            return OrderPage(store.NewOrder(name, goods, method));
        }
        IResult OrderPage(string oid) => store.OrderState(oid) is not { } order ? Results.NotFound() : Results.Content(
            $"<!doctype html><meta charset=\"utf-8\"><title>Brivizo order</title><p>Order {oid}: plan {order.Goods}, {order.Method}.</p>"
            + (order.Paid is null ? "<p>This stand-in takes no payment: the order stays unpaid.</p>" : $"<p>Paid {order.Paid} (UTC+8).</p>"), "text/html");
        app.MapGet("/xorpay_order", (HttpContext c) => Qr(c, c.Request.Query["goods"].ToString(), "wechat"));
        app.MapGet("/bill", (HttpContext c) => Who(c) is { } name && c.Request.Query["u"] != name ? Status("param_error") : Qr(c, c.Request.Query["g"].ToString(), "alipay"));
        app.MapGet("/stripe_order", (HttpContext c) => Entry(c, "stripe"));
        app.MapGet("/payssion_order", (HttpContext c) => Entry(c, c.Request.Query["pm_id"] == "yamoney" ? "yoomoney" : "payssion"));
        app.MapGet("/order/{oid}", (string oid) => OrderPage(oid));
        app.MapGet("/qr/{file}", (string file, HttpContext c) => store.OrderState(Path.GetFileNameWithoutExtension(file)) is null ? Results.NotFound()
            : Results.Bytes(PngByteQRCodeHelper.GetQRCode($"{Origin(c)}/order/{Path.GetFileNameWithoutExtension(file)}", QRCodeGenerator.ECCLevel.M, 8), "image/png"));

        // The newest release is a setting (Update:Version, Update:Build); the download URLs are not served here.
        app.MapGet("/update", (HttpContext c) =>
        {
            string platform = c.Request.Query["platform"].ToString(), version = app.Configuration["Update:Version"] ?? "0.2";
            var build = app.Configuration.GetValue("Update:Build", 7);
            return Results.Json(new { key = $"{platform}-{build}", version, build, downloads = new[] { $"{Origin(c)}/download/brivizo-{version}-{platform}.exe" } });
        });
        // The offline engine package, from stubs/Engine beside this project.
        app.MapGet("/engine/{file}", (string file) =>
        {
            var path = Path.Combine(app.Environment.ContentRootPath, "..", "Engine", file);
            return file == Path.GetFileName(file) && System.IO.File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/octet-stream") : Results.NotFound();
        });
        return app;
    }

    static string Origin(HttpContext c) => "https://" + c.Request.Host;
    static IResult Status(string code) => Results.Json(new { status = code });

    static string[]? Fids(HttpContext c)
    {
        try { return JsonSerializer.Deserialize<string[]>(c.Request.Query["fids"].ToString()); }
        catch (JsonException) { return null; }
    }

    /// <summary>The plan comparison in the shape PriceCatalog.Parse reads: free, basic, std, pro.</summary>
    static readonly object Catalog = new
    {
        lng_dict = new
        {
            price_compare = new
            {
                zh = Block(["时长", "每月放大数量", "放大速度", "服务器", "最大上传大小", "最高放大倍数", "离线任务", "同时放大多张图片", "批量放大"],
                    ["免费版", "基础版 ¥ 29", "标准版 ¥ 59", "专业版 ¥ 99"], ["永久", "1 个月"], ["标准", "快速", "最快"], "共享", "独享"),
                en = Block(["Duration", "Images per month", "Speed", "Servers", "Max upload size", "Max scale", "Offline tasks", "Parallel images", "Batch upscale"],
                    ["Free", "Basic $ 4.99 USD", "Standard $ 9.99 USD", "Pro $ 14.99 USD"], ["Forever", "1 month"], ["Standard", "Fast", "Fastest"], "Shared", "Dedicated"),
            },
        },
    };

    static object Block(string[] features, string[] titles, string[] terms, string[] speeds, string shared, string dedicated) => new
    {
        features,
        plans = new object[][]
        {
            [terms[0], "10", speeds[0], shared, "5 MB", "4×", false, false, false],
            [terms[1], "200", speeds[1], dedicated, "20 MB", "16×", true, true, false],
            [terms[1], "500", speeds[1], dedicated, "50 MB", "16×", true, true, true],
            [terms[1], "1500", speeds[2], dedicated, "50 MB", "16×", true, true, true],
        }.Select((cells, i) => new { title = titles[i], cells }),
    };
}
