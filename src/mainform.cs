/*
 * Builds the client's main window, with a login panel, a chat page with a conversation sidebar,
 * and a status bar in one form; only the login panel or the chat page is visible at a time.
 * Conversations live in a list of Conversation objects kept in the same order as a hidden ListBox,
 * whose SelectedIndex drives every switch, and the visible sidebar cards are rebuilt from that
 * ListBox. Sending a message adds it to the shown conversation, streams the reply through
 * ApiClient, redraws it chunk by chunk in a RichTextBox, and then rewrites all conversations to a
 * JSON file. A timer, started only after a cloud version check on Shown, polls login status, quota
 * and notifications. Theme changes flip one flag that every color property reads, and ApplyTheme
 * pushes the new colors to the controls.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorleLia;

/// <summary>
/// Melbera 客户端主窗口。自定义卡片式界面：登录 / 会话侧栏 / 聊天 / 底部栏，
/// 对接服务端 /api 接口。
/// </summary>
public class MainForm : Form
{
    // ---------- 颜色系统 ----------
    // 亮色模式：纯白。暗色模式：近黑。
    // C_BG 是全局背景色；其余组合（面板/文字/强调）都按主题切换，默认暗色。
    private bool _dark = true;
    /// <summary>
    /// Each color property reads _dark on every access, so flipping the flag does not recolor
    /// anything by itself; controls keep the colors they were given until ApplyTheme assigns them
    /// again.
    /// </summary>
    private Color C_BG    => _dark ? D_BG       : L_BG;
    private Color C_PANEL => _dark ? D_PANEL    : L_PANEL;
    private Color C_TEXT  => _dark ? D_TEXT     : L_TEXT;
    private Color C_SUB   => _dark ? D_SUB      : L_SUB;
    private Color C_CODEBG => _dark ? D_CODEBG  : L_CODEBG;
    private Color C_ACCENT => _dark ? D_ACCENT  : L_ACCENT;
    // 深色组
    private static readonly Color D_BG      = Color.FromArgb(18, 18, 19);
    private static readonly Color D_PANEL   = Color.FromArgb(26, 26, 28);
    private static readonly Color D_TEXT    = Color.FromArgb(236, 236, 238);
    private static readonly Color D_SUB     = Color.FromArgb(150, 152, 160);
    private static readonly Color D_CODEBG  = Color.FromArgb(32, 32, 36);
    private static readonly Color D_ACCENT  = Color.FromArgb(108, 92, 231);
    // 浅色组（纯白 #ffffff）
    private static readonly Color L_BG      = Color.White;
    private static readonly Color L_PANEL   = Color.FromArgb(245, 245, 247);
    private static readonly Color L_TEXT    = Color.FromArgb(26, 26, 30);
    private static readonly Color L_SUB     = Color.FromArgb(122, 124, 132);
    private static readonly Color L_CODEBG  = Color.FromArgb(240, 241, 244);
    private static readonly Color L_ACCENT  = Color.FromArgb(108, 92, 231);
    // 登录页
    private static readonly Color LG_BG     = Color.White;
    /// <summary>
    /// The login page has its own fixed palette that never reads _dark, although ApplyTheme does
    /// reset the login panel's background to C_BG.
    /// </summary>
    private static readonly Color LG_TEXT   = Color.FromArgb(24, 24, 28);
    private static readonly Color LG_SUB    = Color.FromArgb(112, 117, 126);
    private static readonly Color LG_LINE   = Color.FromArgb(222, 225, 230);
    private static readonly Color LG_ACCENT = Color.FromArgb(32, 96, 220);

    // ---------- 会话与对话 ----------
    private readonly ApiClient _api = new();
    private string _username = "";
    /// <summary>
    /// _convs and the items of the hidden _convList are kept in the same order, so one index names
    /// the same conversation in both; load, new, rename and delete each update both lists together.
    /// </summary>
    private readonly List<Conversation> _convs = new();
    /// <summary>
    /// Index of the conversation rendered in the chat box, or -1 when none is. SwitchConversation
    /// returns early for the index already shown, so setting this to -1 forces the next selection
    /// to redraw.
    /// </summary>
    private int _curConv = -1;

    // ---------- 本地持久化（电脑关了/重装了对话还在）----------
    private static readonly string SessionPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DorleLia", "session.dat");   // 账号登录态
    /// <summary>
    /// IncludeFields lets the serializer read and write the public fields of Msg, which has no
    /// properties, both when saving and when loading ConvDto.Messages.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new() { IncludeFields = true };

    /// <summary>
    /// Conversations are stored under the local application data folder, while the session file
    /// above goes under the roaming one.
    /// </summary>
    private static string ConvStorePath() =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleLia"), "conversations.json");

    /// <summary>把所有会话 + 消息落盘到 %LOCALAPPDATA%，重启或重装都还在。</summary>
    private void SaveConvs()
    {
        // Any failure while creating the folder or writing is swallowed, so a failed save is
        // silent and the conversations in memory are unaffected.
        try
        {
            var path = ConvStorePath();
            var dir = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The anonymous objects carry only the id, the title and each message's role and
            // content; their property names match ConvDto and Msg, which is what lets LoadConvs
            // read the file back.
            var dtos = new List<object>();
            foreach (var c in _convs)
                dtos.Add(new
                {
                    Id    = c.Id,
                    Title = c.Title,
                    Messages = c.Messages.Select(m => new { Role = m.Role, Content = m.Content }).ToList()
                });
            // The whole file is rewritten on every save, holding all conversations and not only
            // the one that changed.
            File.WriteAllText(path, JsonSerializer.Serialize(dtos, JsonOpt));
        }
        catch { /* 落盘失败不影响使用 */ }
    }

    /// <summary>启动时从磁盘恢复所有会话。返回 false 表示没有可恢复的历史。</summary>
    private bool LoadConvs()
    {
        // Must run after BuildChatPage, because it fills _convList and rebuilds the sidebar cards
        // from it.
        try
        {
            var path = ConvStorePath();
            if (!File.Exists(path)) return false;
            var text = File.ReadAllText(path);
            var dtos = JsonSerializer.Deserialize<List<ConvDto>>(text, JsonOpt);
            // A file holding an empty array returns false just like a missing file, which makes
            // the constructor add a default conversation.
            if (dtos == null || dtos.Count == 0) return false;
            foreach (var dto in dtos)
            {
                // A missing id gets a fresh one made of conv_ and the first eight hex digits of a
                // new GUID, and a missing title gets a default label, so an entry with only
                // messages still loads.
                var conv = new Conversation
                {
                    Id = string.IsNullOrEmpty(dto.Id) ? "conv_" + Guid.NewGuid().ToString("N")[..8] : dto.Id!,
                    Title = string.IsNullOrEmpty(dto.Title) ? "对话" : dto.Title!
                };
                // An entry with no messages array loads as an empty conversation.
                if (dto.Messages != null)
                    foreach (var m in dto.Messages)
                        conv.Messages.Add(new Msg { Role = m.Role!, Content = m.Content! });
                _convs.Add(conv);
                _convList.Items.Add(conv.Title);
            }
            // Numbering of new conversations continues after the loaded count: with three loaded,
            // the next new one is numbered 4.
            _convSeq = _convs.Count + 1;
            // Cards are built before the selection below, so the highlight applied by the
            // selection event has rows to color.
            RefreshConvRows();
            // Selecting index 0 raises SelectedIndexChanged, which calls SwitchConversation and
            // renders the first conversation's messages.
            _convList.SelectedIndex = 0;
            return true;
        }
        catch
        {
            // 损坏的文件不影响启动——清空后挂新对话
            _convs.Clear();
            // Clearing both lists keeps them aligned after a partial load. The constructor then
            // adds a default conversation, whose RefreshConvRows call rebuilds the cards from the
            // emptied list.
            _convList.Items.Clear();
            return false;
        }
    }

    /// <summary>切换到指定会话时把消息还原到聊天框。</summary>
    private void RenderMessages()
    {
        // The view is rebuilt from the stored messages, not from the chat box text; role user gets
        // the user label and every other role the assistant label.
        _chatBox.Clear();
        if (_curConv >= 0 && _curConv < _convs.Count)
            foreach (var m in _convs[_curConv].Messages)
                AppendChat(m.Role == "user" ? "你" : "Melbera", m.Content);
        UpdateEmptyState();
    }
    /// <summary>
    /// Sequence number for titles of new conversations. It only ever grows, and the initial default
    /// conversation does not consume one.
    /// </summary>
    private int _convSeq = 1;
    /// <summary>
    /// _cts is the cancellation source of the reply being streamed and is null when none is.
    /// _streaming turns the send button and the Enter key into a stop action while it is set.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _streaming;

    // ---------- 界面部件 ----------
    private Panel _loginPanel = null!;
    private PictureBox _logoBox = null!;
    private TextBox _phoneBox = null!;
    private TextBox _userBox = null!;
    private TextBox _passBox = null!;
    private TextBox _pass2Box = null!;
    private Button _loginBtn = null!;
    private Button _registerBtn = null!;
    private Label _loginStatus = null!;
    private Panel _toolBar = null!;           // 左侧图标栏（左边一排按钮）
    private Button _btnMainChat = null!;      // 日常聊天（上）
    private Button _btnTheme = null!;         // 明暗主题（中）
    private Panel _chatPage = null!;          // 聊天主页面（裸 UI）
    private SplitContainer _split = null!;    // 左侧会话列表 + 右侧聊天区
    private Button _themeBottom = null!;      // 底部"浅色/深色"小按钮
    private ComboBox _modelBox = null!;       // 输入框顶部左侧：模型模式
    private Button _btnWeb = null!;           // 联网搜索开关
    private Button _btnRegen = null!;         // 重新生成
    private Button _btnCopy = null!;          // 复制回答
    private Button _btnClear = null!;         // 清空对话
    private RichTextBox _chatBox = null!;
    private TextBox _inputBox = null!;
    private Button _sendBtn = null!;
    private Button _newConvBtn = null!;
    private ListBox _convList = null!;
    private FlowLayoutPanel _convRows = null!;   // 手绘卡片行：左键切换 / 右键菜单
    /// <summary>
    /// Card panels in the same order as the _convList items, so HighlightConvRows can match a card
    /// to the selected index by position.
    /// </summary>
    private readonly List<Panel> _convRowCtl = new();
    private ContextMenuStrip _convMenu = null!;
    private Panel _rightWrap = null!;             // 对话气泡区包裹面板
    private Panel _topBar = null!;                // 模型/联网栏
    private Panel _inputPanel = null!;            // 输入栏
    private Panel _inputCard = null!;             // 输入栏里的圆角输入卡片
    private Panel _chatWrap = null!;              // 对话气泡区卡片
    private Panel _emptyPanel = null!;            // 空会话引导
    private Label _emptyTitle = null!;
    private Label _emptySub = null!;
    private Label _brandLabel = null!;
    private Label _brandSub = null!;
    private Label _hintLabel = null!;
    private StatusStrip _statusBar = null!;
    private ToolStripStatusLabel _statusConn = null!, _statusUser = null!, _statusNote = null!;
    private ToolStripProgressBar _quotaBar = null!;
    private ToolStripStatusLabel _statusQuota = null!;
    private System.Windows.Forms.Timer _tick = null!;
    /// <summary>
    /// Count of unread notifications from the last successful poll.
    /// </summary>
    private int _unreadNote;

    /// <summary>
    /// Build order matters: ShowLogin needs the login panel, the chat page and the status bar to
    /// exist; BuildToolBar must run before BuildChatPage, which places the theme button in the
    /// sidebar; and LoadConvs needs the chat page's list controls.
    /// </summary>
    public MainForm()
    {
        Text = "Melbera";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1080, 720);
        MinimumSize = new Size(860, 580);
        BackColor = C_BG;
        ForeColor = C_TEXT;
        Font = new Font("Microsoft YaHei UI", 9f);

        // Uses the icon associated with the running executable; any failure leaves the default
        // form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        BuildLoginPanel();
        BuildToolBar();
        BuildChatPage();
        BuildStatusBar();
        SetupTimers();
        // 启动时还原上次的对话；首次启动（无历史）才挂一个新对话
        if (!LoadConvs()) NewConversation(initial: true);

        // The login page is shown first even when a saved session exists; RestoreSessionAsync
        // hides it only after the server confirms that session.
        ShowLogin(true);
        // 异步做会话恢复
        _ = RestoreSessionAsync();
    }

    // ============================================================
    // 登录 / 注册
    // ============================================================
    private void BuildLoginPanel()
    {
        // The form is a fixed 360 by 400 group box that the Resize handler below keeps centered
        // inside a panel filling the window.
        _loginPanel = new Panel { Dock = DockStyle.Fill, BackColor = LG_BG };
        var box = new GroupBox { Text = "登录 Melbera", Size = new Size(360, 400), Location = new Point(0, 0), ForeColor = LG_TEXT, BackColor = LG_BG };
        _phoneBox = AddField(box, "手机号（注册必填）", 20, 40); _userBox = AddField(box, "用户名", 20, 100);
        // The second password box is the confirmation field for registration; login reads only the
        // first one.
        _passBox = AddPassword(box, 20, 160); _pass2Box = AddPassword(box, 20, 220); _pass2Box.PlaceholderText = "确认密码（注册时填）";
        _loginBtn = new Button { Text = "登录", Location = new Point(20, 290), Size = new Size(150, 38), BackColor = LG_ACCENT, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        _loginBtn.FlatAppearance.BorderSize = 0;
        // Both handlers are async lambdas that await the request on the UI thread, so the window
        // stays responsive while each one disables only its own button.
        _loginBtn.Click += async (_, _) => await DoLogin();
        _registerBtn = new Button { Text = "注册", Location = new Point(190, 290), Size = new Size(150, 38), BackColor = LG_BG, ForeColor = LG_TEXT, FlatStyle = FlatStyle.Flat };
        _registerBtn.FlatAppearance.BorderColor = LG_LINE;
        _registerBtn.Click += async (_, _) => await DoRegister();
        _loginStatus = new Label { Location = new Point(20, 340), Size = new Size(320, 44), ForeColor = LG_SUB, Text = "" };
        box.Controls.AddRange(new Control[] { _phoneBox, _userBox, _passBox, _pass2Box, _loginBtn, _registerBtn, _loginStatus });
        _loginPanel.Controls.Add(box);
        // Centering example: a panel 1080 wide and 700 high puts the box at x = (1080 - 360) / 2 =
        // 360 and y = (700 - 400) / 2 = 150.
        _loginPanel.Resize += (_, _) => box.Location = new Point((_loginPanel.Width - box.Width) / 2, (_loginPanel.Height - box.Height) / 2);
        Controls.Add(_loginPanel);
    }

    /// <summary>
    /// Reads the saved session from disk; with no session the login page stays. Otherwise it asks
    /// the server whether that session is still valid.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        if (!_api.LoadSession(SessionPath))
        {
            ShowLogin(true);
            return;
        }
        try
        {
            // Only a 200 response whose body is an object with a non-empty string username counts
            // as restored; any other reply or any exception falls through to the login page.
            var (code, status) = await _api.GetJsonAsync("/api/auth/status");
            if (code == 200 && status.ValueKind == JsonValueKind.Object &&
                status.TryGetProperty("username", out var un) &&
                un.ValueKind == JsonValueKind.String && un.GetString()!.Length > 0)
            {
                _username = un.GetString()!;
                SetUser(_username);
                SetConn("已连接");
                ShowLogin(false);
                // Polls once straight away, so quota and notifications fill in without waiting a
                // full timer interval.
                _ = TickAsync();
                return;
            }
        }
        catch { }
        // 会话失效：切回登录页
        ShowLogin(true);
    }

    /// <summary>
    /// Reads the embedded logo fully into a byte array and builds the image from a memory stream
    /// over it, so the image does not depend on the resource stream disposed on return. Returns
    /// null if the resource is missing or any step fails.
    /// </summary>
    private static Image? LoadLogoImage()
    {
        try
        {
            var asm = typeof(MainForm).Assembly;
            using var s = asm.GetManifestResourceStream("DorleLia.assets.logo.png");
            if (s == null) return null;
            var buf = new byte[s.Length];
            int read, total = 0;
            while (total < buf.Length && (read = s.Read(buf, total, buf.Length - total)) > 0) total += read;
            return Image.FromStream(new MemoryStream(buf));
        }
        catch { return null; }
    }

    /// <summary>
    /// The label shows the hint only up to its first full-width opening parenthesis, so the hint
    /// 手机号（注册必填） labels the box 手机号 while the placeholder keeps the whole hint. The label sits 18
    /// pixels above the box.
    /// </summary>
    private TextBox AddField(GroupBox box, string hint, int x, int y)
    {
        var label = new Label { Text = hint.Split('（')[0], Location = new Point(x, y - 18), AutoSize = true, ForeColor = LG_SUB, BackColor = LG_BG };
        var tb = new TextBox { Location = new Point(x, y), Size = new Size(300, 28), BackColor = LG_BG, ForeColor = LG_TEXT, BorderStyle = BorderStyle.FixedSingle };
        tb.PlaceholderText = hint;
        box.Controls.Add(label);
        box.Controls.Add(tb);
        return tb;
    }

    /// <summary>
    /// The y position chooses the role: only the box at y 160 gets the 密码 label and placeholder,
    /// and a box anywhere else gets a blank label and a blank placeholder for the caller to fill.
    /// </summary>
    private TextBox AddPassword(GroupBox box, int x, int y)
    {
        var label = new Label { Text = y == 160 ? "密码" : "", Location = new Point(x, y - 18), AutoSize = true, ForeColor = LG_SUB, BackColor = LG_BG };
        var tb = new TextBox { Location = new Point(x, y), Size = new Size(300, 28), UseSystemPasswordChar = true, BackColor = LG_BG, ForeColor = LG_TEXT, BorderStyle = BorderStyle.FixedSingle };
        tb.PlaceholderText = y == 160 ? "密码" : "";
        box.Controls.Add(label);
        box.Controls.Add(tb);
        return tb;
    }

    /// <summary>
    /// Switches between login and chat by visibility alone; no control is rebuilt, so chat state
    /// survives a logout and a login.
    /// </summary>
    private void ShowLogin(bool show)
    {
        _loginPanel.Visible = show;
        // BuildToolBar leaves _toolBar null, so this guard keeps the call from throwing.
        if (_toolBar != null) _toolBar.Visible = !show;
        _chatPage.Visible = !show;
        _statusBar.Visible = !show;
        if (!show)                                  // 进入聊天页：登录框清空
        {
            // Entering chat clears the username and both password boxes but keeps the phone field.
            _userBox.Text = ""; _passBox.Text = ""; _pass2Box.Text = "";
        }
    }

    // ============================================================
    // 左侧工具栏
    // ============================================================
    private void BuildToolBar()
    {
        // 底部浅色/深色按钮（唯一的工具栏元素，紧贴窗口底部贴边）
        _themeBottom = new Button
        {
            Text = _dark ? "浅色外观" : "深色外观",
            FlatStyle = FlatStyle.Flat,
            BackColor = C_PANEL,
            ForeColor = C_SUB,
            Font = new Font("Microsoft YaHei UI", 9f),
            Cursor = Cursors.Hand,
            Height = 34
        };
        _themeBottom.FlatAppearance.BorderSize = 0;
        // The button is only created here; BuildChatPage places it in the sidebar's bottom bar.
        _themeBottom.Click += (_, _) => ToggleTheme();
        // Both fields are left null, and later code that touches _toolBar checks for null first.
        _btnMainChat = null!;  // 保留引用占位，其余工具栏元素已撤
        _toolBar = null!;      // 整套左侧工具栏状态区已撤
    }

    /// <summary>
    /// Places buttons in a column 60 pixels apart starting at y 8, so index 2 lands at y 128.
    /// </summary>
    private Button ToolButton(string text, int index)
    {
        var b = new Button
        {
            Text = text,
            Location = new Point(4, 8 + index * 60),
            Size = new Size(60, 52),
            FlatStyle = FlatStyle.Flat,
            BackColor = C_PANEL,
            ForeColor = C_TEXT
        };
        return b;
    }

    /// <summary>
    /// Brings the given panel to the top of its parent's z-order; a null page is ignored.
    /// </summary>
    private void ShowPage(Panel? page)
    {
        if (page != null) page.BringToFront();
    }

    /// <summary>
    /// The flag must flip before ApplyTheme runs, because every C_ color property reads it.
    /// </summary>
    private void ToggleTheme()
    {
        _dark = !_dark;
        if (_btnTheme != null) _btnTheme.Text = _dark ? "浅色" : "深色";
        ApplyTheme();
    }

    /// <summary>
    /// Each control is null-checked, so this can run at any point, whether or not the pages and
    /// bars have been built.
    /// </summary>
    private void ApplyTheme()
    {
        // 亮色模式背景纯白 #ffffff：所有页面/面板/组件背景随 C_BG/C_PANEL 联动
        BackColor = C_BG; ForeColor = C_TEXT;
        if (_loginPanel != null) _loginPanel.BackColor = C_BG;
        if (_chatPage != null) _chatPage.BackColor = C_BG;
        if (_split != null)
        {
            _split.Panel1.BackColor = C_PANEL;
            // Recolors the sidebar's direct children: the card list, the brand header and the
            // bottom theme bar.
            foreach (Control c in _split.Panel1.Controls) c.BackColor = C_PANEL;   // 品牌头、会话列表、底部栏
            _split.Panel2.BackColor = C_BG;
            // With SplitterWidth 1, the container's own back color shows through the splitter and
            // draws the divider between sidebar and chat.
            _split.BackColor = _dark ? Color.FromArgb(40, 40, 44) : Color.FromArgb(228, 229, 234);
        }
        if (_newConvBtn != null)
        {
            _newConvBtn.BackColor = C_ACCENT;
            _newConvBtn.ForeColor = Color.White;
        }
        if (_brandLabel != null) _brandLabel.ForeColor = C_TEXT;
        if (_brandSub != null) _brandSub.ForeColor = C_SUB;
        if (_convList != null) { _convList.BackColor = C_PANEL; _convList.ForeColor = C_TEXT; }
        // Card colors are set through HighlightConvRows so the selected card keeps its highlight
        // in the new theme.
        if (_convRows != null) { _convRows.BackColor = C_PANEL; HighlightConvRows(); }
        if (_chatBox != null) { _chatBox.BackColor = C_BG; _chatBox.ForeColor = C_TEXT; }
        if (_chatWrap != null) _chatWrap.BackColor = C_BG;
        if (_statusBar != null)
        {
            _statusBar.BackColor = C_PANEL; _statusBar.ForeColor = C_SUB;
            _statusConn.ForeColor = C_SUB; _statusUser.ForeColor = C_SUB;
            _statusQuota.ForeColor = C_SUB; _statusNote.ForeColor = C_SUB;
        }
        if (_modelBox != null) { _modelBox.BackColor = C_PANEL; _modelBox.ForeColor = C_TEXT; }
        if (_rightWrap != null) _rightWrap.BackColor = C_BG;     // 右侧对话区：同一片背景
        if (_topBar != null) _topBar.BackColor = C_BG;
        if (_emptyPanel != null) _emptyPanel.BackColor = C_BG;
        if (_emptyTitle != null) _emptyTitle.ForeColor = C_TEXT;
        if (_emptySub != null) _emptySub.ForeColor = C_SUB;
        if (_inputPanel != null) _inputPanel.BackColor = C_BG;   // 输入区和对话区同为 C_BG
        if (_inputCard != null) _inputCard.BackColor = C_PANEL;  // 输入卡片：面板浅色，和背景区分
        if (_hintLabel != null) _hintLabel.ForeColor = C_SUB;

        // 输入框上方按钮
        if (_btnWeb != null) Styled(_btnWeb);
        if (_btnRegen != null) Styled(_btnRegen);
        if (_btnCopy != null) Styled(_btnCopy);
        if (_btnClear != null) Styled(_btnClear);
        // 底部浅色/深色按钮插在窗口底部贴边
        if (_themeBottom != null)
        {
            _themeBottom.BackColor = C_PANEL;
            _themeBottom.ForeColor = C_SUB;
            _themeBottom.Text = _dark ? "浅色外观" : "深色外观";
        }
        if (_inputBox != null)
        {
            _inputBox.BackColor = C_PANEL;
            _inputBox.ForeColor = C_TEXT;
        }
        if (_sendBtn != null)
        {
            _sendBtn.BackColor = C_ACCENT;
            _sendBtn.ForeColor = Color.White;
        }

        // 气泡内颜色随主题更新：重放消息
        if (_chatBox != null && _chatBox.TextLength > 0)
        {
            // The chat text is read back as plain text and appended again through AppendRaw, which
            // gives body text and code blocks the new theme's colors.
            var t = _chatBox.Text;
            _chatBox.Clear();
            AppendRaw(t);
        }
    }

    /// <summary>
    /// Gives a top-bar button the current panel and text colors with a fixed gray border.
    /// </summary>
    private void Styled(Button b)
    {
        b.BackColor = C_PANEL;
        b.ForeColor = C_TEXT;
        b.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 88);
    }

    // ============================================================
    // 聊天主页面
    // ============================================================
    private void BuildChatPage()
    {
        // Builds the sidebar (header, card list, theme bar) and the right side (model bar, chat
        // box, input bar) inside one SplitContainer filling the page.
        _chatPage = new Panel { Dock = DockStyle.Fill, BackColor = C_BG };

        // SplitContainer：左列窄会话列表，右侧聊天区
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterWidth = 1,
            BackColor = C_BG,
            Panel1MinSize = 220,
        };
        _split.Panel1.BackColor = C_PANEL;
        _split.Panel2.BackColor = C_BG;

        // ---- 左侧：品牌头 + 新对话按钮 / 会话列表 / 底部主题按钮 ----
        var sideTop = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = C_PANEL, };
        _brandLabel = new Label
        {
            Text = "Melbera",
            Location = new Point(18, 16),
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold),
            ForeColor = C_TEXT,
            BackColor = Color.Transparent
        };
        _brandSub = new Label
        {
            Text = "AI 助手",
            Location = new Point(20, 48),
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            ForeColor = C_SUB,
            BackColor = Color.Transparent
        };
        _newConvBtn = new Button
        {
            Text = "＋  新对话",
            Location = new Point(12, 66),
            FlatStyle = FlatStyle.Flat,
            BackColor = C_ACCENT,
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 9f),
            Height = 30,
            Cursor = Cursors.Hand
        };
        _newConvBtn.FlatAppearance.BorderSize = 0;
        // Adds a new conversation and selects it, which switches the chat view to it.
        _newConvBtn.Click += (_, _) => NewConversation();
        sideTop.Controls.Add(_brandLabel);
        sideTop.Controls.Add(_brandSub);
        sideTop.Controls.Add(_newConvBtn);
        // Keeps the button 12 pixels from each side and at least 80 wide; a 240-wide header gives
        // a 216-wide button.
        sideTop.Resize += (_, _) => _newConvBtn.Width = Math.Max(80, sideTop.Width - 24);

        // ---- 会话列表：手绘卡片行（左键切换 / 右键菜单），实际选择靠隐藏的 ListBox ----
        _convList = new ListBox
        {
            Visible = false,                      // 只作数据存储和 SelectedIndex 驱动
            IntegralHeight = false,
            Font = new Font("Microsoft YaHei UI", 9.5f)
        };
        // Every selection change goes through here, whether it comes from a card click, a right
        // click, loading, creating or deleting: first the chat view switches, then the cards are
        // recolored.
        _convList.SelectedIndexChanged += (_, _) =>
        {
            SwitchConversation(_convList.SelectedIndex);
            HighlightConvRows();
        };

        _convRows = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            AutoScroll = true,
            WrapContents = false,
            BackColor = C_PANEL,
            Padding = new Padding(8, 8, 8, 0)
        };
        _convRows.Resize += (_, _) =>
        {
            // Cards follow the list width less padding, with 14 more pixels reserved while the
            // vertical scrollbar shows; a client width of 232 gives cards 216 wide, or 202 with
            // the scrollbar.
            int w = Math.Max(60, _convRows.ClientSize.Width -
                                 (_convRows.VerticalScroll.Visible ? 30 : 16));
            foreach (Control c in _convRows.Controls) c.Width = w;
        };

        // 会话卡片右键菜单：重命名 / 删除
        _convMenu = new ContextMenuStrip();
        // Both menu actions work on _convList.SelectedIndex, so whoever opens the menu must select
        // the conversation first.
        _convMenu.Items.Add("重命名", null, (_, _) => RenameConversation());
        _convMenu.Items.Add("删除", null, (_, _) => DeleteConversation());
        _convList.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                int idx = _convList.IndexFromPoint(e.Location);
                if (idx >= 0)
                {
                    _convList.SelectedIndex = idx;
                    _convMenu.Show(_convList, e.Location);
                }
            }
        };

        // ---- 底部贴边按钮 ----
        var themeBar = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = C_PANEL };
        // The theme button exists here only because BuildToolBar ran before this method.
        if (_themeBottom != null)
        {
            _themeBottom.Location = new Point(12, 6);
            _themeBottom.Width = 120;
            themeBar.Controls.Add(_themeBottom);
        }

        // WinForms docks the most recently added control first, so the header takes the top, the
        // theme bar takes the bottom, and the fill-docked card list gets the space left between
        // them.
        _split.Panel1.Controls.Add(_convRows);
        _split.Panel1.Controls.Add(sideTop);
        _split.Panel1.Controls.Add(themeBar);

        // ---- 右侧：顶部模型栏 / 中间聊天区 / 底部输入栏 ----
        _rightWrap = new Panel { Dock = DockStyle.Fill, BackColor = C_BG };
        _topBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = C_BG };
        _modelBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Microsoft YaHei UI", 9f),
            BackColor = C_PANEL,
            ForeColor = C_TEXT,
            FlatStyle = FlatStyle.Flat
        };
        // Index 0 is the quick mode and index 1 the expert mode; ThinkOn reads the index when a
        // request is built.
        _modelBox.Items.AddRange(new object[] { "快速模式", "专家模式" });
        _modelBox.SelectedIndex = 0;
        _topBar.Controls.Add(_modelBox);

        // The web toggle stores its on/off state in Tag, which WebOn reads when a request is
        // built.
        _btnWeb = ToggleButton("联网搜索", false);
        _btnRegen = SmallButton("重新生成");
        _btnCopy = SmallButton("复制回答");
        _btnClear = SmallButton("清空对话");
        _btnRegen.Click += async (_, _) => await Regenerate();
        _btnCopy.Click += (_, _) => CopyLastAnswer();
        _btnClear.Click += (_, _) => ClearConversation();
        _topBar.Controls.AddRange(new Control[] { _btnWeb, _btnRegen, _btnCopy, _btnClear });
        // Lays out the model box, then the four buttons from left to right, each 88 wide at a
        // 96-pixel step: x 180, 276, 372 and 468.
        _topBar.Resize += (_, _) =>
        {
            _modelBox.Location = new Point(18, 11);
            _modelBox.Size = new Size(150, 28);
            int x = 180;
            foreach (var b in new[] { _btnWeb, _btnRegen, _btnCopy, _btnClear })
            { b.Location = new Point(x, 10); b.Size = new Size(88, 28); x += 96; }
        };

        // ---- 中间：聊天区 ----
        _chatBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = C_BG,
            ForeColor = C_TEXT,
            BorderStyle = BorderStyle.None,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = true,
            Font = new Font("Microsoft YaHei UI", 10f)
        };

        // ---- 输入栏：输入框 + 发送按钮 + 说明 ----
        _inputPanel = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = C_BG, };
        _inputBox = new TextBox
        {
            Multiline = true,
            BackColor = C_PANEL,
            ForeColor = C_TEXT,
            BorderStyle = BorderStyle.None,
            Font = new Font("Microsoft YaHei UI", 10.5f),
            PlaceholderText = "给 Melbera 发送消息…（Enter 发送，Shift+Enter 换行）"
        };
        _sendBtn = new Button
        {
            Text = "↑",
            BackColor = C_ACCENT,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold)
        };
        _sendBtn.FlatAppearance.BorderSize = 0;
        _sendBtn.Click += async (_, _) => await SendMessage();
        // Enter sends and is suppressed so no newline reaches the box; Shift+Enter falls through
        // and inserts a newline. While a reply streams, Enter stops it, because SendMessage
        // cancels instead of sending.
        _inputBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                await SendMessage();
            }
        };
        _hintLabel = new Label { Text = "回答由 AI 生成，重要内容请核实。", ForeColor = C_SUB, AutoSize = true, BackColor = Color.Transparent };

        _inputPanel.Controls.Add(_inputBox);
        _inputPanel.Controls.Add(_sendBtn);
        _inputPanel.Controls.Add(_hintLabel);
        // With the panel's 96-pixel height, the input box and the send button are both 64 high,
        // and the hint sits in the 20-pixel strip at y 76.
        _inputPanel.Resize += (_, _) =>
        {
            _inputBox.Location = new Point(12, 10);
            _inputBox.Size = new Size(_inputPanel.Width - 84, _inputPanel.Height - 32);
            _sendBtn.Location = new Point(_inputPanel.Width - 62, 10);
            _sendBtn.Size = new Size(46, _inputPanel.Height - 32);
            _hintLabel.Location = new Point(14, _inputPanel.Height - 20);
        };

        // As in the sidebar, the top bar and the input bar are added after the chat box so they
        // dock first and the chat box fills the rest.
        _rightWrap.Controls.Add(_chatBox);
        _rightWrap.Controls.Add(_inputPanel);
        _rightWrap.Controls.Add(_topBar);

        _split.Panel2.Controls.Add(_rightWrap);

        // SplitContainer 约束："左列 窄 · 右侧 较大"，程序化兜底
        void FitSplit()
        {
            try
            {
                // Widths under 700 are left to the control. The catch absorbs the exception
                // SplitContainer throws when a distance or minimum size conflicts with its current
                // size.
                if (_split.Width < 700) return;
                // The sidebar is set back to 240 pixels on every page resize, so a splitter the
                // user dragged returns to 240 whenever the page is resized.
                if (_split.SplitterDistance != 240) _split.SplitterDistance = 240;
                if (_split.Panel2MinSize != 380) _split.Panel2MinSize = 380;
            }
            catch { }
        }
        _chatPage.Resize += (_, _) => FitSplit();

        _chatPage.Controls.Add(_split);
        Controls.Add(_chatPage);
    }


    private void RoundRegion(Control c, int radius)
    {
    }

    private void UpdateEmptyState()
    {
        // 没有欢迎页，直接空白对话区
    }

    /// <summary>
    /// Tag holds the boolean state. Each click flips it and shows on as an accent border and accent
    /// text, and off as a gray border and normal text.
    /// </summary>
    private Button ToggleButton(string text, bool on)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = C_PANEL, ForeColor = C_TEXT, Tag = on };
        b.FlatAppearance.BorderColor = on ? C_ACCENT : Color.FromArgb(80, 80, 88);
        b.FlatAppearance.BorderSize = 1;
        b.Click += (_, _) =>
        {
            var v = !((bool)b.Tag!);
            b.Tag = v;
            b.FlatAppearance.BorderColor = v ? C_ACCENT : Color.FromArgb(80, 80, 88);
            b.ForeColor = v ? C_ACCENT : C_TEXT;
        };
        return b;
    }

    private Button SmallButton(string text)
    {
        return new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = C_PANEL, ForeColor = C_TEXT };
    }

    /// <summary>
    /// The quota bar starts empty with a range of 0 to 100 until TickAsync reads the usage totals.
    /// </summary>
    private void BuildStatusBar()
    {
        _statusBar = new StatusStrip();
        _statusBar.BackColor = C_PANEL;
        _statusBar.ForeColor = C_SUB;
        _statusBar.SizingGrip = false;
        _statusConn = new ToolStripStatusLabel("未连接");
        _statusUser = new ToolStripStatusLabel("");
        _statusQuota = new ToolStripStatusLabel("");
        _quotaBar = new ToolStripProgressBar { Width = 120, Maximum = 100, Minimum = 0, Value = 0 };
        _statusNote = new ToolStripStatusLabel("");
        _statusBar.Items.AddRange(new ToolStripItem[] { _statusConn, _statusUser, _statusQuota, _quotaBar, _statusNote });
        // Added last of the form's docked controls, the strip is docked first and sits at the
        // bottom below either page.
        Controls.Add(_statusBar);
    }

    private void SetupTimers()
    {
        // The interval starts from CloudConfig and is read again after the cloud check, which may
        // change it.
        _tick = new System.Windows.Forms.Timer { Interval = CloudConfig.PollIntervalMs };
        _tick.Tick += async (_, _) => await TickAsync();
        // The cloud check runs before the timer starts, so a blocked version closes the form
        // and no polling starts. The first tick is then run at once instead of waiting one interval.
        Shown += async (_, _) => { await CloudCheckAsync(); if (IsDisposed) return; _tick.Start(); await TickAsync(); };
    }

    /// <summary>启动时查云端控制台：弱更提醒 / 强更拦截 / 拉取心跳频率。</summary>
    private async Task CloudCheckAsync()
    {
        // Any exception is swallowed, so a failed check lets the window stay open and polling
        // start as usual.
        try
        {
            var (configOk, status, message) = await _api.CheckCloudAsync();
            _tick.Interval = CloudConfig.PollIntervalMs;
            // A blocked status or the force flag always closes the window, whether or not the
            // download page could be opened.
            if (status == "blocked" || CloudConfig.ForceUpdate)
            {
                // 强制更新：拦截，必须更到最新版本才能继续
                var dr = MessageBox.Show(
                    $"当前版本已停止支持，必须更新到最新版本 {CloudConfig.LatestVersion}。\n\n点击“确定”打开下载页面。",
                    "Melbera - 强制更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The download page opens through the shell only when OK is returned; a failure to
                // launch is ignored.
                if (dr == DialogResult.OK) try { Process.Start(new ProcessStartInfo(CloudConfig.DownloadUrl) { UseShellExecute = true }); } catch { }
                Close();
                return;
            }
            // A deprecated status only informs the user: the method returns normally and the Shown
            // handler starts polling.
            if (status == "deprecated")
            {
                // 弱更：提醒升级，用户可继续用
                MessageBox.Show($"当前版本即将停止支持，建议尽快更新到 {CloudConfig.LatestVersion}。",
                    "Melbera - 更新提醒", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch { }
    }

    /// <summary>
    /// Does nothing while the login page shows, so the timer can keep running after a logout
    /// without sending requests. Otherwise it makes three requests in order, for status, usage and
    /// notifications, and a non-200 status stops at the first.
    /// </summary>
    private async Task TickAsync()
    {
        if (_loginPanel.Visible) return;
        try
        {
            var (code, status) = await _api.GetJsonAsync("/api/auth/status");
            // Any non-200 answer, a server error included, is treated as an expired session and
            // sends the user back to login.
            if (code != 200)
            {
                SetConn("会话过期，请重新登录");
                ShowLogin(true);
                return;
            }
            if (status.ValueKind == JsonValueKind.Object && status.TryGetProperty("username", out var un) && un.ValueKind == JsonValueKind.String)
                SetUser(un.GetString()!);
            var (qc, usage) = await _api.GetJsonAsync("/api/usage");
            if (qc == 200 && usage.ValueKind == JsonValueKind.Object &&
                usage.TryGetProperty("remaining", out var rem) && rem.ValueKind == JsonValueKind.Number)
            {
                var remaining = rem.GetInt64();
                _statusQuota.Text = $"额度 {remaining}";
                if (usage.TryGetProperty("total", out var tot) && tot.ValueKind == JsonValueKind.Number)
                {
                    var total = tot.GetInt64();
                    // A positive total becomes the bar's maximum, otherwise 100, and the remaining
                    // amount is clamped into 0 to that maximum. With total 500 and remaining 620,
                    // the bar shows 500 of 500; with remaining -5 it shows 0.
                    _quotaBar.Maximum = total > 0 ? (int)Math.Max(1, total) : 100;
                    _quotaBar.Value = (int)Math.Clamp(remaining, 0, _quotaBar.Maximum);
                }
            }

            // 通知提醒：拉取未读通知
            var (nc, notes) = await _api.GetJsonAsync("/api/notifications");
            if (nc == 200 && notes.ValueKind == JsonValueKind.Array)
            {
                // A notification counts as unread only if it is an object whose read property is
                // false; one with no read property is not counted. A read value that is not a
                // boolean throws, the outer catch swallows it, and the previous count stays on
                // screen.
                int unread = 0;
                foreach (var n in notes.EnumerateArray())
                    if (n.ValueKind == JsonValueKind.Object &&
                        n.TryGetProperty("read", out var r) && !r.GetBoolean()) unread++;
                _unreadNote = unread;
                _statusNote.Text = unread > 0 ? $"未读通知 {unread} 条" : "";
            }
        }
        catch { }
    }

    // ============================================================
    // 会话管理（新建 / 切换 / 重命名 / 删除）
    // ============================================================
    private void NewConversation(bool initial = false)
    {
        // Ids are conv_ followed by the first eight hex digits of a new GUID. The initial
        // conversation gets a default title without using a sequence number; the others take
        // _convSeq and increment it, so the first is 新对话 1.
        var conv = new Conversation { Id = "conv_" + Guid.NewGuid().ToString("N")[..8], Title = initial ? "默认对话" : "新对话 " + (_convSeq++) };
        _convs.Add(conv);
        _convList.Items.Add(_convs[^1].Title);
        RefreshConvRows();
        // Selecting the new last index raises SelectedIndexChanged, which switches the view to the
        // new, empty conversation.
        _convList.SelectedIndex = _convs.Count - 1;
        if (!initial) SetConn("就绪");
        SaveConvs();
    }

    /// <summary>重绘会话卡片列表（左键切换 / 右键菜单）。</summary>
    private void RefreshConvRows()
    {
        // Rebuilds every card from the _convList items instead of updating them in place;
        // SuspendLayout defers layout until all cards are added.
        if (_convRows == null) return;
        _convRows.SuspendLayout();
        _convRows.Controls.Clear();
        _convRowCtl.Clear();
        int w = Math.Max(60, _convRows.ClientSize.Width -
                            (_convRows.VerticalScroll.Visible ? 30 : 16));

        for (int i = 0; i < _convList.Items.Count; i++)
        {
            // idx copies the loop variable, so each card's handlers select their own index rather
            // than the loop's final value.
            int idx = i;
            var row = new Panel
            {
                Height = 34,
                Width = w,
                BackColor = C_PANEL,
                Margin = new Padding(0, 0, 0, 2),
                Cursor = Cursors.Hand
            };
            var title = new Label
            {
                Text = _convList.Items[i]?.ToString() ?? "",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 6, 0),
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = C_SUB,
                Font = new Font("Microsoft YaHei UI", 9.5f),
                Cursor = Cursors.Hand
            };
            row.Controls.Add(title);

            EventHandler select = (_, _) => _convList.SelectedIndex = idx;
            row.Click += select;
            title.Click += select;
            // 右键：立刻选中该会话再弹菜单
            MouseEventHandler rc = (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    _convList.SelectedIndex = idx;
                    // The menu opens at the cursor's screen position, because the event may come
                    // from either the label or the row beneath it.
                    _convMenu.Show(Cursor.Position);
                }
            };
            row.MouseUp += rc;
            title.MouseUp += rc;
            _convRows.Controls.Add(row);
            _convRowCtl.Add(row);
        }

        HighlightConvRows();
        _convRows.ResumeLayout();
    }

    /// <summary>
    /// Relies on _convRowCtl matching the _convList order. The selected card gets a darker or
    /// lighter fill with primary text and the others panel fill with secondary text; the title
    /// label is expected to be each row's first child.
    /// </summary>
    private void HighlightConvRows()
    {
        Color sel = _dark ? Color.FromArgb(46, 46, 54) : Color.FromArgb(222, 224, 230);
        for (int i = 0; i < _convRowCtl.Count; i++)
        {
            bool on = i == _convList.SelectedIndex;
            _convRowCtl[i].BackColor = on ? sel : C_PANEL;
            if (_convRowCtl[i].Controls.Count > 0 && _convRowCtl[i].Controls[0] is Label lb)
                lb.ForeColor = on ? C_TEXT : C_SUB;
        }
    }

    private void SwitchConversation(int idx)
    {
        // Ignores out-of-range indexes and the index already shown, so clicking the open card does
        // not redraw. Before moving, the outgoing conversation takes its title from the list item
        // at the same index.
        if (idx < 0 || idx >= _convs.Count || idx == _curConv) return;
        // 同步当前对话的标题
        if (_curConv >= 0 && _curConv < _convs.Count)
            _convs[_curConv].Title = _convList.Items[_curConv].ToString()!;
        _curConv = idx;
        RenderMessages();
        SetConn("就绪");
    }

    /// <summary>
    /// Shows a modal dialog prefilled with the old title. OK with non-blank text stores the trimmed
    /// title in both the list and the conversation, rebuilds the cards and saves; Cancel or blank
    /// text changes nothing.
    /// </summary>
    private void RenameConversation()
    {
        int idx = _convList.SelectedIndex;
        if (idx < 0) return;
        var old = _convList.Items[idx].ToString()!;
        // The using declaration disposes the dialog and its child controls once the method
        // returns.
        using var f = new Form { Text = "重命名会话", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 110), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = C_PANEL, ForeColor = C_TEXT };
        var tb = new TextBox { Text = old, Location = new Point(12, 12), Width = 296, BackColor = C_BG, ForeColor = C_TEXT };
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(140, 48), Size = new Size(80, 30), BackColor = C_ACCENT, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        ok.FlatAppearance.BorderSize = 0;
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(228, 48), Size = new Size(80, 30), BackColor = C_PANEL, ForeColor = C_TEXT, FlatStyle = FlatStyle.Flat };
        f.Controls.AddRange(new Control[] { tb, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        if (f.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(tb.Text))
        {
            _convList.Items[idx] = tb.Text.Trim();
            _convs[idx].Title = tb.Text.Trim();
            RefreshConvRows();
            SaveConvs();
        }
    }

    /// <summary>
    /// Removes the selected conversation from both lists, rebuilds the cards and saves before
    /// deciding which conversation to show.
    /// </summary>
    private void DeleteConversation()
    {
        int idx = _convList.SelectedIndex;
        if (idx < 0) return;
        _convs.RemoveAt(idx);
        _convList.Items.RemoveAt(idx);
        RefreshConvRows();
        SaveConvs();
        // There is never a state with zero conversations. Deleting the last one immediately adds a
        // fresh default one, which is then shown in place of the deleted messages.
        if (_convs.Count == 0) { _curConv = -1; NewConversation(initial: true); }
        else
        {
            // When the open conversation is deleted, it moves to the one that slid into its slot,
            // or to the new last one. For example, deleting index 2 of 3 opens index 1. It is
            // selected in the hidden list, so its card is highlighted too. Deleting an earlier
            // index shifts _curConv down so it still points at the same conversation.
            if (idx == _curConv) { _curConv = -1; _convList.SelectedIndex = Math.Min(idx, _convs.Count - 1); }
            else if (idx < _curConv) _curConv--;
        }
    }

    /// <summary>
    /// Empties only the shown conversation's messages and keeps its id and title, then saves.
    /// </summary>
    private void ClearConversation()
    {
        if (_curConv < 0 || _curConv >= _convs.Count) return;
        _convs[_curConv].Messages.Clear();
        _chatBox.Clear();
        SaveConvs();
        UpdateEmptyState();
    }

    // ============================================================
    // 登录 / 注册
    // ============================================================
    private async Task DoLogin()
    {
        // The username is trimmed but the password is sent exactly as typed.
        var u = _userBox.Text.Trim();
        var p = _passBox.Text;
        if (u.Length == 0 || p.Length == 0) { _loginStatus.Text = "请填写用户名和密码"; return; }
        // Only the login button is disabled while the request runs; the finally block enables it
        // again on every path.
        _loginBtn.Enabled = false; _loginStatus.Text = "登录中…";
        try
        {
            // Success needs status 200 and an ok field of true. An ok field that is not a boolean
            // throws, and the catch reports it as a network error.
            var (code, result) = await _api.PostJsonAsync("/api/auth/login", new { username = u, password = p });
            if (code == 200 && result.ValueKind == JsonValueKind.Object &&
                result.TryGetProperty("ok", out var okv) && okv.GetBoolean())
            {
                _username = u;
                // The session is written to disk only after a confirmed login, so
                // RestoreSessionAsync can reuse it on the next start.
                _api.SaveSession(SessionPath);
                SetUser(u);
                SetConn("已连接");
                ShowLogin(false);
                _ = TickAsync();
                return;
            }

            // Shows the server's error string when the body has one, otherwise a generic failure
            // message.
            string err = "登录失败";
            if (result.ValueKind == JsonValueKind.Object &&
                result.TryGetProperty("error", out var ev) && ev.ValueKind == JsonValueKind.String)
                err = ev.GetString()!;
            _loginStatus.Text = err;
        }
        catch (Exception ex)
        { _loginStatus.Text = "网络错误：" + ex.Message; }
        finally { _loginBtn.Enabled = true; }
    }

    /// <summary>
    /// Checks run in this order: username and password present, phone format, username length,
    /// matching passwords; the first failed check shows its message and stops.
    /// </summary>
    private async Task DoRegister()
    {
        var ph = _phoneBox.Text.Trim();
        var u  = _userBox.Text.Trim();
        var p  = _passBox.Text;
        var p2 = _pass2Box.Text;
        if (u.Length == 0 || p.Length == 0) { _loginStatus.Text = "注册需要用户名和密码"; return; }
        // The phone must be exactly 11 digits and start with 1: 13800000000 passes, while
        // 23800000000 or a 10-digit number fails.
        if (!Regex.IsMatch(ph, @"^1\d{10}$"))
        { _loginStatus.Text = "请填 11 位手机号，一个手机号只能注册一个账号"; return; }
        // Length counts UTF-16 code units, so a username of two Chinese characters passes.
        if (u.Length < 2) { _loginStatus.Text = "用户名至少 2 个字"; return; }
        if (p != p2) { _loginStatus.Text = "两次密码不一致"; return; }
        _registerBtn.Enabled = false; _loginStatus.Text = "注册中…";
        try
        {
            var (code, result) = await _api.PostJsonAsync("/api/auth/register", new { phone = ph, username = u, password = p, confirm = p2, agree = true, phoneModel = "0", clientVersion = "7.2.0" });
            if (code == 200 && result.ValueKind == JsonValueKind.Object &&
                result.TryGetProperty("ok", out var okv) && okv.GetBoolean())
            {
                _loginStatus.Text = "注册成功，正在自动登录…";
                // DoLogin reads the username and password from the same boxes, which stay filled
                // until a login succeeds, so the new account logs in without retyping.
                await DoLogin();             // 等待登录完成后再结束
                return;
            }
            string err = "注册失败";
            if (result.ValueKind == JsonValueKind.Object &&
                result.TryGetProperty("error", out var ev) && ev.ValueKind == JsonValueKind.String)
                err = ev.GetString()!;
            _loginStatus.Text = err;
        }
        catch (Exception ex)
        { _loginStatus.Text = "网络错误：" + ex.Message; }
        finally { _registerBtn.Enabled = true; }
    }

    // ============================================================
    // 聊天
    // ============================================================
    private bool ThinkOn    => _modelBox.SelectedIndex >= 1;       // 专家模式开启思考
    private bool TaskMode   => _modelBox.SelectedIndex == 2;       // 任务模式
    /// <summary>
    /// A Tag that is not a boolean counts as off.
    /// </summary>
    private bool WebOn      => _btnWeb.Tag is bool w && w;

    /// <summary>
    /// While a reply streams, a call only cancels it and returns. Otherwise the user message is
    /// added to the conversation before the body is built, so the request already carries it, and
    /// the reply is streamed into the chat box and stored at the end.
    /// </summary>
    private async Task SendMessage()
    {
        if (_streaming) { _cts?.Cancel(); return; }
        var text = _inputBox.Text.Trim();
        // Empty or whitespace-only input is ignored and left in the box.
        if (text.Length == 0) return;
        _inputBox.Clear();
        // With no valid conversation selected, a default one is created and selected first, which
        // makes _curConv valid for the next line.
        if (_curConv < 0 || _curConv >= _convs.Count) NewConversation(initial: true);
        var conv = _convs[_curConv];
        conv.Messages.Add(new Msg { Role = "user", Content = text });
        AppendChat("你", text);
        UpdateEmptyState();

        _streaming = true;
        _sendBtn.Text = "■";
        SetConn(ThinkOn ? "深度思考中…" : "生成中…");

        _cts = new CancellationTokenSource();
        // The whole message history of the conversation is sent every time, not only the new
        // message.
        var body = new
        {
            messages = conv.Messages.ConvertAll(m => new { m.Role, m.Content }),
            modelMode = "",
            conversationId = conv.Id,
            deepThinking = false,
            thinking = ThinkOn,
            taskMode = TaskMode,
            useWeb = WebOn
        };

        var sb = new StringBuilder();
        // The reply is written to the chat view only while its conversation is the one shown.
        bool OnScreen() => _convs.IndexOf(conv) == _curConv;
        // start marks where the reply label begins in the chat box; RedrawReply deletes from there
        // to the end and writes the label and the whole reply so far.
        int start = _chatBox.TextLength;
        AppendChatRaw("Melbera：");
        try
        {
            // Each chunk extends the accumulated reply; a stop through the token surfaces as
            // OperationCanceledException.
            await foreach (var chunk in _api.ChatStreamAsync(body, _cts.Token))
            {
                // A chunk starting with [ERR] ends the stream. Its text after the five-character
                // marker is shown but not stored, while text received before it is still saved as
                // the reply.
                if (chunk.StartsWith("[ERR]"))
                {
                    // 在只读聊天框里用系统符号标记（不带表情）
                    if (OnScreen()) AppendChatRaw("\n[服务端错误] " + chunk.Substring(5) + "\n");
                    break;
                }
                sb.Append(chunk);
                // start is updated from RedrawReply, which clamps it when the view was redrawn
                // after a conversation switch.
                if (OnScreen()) start = RedrawReply(start, sb.ToString());
            }
            // An empty reply adds no assistant message.
            if (sb.Length > 0) conv.Messages.Add(new Msg { Role = "assistant", Content = sb.ToString() });
            if (OnScreen()) AppendRaw("\n\n");
            SetConn("已连接");
        }
        catch (OperationCanceledException)
        {
            // A stopped reply keeps whatever text arrived before the stop.
            if (sb.Length > 0) conv.Messages.Add(new Msg { Role = "assistant", Content = sb.ToString() });
            if (OnScreen()) AppendRaw("\n[已停止]\n\n");
            SetConn("已连接");
        }
        catch (Exception ex)
        {
            // Any other error drops the partial reply; only the notice is shown.
            if (OnScreen()) AppendRaw("\n[网络错误] " + ex.Message + "\n\n");
            SetConn("连接中断");
        }
        finally
        {
            // Runs on every path: restores the send button, disposes the token source, and saves
            // whatever was added to the conversation.
            _streaming = false;
            _sendBtn.Text = "↑";
            _cts?.Dispose();
            _cts = null;
            SaveConvs();
            UpdateEmptyState();
        }
    }

    /// <summary>重新生成：把最后一条助手回复去掉，让模型基于当前上下文再生成一次。</summary>
    private async Task Regenerate()
    {
        // Does nothing while another reply streams, whereas SendMessage cancels in that case.
        if (_streaming) return;
        if (_curConv < 0 || _curConv >= _convs.Count) return;
        var conv = _convs[_curConv];
        if (conv.Messages.Count == 0) return;
        // 最后一条是助手回复就先去掉
        if (conv.Messages[^1].Role == "assistant")
            conv.Messages.RemoveAt(conv.Messages.Count - 1);
        // Returns when removing the last assistant reply leaves nothing to send.
        if (conv.Messages.Count == 0) return;

        // Redrawing from the stored messages removes the dropped reply from the view before the
        // new one streams in.
        RenderMessages();
        _streaming = true;
        _sendBtn.Text = "■";
        SetConn(ThinkOn ? "深度思考中…" : "生成中…");
        _cts = new CancellationTokenSource();
        var body = new
        {
            messages = conv.Messages.ConvertAll(m => new { m.Role, m.Content }),
            modelMode = "",
            conversationId = conv.Id,
            deepThinking = false,
            thinking = ThinkOn,
            taskMode = TaskMode,
            useWeb = WebOn
        };
        var sb = new StringBuilder();
        bool OnScreen() => _convs.IndexOf(conv) == _curConv;
        int start = _chatBox.TextLength;
        AppendChatRaw("Melbera：");
        try
        {
            await foreach (var chunk in _api.ChatStreamAsync(body, _cts.Token))
            {
                if (chunk.StartsWith("[ERR]"))
                {
                    if (OnScreen()) AppendChatRaw("\n[服务端错误] " + chunk.Substring(5) + "\n");
                    break;
                }
                sb.Append(chunk);
                if (OnScreen()) start = RedrawReply(start, sb.ToString());
            }
            if (sb.Length > 0) conv.Messages.Add(new Msg { Role = "assistant", Content = sb.ToString() });
            if (OnScreen()) AppendRaw("\n\n");
            SetConn("已连接");
        }
        catch (OperationCanceledException)
        {
            // A stopped regeneration stores no partial text, unlike a stopped SendMessage.
            if (OnScreen()) AppendRaw("\n[已停止]\n\n");
            SetConn("已连接");
        }
        catch (Exception ex)
        {
            if (OnScreen()) AppendRaw("\n[网络错误] " + ex.Message + "\n\n");
            SetConn("连接中断");
        }
        finally
        {
            _streaming = false;
            _sendBtn.Text = "↑";
            _cts?.Dispose();
            _cts = null;
            SaveConvs();
        }
    }

    /// <summary>复制当前会话的最后一条助手回复到剪贴板。</summary>
    private void CopyLastAnswer()
    {
        // Searches from the end, so the newest assistant message is copied; a conversation with
        // none only updates the status text.
        if (_curConv < 0 || _curConv >= _convs.Count) return;
        var msgs = _convs[_curConv].Messages;
        for (int i = msgs.Count - 1; i >= 0; i--)
        {
            if (msgs[i].Role == "assistant")
            {
                Clipboard.SetText(msgs[i].Content);
                SetConn("已复制回答");
                return;
            }
        }
        SetConn("暂无回答可复制");
    }

    // 发给服务端的 Markdown 保持原样；本地显示时代码围栏变等宽块，其余原样。

    private void AppendChat(string who, string content)
    {
        // The speaker label goes through AppendChatRaw for the bold accent style, and the content
        // through AppendRaw for code fence handling.
        AppendChatRaw(who + "：");
        AppendRaw(content + "\n\n");    // 内容 + 空行，段间距靠这两个换行
    }

    /// <summary>流式回复：每到一段就从回复开头整段重画，跨段的 ``` 围栏仍成一个代码块。</summary>
    private int RedrawReply(int start, string reply)
    {
        // After a switch away and back the view holds only the history, so the reply starts at
        // its end.
        start = Math.Min(start, _chatBox.TextLength);
        // Selecting from start to the end and replacing it with an empty string deletes the
        // previous rendering. For example, with start 120 and 40 characters after it, characters
        // 120 to 159 go before the label and the whole reply are appended again.
        _chatBox.Select(start, _chatBox.TextLength - start);
        _chatBox.SelectedText = "";
        AppendChatRaw("Melbera：");
        AppendRaw(reply);
        return start;
    }

    private void AppendChatRaw(string text)
    {
        // The caret moves to the end and the style is set before appending, so only the new text
        // is bold and accent colored; the reset afterwards makes later appends regular body text.
        _chatBox.SelectionStart = _chatBox.TextLength;
        _chatBox.SelectionColor = C_ACCENT;
        _chatBox.SelectionFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
        _chatBox.AppendText(text);
        _chatBox.SelectionColor = C_TEXT;
        _chatBox.SelectionFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
    }

    /// <summary>
    /// Text without a backtick is appended in one step. Otherwise the text is walked fence by
    /// fence: text before a fence goes to AppendInline, and the inner text of a closed fence,
    /// stripped of surrounding line breaks, goes to AppendCodeBlock.
    /// </summary>
    private void AppendRaw(string text)
    {
        _chatBox.SelectionStart = _chatBox.TextLength;
        _chatBox.SelectionColor = C_TEXT;
        _chatBox.SelectionFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
        if (!text.Contains("`"))
        {
            _chatBox.AppendText(text);
            _chatBox.ScrollToCaret();
            return;
        }
        int i = 0;
        var rest = new StringBuilder();
        while (i < text.Length)
        {
            // Trace for a```x```b: fence is 1, close is 5, the code is x and i becomes 8; no fence
            // follows, so b is collected as rest.
            int fence = text.IndexOf("```", i, StringComparison.Ordinal);
            if (fence < 0) { rest.Append(text.Substring(i)); break; }
            AppendInline(text.Substring(i, fence - i));
            int close = text.IndexOf("```", fence + 3, StringComparison.Ordinal);
            // An unclosed fence sends everything from it on, markers included, to the code block.
            // Mid-stream this shows partial code as a block until the closing fence arrives.
            if (close < 0) { AppendCodeBlock(text.Substring(fence)); break; }
            var code = text.Substring(fence + 3, close - fence - 3).Trim('\r', '\n');
            AppendCodeBlock(code);
            i = close + 3;
        }
        // rest holds only the text after the last closed fence, or the whole text when it has
        // backticks but no triple fence.
        if (rest.Length > 0) _chatBox.AppendText(rest.ToString());
        _chatBox.ScrollToCaret();
    }

    private void AppendInline(string text)
    {
        // 气泡底色和页面底色相同，这里只区分文字颜色/样式
        _chatBox.SelectionColor = C_TEXT;
        _chatBox.SelectionFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
        _chatBox.AppendText(text);
    }

    /// <summary>代码块：等宽字体 + 代码底色。</summary>
    private void AppendCodeBlock(string code)
    {
        // The code is wrapped in line breaks so the block starts and ends on its own lines;
        // background, color and font are then restored so later text is not styled as code.
        _chatBox.SelectionStart = _chatBox.TextLength;
        _chatBox.SelectionBackColor = C_CODEBG;
        _chatBox.SelectionColor = _dark ? Color.FromArgb(210, 225, 250) : Color.FromArgb(40, 60, 110);
        _chatBox.SelectionFont = new Font("Consolas", 9.5f, FontStyle.Regular);
        _chatBox.AppendText("\n" + code + "\n");
        _chatBox.SelectionBackColor = C_BG;
        _chatBox.SelectionColor = C_TEXT;
        _chatBox.SelectionFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
    }

    // ============================================================
    // 底部状态
    // ============================================================
    private void SetConn(string text) => _statusConn.Text = text;
    private void SetUser(string user) => _statusUser.Text = $"账号：{user}";

    /// <summary>
    /// Cancels a streaming reply and stops polling before disposing the API client, so no later
    /// timer tick starts a request on the disposed client.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cts?.Cancel();
        _tick?.Stop();
        _api.Dispose();
        base.OnFormClosing(e);
    }

    // ---------- 内部数据结构 ----------

    // 每个会话独立一份消息记录，互不干扰；删除只影响自己。
    private sealed class Conversation
    {
        /// <summary>
        /// Id is sent as conversationId with every request and saved to disk; Title mirrors the
        /// ListBox item at the same index.
        /// </summary>
        public string Id = "";
        public string Title = "";
        /// <summary>
        /// The list object is never replaced; clearing, regenerating and sending all edit it in
        /// place.
        /// </summary>
        public readonly List<Msg> Messages = new();
    }

    /// <summary>本地持久化的 DTO（JSON 用）。</summary>
    private sealed class ConvDto
    {
        /// <summary>
        /// The properties are nullable, so keys missing from the file load as null and LoadConvs
        /// fills in defaults.
        /// </summary>
        public string? Id { get; set; }
        public string? Title { get; set; }
        public List<Msg>? Messages { get; set; }
    }

    private struct Msg
    {
        /// <summary>
        /// The roles in use are user and assistant; RenderMessages, Regenerate and CopyLastAnswer
        /// branch on these exact strings.
        /// </summary>
        public string Role;
        public string Content;
    }
}
