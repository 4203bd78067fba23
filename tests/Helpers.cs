/*
 * Shared test plumbing. StandIn starts the built server DLL from the stubs folder on a free
 * loopback port, reads the certificate pin it prints, and points the static CloudConfig at it. The
 * Ui helpers drive MainForm by reflecting on its private fields and methods, and pump the WinForms
 * message loop until async work ends. Parallel runs are off because CloudConfig is static and the
 * form uses fixed per-user session and conversation files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorleLia.Tests;

/// <summary>
/// xUnit makes one StandIn for every class marked with this collection and disposes it after the
/// last test.
/// </summary>
[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn>;

/// <summary>启动 stubs/ 里的服务端替身（先 dotnet build stubs），读出它的证书指纹。</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Server is the https base address. Pin is the hex text after "pin " on the server's output.
    /// </summary>
    public readonly string Server, Pin;
    private readonly Process _process;

    /// <summary>
    /// The default server is given a 15000 ms poll interval, which the start-up test expects to
    /// find on the form's timer.
    /// </summary>
    public StandIn() : this("--poll-interval", "15000") { }

    internal StandIn(params string[] settings)
    {
        // Binding port 0 lets the OS pick a free port, and the listener is stopped so the server
        // process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Walks up from the test output folder to the first ancestor that has a stubs directory.
        // The DLL must already be built as Debug for net10.0.
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var dll = Path.Combine(dir, "stubs", "bin", "Debug", "net10.0", "ChatServerStandIn.dll");
        // Extra settings go in as --name value pairs, e.g. ("--min-version", "8.0.0"). The server
        // reads these before its STANDIN_ environment variables.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} {string.Join(" ", settings)}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        string? line;
        // Skips output lines until the "pin " line, which the server writes only after it starts
        // listening. If output ends first, line is null and the constructor throws.
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("pin ")) { }
        Pin = line?.Substring(4) ?? throw new InvalidOperationException("stand-in did not start");
        Server = $"https://127.0.0.1:{port}";
        // CloudConfig points here as soon as the server is up.
        Use();
    }

    /// <summary>
    /// Test classes call this in their constructors, because another StandIn or a test may have
    /// moved the static CloudConfig elsewhere.
    /// </summary>
    public void Use() { CloudConfig.Server = Server; CloudConfig.PinSha256 = Pin; }

    /// <summary>
    /// The server keeps its users and sessions only in memory, so killing it discards them.
    /// </summary>
    public void Dispose() => _process.Kill();
}

/// <summary>驱动 MainForm：反射取私有成员，泵消息直到异步处理完成。</summary>
internal static class Ui
{
    /// <summary>
    /// Counter that keeps users made in one process distinct.
    /// </summary>
    private static int _seq;
    public static string SessionFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleLia", "session.dat");
    public static string ConvFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleLia", "conversations.json");

    public static (string name, string phone) NewUser()
    {
        var n = Interlocked.Increment(ref _seq);
        // The process id is mixed in so that runs in other processes differ too. For example, pid
        // 12345 and n 7 give user12345_7 and 13123450007: 11 digits with a leading 1, as the
        // register checks require.
        return ($"user{Process.GetCurrentProcess().Id}_{n}", $"13{Process.GetCurrentProcess().Id % 100000:D5}{n:D4}");
    }

    /// <summary>像程序那样打开窗口；fresh 时先删掉上次留下的会话和对话。</summary>
    public static MainForm Open(bool fresh = true)
    {
        // Await continuations on this thread are posted to the WinForms message loop, and Until
        // pumps that loop.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Removing both files means no earlier login or conversations carry over. File.Delete does
        // nothing when a file is absent.
        if (fresh) { File.Delete(SessionFile); File.Delete(ConvFile); }
        var form = new MainForm();
        form.Show();
        // The tests treat the _tick timer being enabled as the end of start-up.
        Until(() => Get<System.Windows.Forms.Timer>(form, "_tick").Enabled);
        return form;
    }

    /// <summary>注册一个新用户，再在登录页登录。</summary>
    public static MainForm LoggedIn(out string name)
    {
        var (n, phone) = NewUser();
        name = n;
        using (var api = new ApiClient())
            Wait(api.PostJsonAsync("/api/auth/register", new { phone, username = n, password = "pw", confirm = "pw" }));
        var form = Open();
        Fill(form, "", n, "pw", "");
        Press(form, "_loginBtn");
        // Login has worked once the chat page shows. A failed login times out here after 30
        // seconds.
        Until(() => Get<Panel>(form, "_chatPage").Visible);
        return form;
    }

    /// <summary>填登录页的四个框。</summary>
    public static void Fill(MainForm form, string phone, string user, string pass, string pass2)
    {
        Get<TextBox>(form, "_phoneBox").Text = phone;
        Get<TextBox>(form, "_userBox").Text = user;
        Get<TextBox>(form, "_passBox").Text = pass;
        Get<TextBox>(form, "_pass2Box").Text = pass2;
    }

    /// <summary>点窗口上看得见的按钮。</summary>
    public static void Press(MainForm form, string button)
    {
        var b = Get<Button>(form, button);
        // Hidden buttons, or buttons on another form, fail the test instead of being clicked.
        Assert.True(b.Visible && b.FindForm() == form, button + " is not shown");
        b.PerformClick();
    }

    /// <summary>换掉会话 cookie，服务端就不再认这个会话。</summary>
    public static void ExpireSession(MainForm form) =>
        Get<CookieContainer>(Get<ApiClient>(form, "_api"), "_cookies").Add(new Uri(CloudConfig.Server), new Cookie("sid", "gone"));

    public static void Send(MainForm form, string text)
    {
        Get<TextBox>(form, "_inputBox").Text = text;
        Press(form, "_sendBtn");
        // The form clears _streaming when a reply has finished, been stopped or failed.
        Until(() => !Get<bool>(form, "_streaming"));
    }

    /// <summary>
    /// Reads a non-public instance field. A wrong name gives a NullReferenceException from the
    /// null-forgiving access.
    /// </summary>
    public static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static void Call(object o, string method, params object[] args)
    {
        var result = o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);
        // When the method returns a Task, this pumps messages until the Task is done and rethrows
        // its exception.
        if (result is Task t) Wait(t);
    }

    /// <summary>
    /// The Task is polled while messages are pumped, because blocking this thread would stop the
    /// continuations it runs. GetResult then rethrows any failure.
    /// </summary>
    public static T Wait<T>(Task<T> t) { Until(() => t.IsCompleted); return t.GetAwaiter().GetResult(); }
    public static void Wait(Task t) { Until(() => t.IsCompleted); t.GetAwaiter().GetResult(); }

    public static void Until(Func<bool> done, int seconds = 30)
    {
        // Checks every 10 ms and throws TimeoutException after the given seconds, 30 by default.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>模态框由测试自己关：打开后交给 answer 处理。</summary>
    public static void AnswerDialog(Action<Form> answer)
    {
        // ShowDialog runs its own modal loop, on which this timer still ticks. The timer finds the
        // first modal form and hands it to answer, stopping first so it fires only once.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms)
                if (f.Modal) { timer.Stop(); answer(f); return; }
        };
        timer.Start();
    }
}
