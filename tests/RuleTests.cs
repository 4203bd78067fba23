/*
 * Tests of the rules the jobs depend on: CloudConfig.Apply's type, scheme and range checks, and
 * ApiClient's event-stream parsing and certificate pin. They also cover the form's own input
 * checks, conversation deletion, recovery from a damaged store, fenced-code display and a blocked
 * version. Most tests use the shared server; the streaming test answers raw HTTP from its own
 * TcpListener, and the last starts a second StandIn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static DorleLia.Tests.Ui;

namespace DorleLia.Tests;

/// <summary>任务所依赖的规则、分支和出错路径。</summary>
[Collection("stand-in")]
public class RuleTests
{
    public RuleTests(StandIn standIn) => standIn.Use();

    [Fact]
    public void CloudConfigApplyTakesOnlyValuesOfTheRightTypeAndShape()
    {
        // Saved so the test can show that the rejected inputs below change neither value.
        var (server, poll) = (CloudConfig.Server, CloudConfig.PollIntervalMs);
        void Apply(string json) => CloudConfig.Apply(JsonDocument.Parse(json).RootElement);

        // None of these may change Server or PollIntervalMs: a non-object root, values of the
        // wrong JSON type, http addresses, and a short pin.
        Apply("""[{"server": "https://elsewhere"}]""");
        Apply("""{"server": 5, "pin_sha256": true, "download_url": [], "poll_interval": "60000", "latest_version": 8}""");
        Apply("""{"server": "http://plain:1", "download_url": "http://plain/", "pin_sha256": "abc"}""");
        Assert.Equal(server, CloudConfig.Server);
        Assert.Equal(poll, CloudConfig.PollIntervalMs);

        // The https scheme is matched regardless of case and the server is kept as given. The pin
        // is stored in upper case, so 64 a's become 64 A's.
        Apply("""{"server": "HTTPS://other:2", "download_url": "https://get/", "pin_sha256": "%s", "latest_version": "9.1"}""".Replace("%s", new string('a', 64)));
        Assert.Equal("HTTPS://other:2", CloudConfig.Server);
        Assert.Equal("https://get/", CloudConfig.DownloadUrl);
        Assert.Equal(new string('A', 64), CloudConfig.PinSha256);
        Assert.Equal("9.1", CloudConfig.LatestVersion);

        // poll_interval is held to 10000 through 300000 ms: 5000 becomes 10000, and 900000 becomes
        // 300000.
        Apply("""{"poll_interval": 5000}""");
        Assert.Equal(10000, CloudConfig.PollIntervalMs);
        Apply("""{"poll_interval": 900000}""");
        Assert.Equal(300000, CloudConfig.PollIntervalMs);

        Apply("""{"force_update": true}""");
        Assert.True(CloudConfig.ForceUpdate);
        // Only a JSON true counts. The string "yes" sets ForceUpdate back to false.
        Apply("""{"force_update": "yes"}""");
        Assert.False(CloudConfig.ForceUpdate);
    }

    [Fact]
    public void ChatStreamReadsBothDeltaShapesUntilDoneAndReportsAFailedAnswer()
    {
        async Task<List<string>> Stream(int status, string body)
        {
            // Serves one canned plain-http response on a free port and collects what
            // ChatStreamAsync yields. CloudConfig.Server is pointed at this listener for the call.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CloudConfig.Server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            var serve = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[65536];
                // The request is read once and not checked. Connection: close ends the body where
                // the canned text ends.
                await stream.ReadAsync(buffer, 0, buffer.Length);
                var answer = Encoding.UTF8.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: text/event-stream\r\nConnection: close\r\n\r\n{body}");
                await stream.WriteAsync(answer, 0, answer.Length);
                listener.Stop();
            });
            var chunks = new List<string>();
            using (var api = new ApiClient())
                await foreach (var chunk in api.ChatStreamAsync(new { }))
                    chunks.Add(chunk);
            await serve;
            return chunks;
        }

        // Event, comment and blank lines are skipped. Both the flat delta and the
        // choices[0].delta.content shape yield text, while other JSON and non-JSON data yield
        // nothing. Reading stops at [DONE], so "after" never appears.
        Assert.Equal(new[] { "a", "b" }, Wait(Stream(200,
            "event: message\n: comment\n\ndata: {\"delta\": \"a\"}\n" +
            "data: {\"choices\": [{\"delta\": {\"content\": \"b\"}}]}\ndata: {\"other\": 1}\ndata: not json\n" +
            "data: [DONE]\ndata: {\"delta\": \"after\"}\n")));
        // A failing status yields one chunk: [ERR] followed by the response body.
        Assert.Equal(new[] { "[ERR]no quota" }, Wait(Stream(429, "no quota")));
    }

    [Fact]
    public void ThePinOfTheServersCertificateIsRequired()
    {
        using (var api = new ApiClient())
            Assert.Equal(200, Wait(api.GetJsonAsync("/api/client/config")).status);
        // A pin that does not match the server certificate's hash makes the same request throw
        // HttpRequestException.
        CloudConfig.PinSha256 = new string('0', 64);
        using (var api = new ApiClient())
            Assert.ThrowsAny<HttpRequestException>(() => Wait(api.GetJsonAsync("/api/client/config")));
    }

    [Fact]
    public void RegisterAndLoginCheckTheirFieldsWithoutARequest()
    {
        using var form = Open();
        // Requests now go to a port where nothing should listen, so the messages below come from
        // the form's own checks.
        CloudConfig.Server = "https://127.0.0.1:1";
        var status = Get<Label>(form, "_loginStatus");
        string Register(string phone, string user, string pass, string pass2)
        {
            Fill(form, phone, user, pass, pass2);
            Call(form, "DoRegister");
            return status.Text;
        }
        // The checks run in order: a blank-only user name counts as empty, the phone must be 11
        // digits starting with 1, one character is too short for a name, and the confirm password
        // must match.
        Assert.Equal("注册需要用户名和密码", Register("13800000000", " ", "pw", "pw"));
        Assert.Equal("注册需要用户名和密码", Register("13800000000", "ann", "", ""));
        Assert.Equal("请填 11 位手机号，一个手机号只能注册一个账号", Register("23800000000", "ann", "pw", "pw"));
        Assert.Equal("请填 11 位手机号，一个手机号只能注册一个账号", Register("1380000000", "ann", "pw", "pw"));
        Assert.Equal("用户名至少 2 个字", Register("13800000000", "a", "pw", "pw"));
        Assert.Equal("两次密码不一致", Register("13800000000", "ann", "pw", "pw2"));

        // _userBox still holds ann from the last Register call, so only the empty password is at
        // fault.
        Get<TextBox>(form, "_passBox").Text = "";
        Call(form, "DoLogin");
        Assert.Equal("请填写用户名和密码", status.Text);
    }

    [Fact]
    public void DeletingKeepsAnOpenConversationAndADamagedStoreStartsFresh()
    {
        using (var form = LoggedIn(out _))
        {
            Call(form, "NewConversation", false);
            // Two additions leave 新对话 2 current at index 2.
            Call(form, "NewConversation", false);
            var list = Get<ListBox>(form, "_convList");
            list.SelectedIndex = 1;
            // Deleting index 1 (新对话 1) while 2 is current shifts the current index down to 1.
            Call(form, "DeleteConversation");
            Assert.Equal(new[] { "默认对话", "新对话 2" }, list.Items.Cast<string>());
            Assert.Equal(1, Get<int>(form, "_curConv"));
            list.SelectedIndex = 1;
            // Deleting the current conversation moves current to 0.
            Call(form, "DeleteConversation");
            Assert.Equal(0, Get<int>(form, "_curConv"));
            list.SelectedIndex = 0;
            Send(form, "hi");
            // Deleting the last conversation after a message leaves a single empty 默认对话 as
            // current.
            Call(form, "DeleteConversation");
            Assert.Equal(new[] { "默认对话" }, list.Items.Cast<string>());
            Assert.Equal(0, Get<int>(form, "_curConv"));
            Assert.Equal("", Get<RichTextBox>(form, "_chatBox").Text);
        }
        // The truncated JSON makes the restarted form fall back to a lone 默认对话.
        System.IO.File.WriteAllText(ConvFile, "[{\"Id\": 1");
        using var damaged = Open(fresh: false);
        Assert.Equal(new[] { "默认对话" }, Get<ListBox>(damaged, "_convList").Items.Cast<string>());
    }

    [Fact]
    public void FencedBlocksAreShownAsCodeAndTheRestAsProse()
    {
        using var form = Open();
        var box = Get<RichTextBox>(form, "_chatBox");
        // Fenced text goes on its own lines without the fences, in 9.5-point type, and prose in
        // 10-point. An unclosed ```y keeps its fence but is still shown at code size.
        Call(form, "AppendRaw", "a```\nx = 1\n```b ```y");
        Assert.Equal("a\nx = 1\nb \n```y\n", box.Text);
        float SizeAt(string part) { box.Select(box.Text.IndexOf(part), part.Length); return box.SelectionFont.Size; }
        Assert.Equal(10f, SizeAt("a"));
        Assert.Equal(9.5f, SizeAt("x = 1"));
        Assert.Equal(10f, SizeAt("b"));
        Assert.Equal(9.5f, SizeAt("```y"));
    }

    [Fact]
    public void ABlockedVersionClosesTheWindow()
    {
        // This server's minimum is 8.0.0, so it answers the client check with blocked for any
        // lower version. Its constructor also points CloudConfig at it.
        using var blocked = new StandIn("--min-version", "8.0.0");
        // This form is made without Open, so the context is set here.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm();
        string? box = null;
        // The forced-update box is modal, so its answer is queued before Show. The answer records
        // the title and closes the box.
        AnswerDialog(f => { box = f.Text; f.Close(); });
        form.Show();
        // Passes once the form has disposed itself; nothing here closes it.
        Until(() => form.IsDisposed);
        Assert.Equal("Melbera - 强制更新", box);
    }
}
