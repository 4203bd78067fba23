// 程序服务端的替身（stand-in）：只实现 ApiClient 和 MainForm 调用的接口，账号、会话、额度和通知都存在内存里。
// 启动时生成自签名证书，第一行输出 "pin <SHA-256>"，交给程序的 CLOUD_PIN_SHA256。
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

// 设置：命令行 --name value，或环境变量 STANDIN_NAME
string Setting(string name, string fallback)
{
    int i = Array.IndexOf(args, "--" + name);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    return Environment.GetEnvironmentVariable("STANDIN_" + name.ToUpperInvariant().Replace('-', '_')) ?? fallback;
}
var port = int.Parse(Setting("port", "29913"));
var minVersion = Version.Parse(Setting("min-version", "7.0.0"));
var latestVersion = Setting("latest-version", "7.2.0");
var forceUpdate = bool.Parse(Setting("force-update", "false"));
var pollInterval = int.Parse(Setting("poll-interval", "30000"));
var quota = int.Parse(Setting("quota", "50"));

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(san.Build());
using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

var users = new ConcurrentDictionary<string, User>();
var sessions = new ConcurrentDictionary<string, User>();

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
var app = builder.Build();

User? SessionUser(HttpContext ctx) =>
    ctx.Request.Cookies.TryGetValue("sid", out var sid) && sid != null && sessions.TryGetValue(sid, out var u) ? u : null;

string Text(JsonNode? body, string name) => body?[name]?.GetValueKind() == JsonValueKind.String ? body[name]!.GetValue<string>() : "";

app.MapGet("/api/client/config", () => Results.Json(new
{
    poll_interval = pollInterval,
    latest_version = latestVersion,
    download_url = $"https://127.0.0.1:{port}/download",
    force_update = forceUpdate,
}));

app.MapGet("/api/client/check", (HttpContext ctx) =>
{
    var version = Version.TryParse(ctx.Request.Headers["X-Client-Version"].ToString(), out var v) ? v : new Version(0, 0);
    var (status, message) = version < minVersion ? ("blocked", $"版本 {version} 已停止支持")
        : version < Version.Parse(latestVersion) ? ("deprecated", $"请更新到 {latestVersion}")
        : ("ok", "");
    return Results.Json(new { status, message, latest_version = latestVersion });
});

app.MapPost("/api/auth/register", async (HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    string phone = Text(body, "phone"), name = Text(body, "username"), password = Text(body, "password");
    string? error = phone.Length == 0 || name.Length == 0 || password.Length == 0 ? "手机号、用户名和密码都要填"
        : password != Text(body, "confirm") ? "两次密码不一致"
        : users.Values.Any(u => u.Phone == phone) ? "该手机号已注册"
        : !users.TryAdd(name, new User(name, phone, password, quota)) ? "用户名已被占用"
        : null;
    return error == null ? Results.Json(new { ok = true }) : Results.Json(new { ok = false, error }, statusCode: 400);
});

app.MapPost("/api/auth/login", async (HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    if (!users.TryGetValue(Text(body, "username"), out var user) || user.Password != Text(body, "password"))
        return Results.Json(new { ok = false, error = "用户名或密码错误" }, statusCode: 401);
    var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    sessions[sid] = user;
    ctx.Response.Cookies.Append("sid", sid, new CookieOptions { HttpOnly = true, Secure = true, Path = "/" });
    return Results.Json(new { ok = true });
});

app.MapGet("/api/auth/status", (HttpContext ctx) =>
    SessionUser(ctx) is { } user ? Results.Json(new { username = user.Name }) : Results.Json(new { error = "未登录" }, statusCode: 401));

app.MapGet("/api/usage", (HttpContext ctx) =>
    SessionUser(ctx) is { } user ? Results.Json(new { remaining = user.Remaining, total = quota }) : Results.Json(new { error = "未登录" }, statusCode: 401));

app.MapGet("/api/notifications", (HttpContext ctx) =>
    SessionUser(ctx) is { } user ? Results.Json(user.Notifications) : Results.Json(new { error = "未登录" }, statusCode: 401));

app.MapPost("/api/chat/stream", async (HttpContext ctx) =>
{
    var user = SessionUser(ctx);
    if (user == null) { ctx.Response.StatusCode = 401; await ctx.Response.WriteAsync("未登录"); return; }
    if (Interlocked.Decrement(ref user.Remaining) < 0)
    {
        Interlocked.Increment(ref user.Remaining);
        ctx.Response.StatusCode = 402;
        await ctx.Response.WriteAsync("额度已用完");
        return;
    }
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    var last = body?["messages"]?.AsArray().LastOrDefault(m => Text(m, "Role") == "user");
    var flags = new[] { "thinking", "taskMode", "useWeb" }.Where(f => body?[f]?.GetValueKind() == JsonValueKind.True).ToList();
    var reply = $"第 {quota - user.Remaining} 次回答。你说：{Text(last, "Content")}\n模式：{(flags.Count > 0 ? string.Join(", ", flags) : "普通")}";

    ctx.Response.ContentType = "text/event-stream";
    for (int i = 0; i < reply.Length; i += 8)
    {
        var delta = JsonSerializer.Serialize(new { delta = reply.Substring(i, Math.Min(8, reply.Length - i)) });
        await ctx.Response.WriteAsync($"data: {delta}\n\n");
        await ctx.Response.Body.FlushAsync();
        await Task.Delay(40);
    }
    await ctx.Response.WriteAsync("data: [DONE]\n\n");
});

await app.StartAsync();
Console.WriteLine("pin " + Convert.ToHexString(SHA256.HashData(cert.RawData)));
Console.WriteLine($"listening https://127.0.0.1:{port}");
await app.WaitForShutdownAsync();

class User(string name, string phone, string password, int quota)
{
    public string Name = name, Phone = phone, Password = password;
    public int Remaining = quota;
    public List<object> Notifications = [new { id = 1, title = "欢迎使用", read = false }];
}
