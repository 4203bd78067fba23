/*
 * End-to-end tests that drive MainForm against the local HTTPS server started by the shared
 * StandIn. Each test opens a form, often already logged in, and works it through Fill, Press, Send
 * and reflected calls. It then checks private controls and the session and conversation files on
 * disk. Expected texts such as "第 1 次回答" and "额度 49" follow from that server's 50-call quota and
 * its numbered echo replies.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static DorleLia.Tests.Ui;

namespace DorleLia.Tests;

/// <summary>每个任务一个测试：MainForm 经它的 ApiClient 连到 stubs/ 的替身，像用户那样操作。</summary>
[Collection("stand-in")]
public class JobTests
{
    /// <summary>
    /// Points CloudConfig back at the shared server in case another test moved it.
    /// </summary>
    public JobTests(StandIn standIn) => standIn.Use();

    [Fact]
    public void StartUpCloudCheckAppliesRemotePollInterval()
    {
        using var form = Open();
        // 15000 is what the default StandIn serves as poll_interval, so the start-up config reply
        // reached the _tick timer.
        Assert.Equal(15000, Get<Timer>(form, "_tick").Interval);
        Assert.True(form.Visible);
    }

    [Fact]
    public void RegisterLogsTheNewUserIn()
    {
        var (name, phone) = NewUser();
        using var form = Open();
        Fill(form, phone, name, "pw", "pw");
        Press(form, "_registerBtn");
        Until(() => Get<Panel>(form, "_chatPage").Visible);
        // A successful register also logs in, so the status bar names the new account.
        Assert.Equal($"账号：{name}", Get<ToolStripStatusLabel>(form, "_statusUser").Text);

        // 同一手机号再注册：显示服务端的错误
        using var again = Open();
        Fill(again, phone, name + "x", "pw", "pw");
        Press(again, "_registerBtn");
        // Waits until the request is over: the button is enabled again and the in-progress text is
        // gone.
        Until(() => Get<Button>(again, "_registerBtn").Enabled && Get<Label>(again, "_loginStatus").Text != "注册中…");
        // The server's duplicate-phone message is shown as sent.
        Assert.Equal("该手机号已注册", Get<Label>(again, "_loginStatus").Text);
    }

    [Fact]
    public void LogInShowsTheChatPageAndSavesTheSession()
    {
        var (name, phone) = NewUser();
        using (var api = new ApiClient())
            Wait(api.PostJsonAsync("/api/auth/register", new { phone, username = name, password = "pw", confirm = "pw" }));
        using var form = Open();
        Fill(form, "", name, "wrong", "");
        // Called directly so the returned Task is awaited and the error can be read at once.
        Call(form, "DoLogin");
        Assert.Equal("用户名或密码错误", Get<Label>(form, "_loginStatus").Text);

        Get<TextBox>(form, "_passBox").Text = "pw";
        Press(form, "_loginBtn");
        Until(() => Get<Panel>(form, "_chatPage").Visible);
        Assert.False(Get<Panel>(form, "_loginPanel").Visible);
        Assert.Equal($"账号：{name}", Get<ToolStripStatusLabel>(form, "_statusUser").Text);
        // The session file stores the sid cookie in name=value form.
        Assert.StartsWith("sid=", File.ReadAllText(SessionFile));
    }

    [Fact]
    public void ARestartStaysLoggedIn()
    {
        // The first form is disposed but its session file is kept. Open(fresh: false) reuses it,
        // so the new form reaches the chat page without a login.
        LoggedIn(out var name).Dispose();
        using var restarted = Open(fresh: false);
        Until(() => Get<Panel>(restarted, "_chatPage").Visible);
        Assert.Equal($"账号：{name}", Get<ToolStripStatusLabel>(restarted, "_statusUser").Text);

        // 失效的会话回到登录页
        File.WriteAllText(SessionFile, "sid=expired");
        using var expired = Open(fresh: false);
        // Checked as soon as Open returns, with no further wait.
        Assert.True(Get<Panel>(expired, "_loginPanel").Visible);
    }

    [Fact]
    public void PollingShowsQuotaAndNoticesAndAnExpiredSessionReturnsToLogin()
    {
        using var form = LoggedIn(out _);
        Send(form, "hi");
        // Runs one poll now instead of waiting 15 s for the timer.
        Call(form, "TickAsync");
        // The one message used one of 50 calls, leaving 49. The single unread notice is the
        // welcome entry every new server user starts with.
        Assert.Equal("额度 49", Get<ToolStripStatusLabel>(form, "_statusQuota").Text);
        Assert.Equal(49, Get<ToolStripProgressBar>(form, "_quotaBar").Value);
        Assert.Equal("未读通知 1 条", Get<ToolStripStatusLabel>(form, "_statusNote").Text);

        ExpireSession(form);
        // With the sid replaced the poll gets 401, and the form drops back to the login panel with
        // the expiry text.
        Call(form, "TickAsync");
        Assert.True(Get<Panel>(form, "_loginPanel").Visible);
        Assert.Equal("会话过期，请重新登录", Get<ToolStripStatusLabel>(form, "_statusConn").Text);
    }

    [Fact]
    public void ConversationsAreCreatedSwitchedRenamedDeletedAndRestored()
    {
        using (var form = LoggedIn(out _))
        {
            Press(form, "_newConvBtn");
            Press(form, "_newConvBtn");
            var list = Get<ListBox>(form, "_convList");
            // New conversations get numbered titles, and the newest becomes current at index 2.
            Assert.Equal(new[] { "默认对话", "新对话 1", "新对话 2" }, list.Items.Cast<string>());
            Assert.Equal(2, Get<int>(form, "_curConv"));
            var rows = Get<FlowLayoutPanel>(form, "_convRows");
            // The conversation cards must fit without a horizontal scrollbar.
            Assert.False(rows.HorizontalScroll.Visible);

            // 点卡片切换，右键菜单重命名 / 删除
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(rows.Controls[1], new object[] { System.EventArgs.Empty });
            // OnClick is protected, hence the reflection. The second card is conversation 1, which
            // becomes current.
            Assert.Equal(1, Get<int>(form, "_curConv"));
            var menu = Get<ContextMenuStrip>(form, "_convMenu");
            // The rename box is modal, so its answer is queued before the menu click. The input "
            // 工作 " later shows as 工作, so the name is trimmed.
            AnswerDialog(f => { f.Controls.OfType<TextBox>().Single().Text = " 工作 "; f.DialogResult = DialogResult.OK; });
            menu.Items[0].PerformClick();
            // Deleting index 2 (新对话 2) while 1 is current leaves 1 current.
            list.SelectedIndex = 2;
            menu.Items[1].PerformClick();
            Assert.Equal(new[] { "默认对话", "工作" }, list.Items.Cast<string>());
            Assert.Equal(1, Get<int>(form, "_curConv"));
        }
        // A restarted form reads the two remaining conversations back from the conversation file.
        using var restarted = Open(fresh: false);
        Assert.Equal(new[] { "默认对话", "工作" }, Get<ListBox>(restarted, "_convList").Items.Cast<string>());
    }

    [Fact]
    public void SendingStreamsTheReplyAndKeepsIt()
    {
        using var form = LoggedIn(out _);
        Send(form, "hello");
        Assert.Contains("Melbera：第 1 次回答。你说：hello", Get<RichTextBox>(form, "_chatBox").Text);
        // The first saved conversation holds the user message at 0 and the reply at 1.
        var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConvFile)).RootElement[0].GetProperty("Messages");
        Assert.Equal("assistant", saved[1].GetProperty("Role").GetString());
        Assert.StartsWith("第 1 次回答", saved[1].GetProperty("Content").GetString());

        // ■ 停止：已收到的部分留下
        var chat = Get<RichTextBox>(form, "_chatBox");
        // A 400-character input gives a reply of about 50 eight-character chunks, sent 40 ms
        // apart, so it is still streaming when stop is pressed.
        Get<TextBox>(form, "_inputBox").Text = new string('z', 400);
        Press(form, "_sendBtn");
        Until(() => chat.Text.Contains("Melbera：第 2 次回答"));
        // While a reply streams, the send button shows ■ and pressing it stops the reply.
        Assert.Equal("■", Get<Button>(form, "_sendBtn").Text);
        Press(form, "_sendBtn");
        Until(() => !Get<bool>(form, "_streaming"));
        Assert.Contains("[已停止]", chat.Text);
        saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConvFile)).RootElement[0].GetProperty("Messages");
        // Two exchanges make four messages, the last being the part of reply 2 received before
        // stop.
        Assert.Equal(4, saved.GetArrayLength());
        Assert.StartsWith("第 2 次回答", saved[3].GetProperty("Content").GetString());

        // 分段到达的 ``` 围栏仍显示为代码块
        Send(form, "```\nx = 1\n```");
        // The fences arrive split across 8-character chunks, yet none show in the chat box.
        Assert.DoesNotContain("```", chat.Text);

        // 生成中切到新对话：余下的回答不写进新对话
        Get<TextBox>(form, "_inputBox").Text = new string('z', 400);
        Press(form, "_sendBtn");
        Until(() => chat.Text.Contains("Melbera：第 4 次回答"));
        Press(form, "_newConvBtn");
        Until(() => !Get<bool>(form, "_streaming"));
        // The new conversation stays empty after the earlier stream ends.
        Assert.Equal("", chat.Text);

        // 服务端拒绝时显示它的错误
        ExpireSession(form);
        Send(form, "again");
        // The chat endpoint answers 401 with plain text 未登录, which the form shows after its error
        // prefix.
        Assert.Contains("[服务端错误] 未登录", chat.Text);
    }

    [Fact]
    public void RegenerateReplacesTheLastReply()
    {
        using var form = LoggedIn(out _);
        Send(form, "hello");
        Press(form, "_btnRegen");
        Until(() => !Get<bool>(form, "_streaming"));
        var text = Get<RichTextBox>(form, "_chatBox").Text;
        Assert.DoesNotContain("第 1 次回答", text);
        // Regenerating removes reply 1. The new reply is numbered 2 because every chat call counts
        // against the server's quota.
        Assert.Contains("第 2 次回答", text);
    }

    [Fact]
    public void CopyPutsTheLastAnswerOnTheClipboard()
    {
        using var form = LoggedIn(out _);
        Press(form, "_btnCopy");
        // With no answer yet, copy only reports that there is nothing to copy.
        Assert.Equal("暂无回答可复制", Get<ToolStripStatusLabel>(form, "_statusConn").Text);
        Send(form, "hello");
        Press(form, "_btnCopy");
        // The clipboard gets the bare reply, with its newline and mode line but without the
        // Melbera prefix.
        Assert.Equal("第 1 次回答。你说：hello\n模式：普通", Clipboard.GetText());
    }

    [Fact]
    public void ClearEmptiesTheConversationAlsoOnDisk()
    {
        using var form = LoggedIn(out _);
        Send(form, "hello");
        Press(form, "_btnClear");
        Assert.Equal("", Get<RichTextBox>(form, "_chatBox").Text);
        // Clearing also rewrites the conversation file, so the sent text is gone from disk too.
        Assert.DoesNotContain("hello", File.ReadAllText(ConvFile));
    }

    [Fact]
    public void WebSearchAndExpertModeAreSentWithTheMessage()
    {
        using var form = LoggedIn(out _);
        Press(form, "_btnWeb");
        Get<ComboBox>(form, "_modelBox").SelectedIndex = 1;
        Send(form, "hello");
        // The server lists the true flags in the order thinking, taskMode, useWeb. So the web
        // button sends useWeb, and model index 1 sends thinking.
        Assert.Contains("模式：thinking, useWeb", Get<RichTextBox>(form, "_chatBox").Text);
    }

    [Fact]
    public void ThemeToggleSwitchesColoursAndReplaysTheChat()
    {
        using var form = LoggedIn(out _);
        Send(form, "hello");
        var before = Get<RichTextBox>(form, "_chatBox").Text;
        Press(form, "_themeBottom");
        // After the toggle the form is white and the brand label's panel is light gray. The button
        // now offers the dark look, and the chat text is replayed unchanged.
        Assert.Equal(System.Drawing.Color.White, form.BackColor);
        Assert.Equal(System.Drawing.Color.FromArgb(245, 245, 247), Get<Label>(form, "_brandLabel").Parent.BackColor);
        Assert.Equal("深色外观", Get<Button>(form, "_themeBottom").Text);
        Assert.Equal(before, Get<RichTextBox>(form, "_chatBox").Text);
    }
}
