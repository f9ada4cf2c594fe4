/*
 * Runs a chat dialog for an AI assistant service. The constructor builds a header with quota and a
 * hand-off button, a sidebar with new-conversation, recent and topic rows, and a chat pane with
 * bubbles and an input row. When the form is first shown it loads the quota and then the recent
 * list. Sending, opening an old conversation and rating each call AssistantClient inside Task.Run,
 * or use the Options fakes, then update controls after an IsDisposed check. The handlers share
 * _conv, _topic, the _busy and _blocked flags and the _log transcript, and SyncSend recomputes
 * button states after each change to them.
 */
using System.Drawing.Drawing2D;
using CyvoBex.Licensing;

namespace CyvoBex.Launcher;

/// <summary>Hộp thoại hỏi đáp với trợ lý AI.</summary>
internal sealed class FormAssistant : Form
{
    /// <summary>
    /// W and H set the initial client size. SideW is the sidebar column width, and sidebar rows are
    /// SideW - 24 wide to fit inside its 12 px padding on each side. RowH is the height of the
    /// new-conversation and send buttons.
    /// </summary>
    private const int W = 720, H = 520, SideW = 180, RowH = 26;
    private readonly Options _o;
    private readonly AssistantClient _client;

    /// <summary>
    /// Null means the next send starts a new conversation; it is set from each successful chat
    /// response and when a recent conversation opens.
    /// </summary>
    private Guid? _conv;
    /// <summary>
    /// Index into AssistantStrings.TopicNames and TopicQuestions, and also the control index of the
    /// matching row in _topics; it starts at 0.
    /// </summary>
    private int _topic;
    /// <summary>
    /// _busy is true while a chat or a conversation load is in flight and blocks sending, switching
    /// topic, starting a new conversation and opening another. _blocked is set by a 403 quota reply
    /// and is never cleared.
    /// </summary>
    private bool _busy, _blocked;
    /// <summary>
    /// Holds the chat rows, or the empty screen built by ShowEmpty.
    /// </summary>
    private readonly FlowLayoutPanel _list = new();
    /// <summary>
    /// Each conversation row's Name is its id string so MarkRecent can match it against _conv; note
    /// labels keep an empty Name.
    /// </summary>
    private readonly FlowLayoutPanel _recent = new();
    private readonly FlowLayoutPanel _topics = new();
    private readonly TextBox _input = new();
    private readonly Panel _inputBox = new();
    private readonly UiButton _send = UiButtons.Primary("Gửi"), _handOff = UiButtons.Secondary("Chuyển cho admin"), _new = UiButtons.Secondary("+ Cuộc mới");
    private readonly CheckBox _attach = new();
    private readonly Label _quota = new();
    /// <summary>
    /// Plain-text turns for Transcript. SendAsync appends the question before the request and
    /// removes it again on failure.
    /// </summary>
    private readonly List<(string Who, string Text)> _log = [];
    private readonly ToolTip _tip = new();

    public FormAssistant(Options o)
    {
        _o = o;
        // Falls back to a fixed local address when ApiUrl is null.
        _client = new AssistantClient(o.ApiUrl ?? "http://127.0.0.1:9");
        UiTheme.Attach(this);

        Text = "Trợ lý CyvoBex";
        if (o.Icon is not null) Icon = o.Icon;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Body;
        BackColor = UiColors.Background;
        ForeColor = UiColors.Text;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        ShowInTaskbar = false;
        ClientSize = new Size(W, H);
        MinimumSize = new Size(600, 420);

        // Three rows: a 32 px header, a 1 px divider line, then the body taking the remaining
        // height.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = UiColors.Background };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(Line(), 0, 1);

        // Sidebar column, a 1 px divider column, then the chat pane filling the rest.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, BackColor = UiColors.Background };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SideW));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.Controls.Add(BuildSide(), 0, 0);
        body.Controls.Add(Line(), 1, 0);
        body.Controls.Add(BuildChat(), 2, 0);
        root.Controls.Add(body, 0, 2);
        Controls.Add(root);

        // Runs after BuildChat so _list exists. With an empty input, SyncSend leaves the send
        // button disabled.
        ShowEmpty();
        SyncSend();

        // The awaits are sequential, so the quota, which may block the dialog and replace the list
        // with an error bubble, always loads before the recent list.
        Shown += async (_, _) =>
        {
            _input.Focus();
            await LoadQuotaAsync();
            await LoadRecentAsync();
        };
    }

    // Đường kẻ bằng Panel 1 px.
    private static Control Line() => new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = UiColors.Border };

    /// <summary>Tiêu đề, quota và nút chuyển cho admin.</summary>
    private Control BuildHeader()
    {
        // The 100% second column is a spacer that pushes the quota label and hand-off button to
        // the right edge.
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(12, 0, 12, 0),
            BackColor = UiColors.Surface,
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        bar.Controls.Add(new Label { Text = "Trợ lý AI", Font = UiFonts.Heading, AutoSize = true, Anchor = AnchorStyles.Left, Margin = Padding.Empty, BackColor = UiColors.Surface, ForeColor = UiColors.Text }, 0, 0);
        _quota.AutoSize = true;
        _quota.ForeColor = UiColors.TextSub;
        _quota.BackColor = UiColors.Surface;
        _quota.Anchor = AnchorStyles.Right;
        _quota.Margin = new Padding(0, 0, 8, 0);
        _quota.Text = "Đang tải…";
        bar.Controls.Add(_quota, 2, 0);

        _handOff.AutoSize = true;
        _handOff.MinimumSize = new Size(0, 22);
        _handOff.Height = 22;
        _handOff.Anchor = AnchorStyles.Right;
        _handOff.Margin = Padding.Empty;
        // Hidden when no HandOff callback is supplied. A click passes the transcript as it stands
        // at that moment.
        _handOff.Visible = _o.HandOff is not null;
        _tip.SetToolTip(_handOff, "Mở hộp Góp ý với nội dung cuộc trò chuyện này để gửi admin kèm log.");
        _handOff.Click += (_, _) => _o.HandOff?.Invoke(Transcript());
        bar.Controls.Add(_handOff, 3, 0);
        return bar;
    }

    /// <summary>Sidebar trái: Cuộc mới, Gần đây, Chủ đề.</summary>
    private Control BuildSide()
    {
        // 156 px: SideW minus the sidebar's 12 px left and right padding.
        const int d = SideW - 24;
        var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Margin = Padding.Empty, Padding = new Padding(12), BackColor = UiColors.Surface };
        _new.Size = new Size(d, RowH);
        _new.Margin = new Padding(0, 0, 0, 12);
        // Ignored while busy. It forgets the conversation and transcript, redraws the empty screen
        // for the current topic, clears the recent highlight and re-highlights the topic because
        // _conv is now null.
        _new.Click += (_, _) =>
        {
            if (_busy) return;
            _conv = null;
            _log.Clear();
            ShowEmpty();
            MarkRecent();
            MarkTopics();
            _input.Focus();
        };
        side.Controls.Add(_new);
        side.Controls.Add(Caption("Gần đây"));
        _recent.FlowDirection = FlowDirection.TopDown;
        _recent.WrapContents = false;
        _recent.AutoSize = true;
        _recent.Margin = new Padding(0, 0, 0, 12);
        _recent.BackColor = UiColors.Surface;
        _recent.Controls.Add(SideNote("Đang tải…"));
        side.Controls.Add(_recent);
        side.Controls.Add(Caption("Chủ đề"));
        _topics.FlowDirection = FlowDirection.TopDown;
        _topics.WrapContents = false;
        _topics.AutoSize = true;
        _topics.Margin = Padding.Empty;
        _topics.BackColor = UiColors.Surface;
        for (int i = 0; i < AssistantStrings.TopicNames.Length; i++)
        {
            // The for loop variable is shared across iterations, so each handler captures its own
            // copy of the index.
            int t = i;
            // Choosing a topic also starts a fresh conversation and swaps the suggested questions
            // shown by ShowEmpty.
            _topics.Controls.Add(SideItem(AssistantStrings.TopicNames[i], (_, _) =>
            {
                if (_busy) return;
                _topic = t;
                _conv = null;
                _log.Clear();
                ShowEmpty();
                MarkRecent();
                MarkTopics();
            }));
        }

        // Highlights topic 0 at startup, since _conv is null.
        MarkTopics();
        side.Controls.Add(_topics);
        return side;
    }

    private static Label Caption(string text)
        => new() { Text = text, AutoSize = true, ForeColor = UiColors.TextSub, BackColor = UiColors.Surface, Margin = new Padding(4, 0, 0, 4) };
    private static Label SideNote(string text)
        => new() { Text = text, AutoSize = true, ForeColor = UiColors.TextSub, BackColor = UiColors.Surface, Margin = new Padding(4, 0, 0, 0) };

    /// <summary>Dòng chọn của sidebar — Label tự tô (nền = Raised khi chọn), trỏ tay, gọn hơn nút.</summary>
    private Label SideItem(string text, EventHandler click)
    {
        // A fixed size with AutoSize off keeps every row the same width; SideLabel.OnPaint draws
        // the text with an ellipsis. Tag carries the selected state set by Mark.
        var l = new SideLabel { Text = text, AutoSize = false, AutoEllipsis = true, Size = new Size(SideW - 24, 24), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 4, 0), Margin = new Padding(0, 0, 0, 2), Cursor = Cursors.Hand, BackColor = UiColors.Surface, ForeColor = UiColors.Text, UseMnemonic = false };
        // The hover colour applies only to unselected rows; leaving restores Raised for a selected
        // row, otherwise Surface.
        l.MouseEnter += (_, _) => { if (!Equals(l.Tag, true)) l.BackColor = UiColors.Hover; };
        l.MouseLeave += (_, _) => l.BackColor = Equals(l.Tag, true) ? UiColors.Raised : UiColors.Surface;
        l.Click += click;
        _tip.SetToolTip(l, text);
        return l;
    }

    /// <summary>
    /// Stores the selection in Tag so the hover handlers in SideItem can tell selected rows apart.
    /// </summary>
    private static void Mark(Label l, bool on)
    {
        l.Tag = on;
        l.BackColor = on ? UiColors.Raised : UiColors.Surface;
    }

    /// <summary>
    /// A topic stays highlighted only while no conversation is open, so sending or opening a recent
    /// conversation drops the topic highlight.
    /// </summary>
    private void MarkTopics()
    {
        for (int i = 0; i < _topics.Controls.Count; i++)
            if (_topics.Controls[i] is Label l)
                Mark(l, _conv is null && i == _topic);
    }

    /// <summary>
    /// Only named labels (conversation rows) are touched; the row whose Name equals the current
    /// _conv id is highlighted.
    /// </summary>
    private void MarkRecent()
    {
        foreach (Control c in _recent.Controls)
            if (c is Label l && l.Name.Length > 0)
                Mark(l, _conv is Guid g && l.Name == g.ToString());
    }

    /// <summary>Khung bên phải: lịch sử trò chuyện, dưới cùng là dòng kèm/nhập/gửi.</summary>
    private Control BuildChat()
    {
        // The message list fills the space, then a 1 px line, then a fixed 50 px input row.
        var chat = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, BackColor = UiColors.Background };
        chat.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        chat.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        chat.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
        chat.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

        _list.Dock = DockStyle.Fill;
        _list.FlowDirection = FlowDirection.TopDown;
        _list.WrapContents = false;
        _list.AutoScroll = true;
        _list.BackColor = UiColors.Background;
        _list.Margin = Padding.Empty;
        _list.Padding = new Padding(16, 16, 16, 4);
        // Re-fits row and bubble widths whenever the list changes size.
        _list.Resize += (_, _) => Relayout();
        chat.Controls.Add(_list, 0, 0);

        chat.Controls.Add(Line(), 0, 1);

        var input = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(16, 12, 16, 12), BackColor = UiColors.Background };
        input.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        input.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        input.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        input.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // The checkbox is shown, and starts checked, only when a Context source exists.
        _attach.Text = _o.AttachLabel ?? "Kèm tình trạng";
        _attach.AutoSize = true;
        _attach.Checked = _o.Context is not null;
        _attach.Visible = _o.Context is not null;
        _attach.Anchor = AnchorStyles.Left;
        _attach.Margin = new Padding(0, 0, 8, 0);
        _attach.BackColor = UiColors.Background;
        _attach.ForeColor = UiColors.TextSub;
        _tip.SetToolTip(_attach, _o.AttachTip ?? "Gửi kèm tình trạng các nhân vật (map, đội, việc đang chạy) , các ô đánh đang bật và log 15 phút gần nhất của nhân vật đang chọn để trợ lý chỉ đúng chỗ. Không gửi mật khẩu, tên tài khoản game, địa chỉ IP.");
        input.Controls.Add(_attach, 0, 0);

        _inputBox.Dock = DockStyle.Fill;
        _inputBox.Margin = new Padding(0, 0, 8, 0);
        _inputBox.Padding = new Padding(8, 0, 8, 0);
        _inputBox.BackColor = UiColors.Surface;
        // Draws a 1 px frame around the borderless text box, in the accent colour while the box
        // has focus; the focus handlers below invalidate to repaint it.
        _inputBox.Paint += (_, e) =>
        {
            using var pen = new Pen(_input.Focused ? UiColors.Accent : UiColors.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, _inputBox.Width - 1, _inputBox.Height - 1);
        };
        _inputBox.Resize += (_, _) =>
        {
            // Centres the single-line text box vertically inside the framed panel.
            _input.Top = (_inputBox.Height - _input.Height) / 2;
            _inputBox.Invalidate();
        };
        _inputBox.Click += (_, _) => _input.Focus();
        _input.BorderStyle = BorderStyle.None;
        _input.BackColor = UiColors.Surface;
        _input.ForeColor = UiColors.Text;
        _input.MaxLength = 2000;
        _input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _input.Left = 8;
        _input.Width = 100;
        _input.PlaceholderText = "Nhập câu hỏi…";
        // Enter sends instead of reaching the text box. The call is not awaited, and SendAsync
        // checks its own guards again.
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (_send.Enabled) _ = SendAsync();
            }
        };
        _input.TextChanged += (_, _) => SyncSend();
        _input.GotFocus += (_, _) => _inputBox.Invalidate();
        _input.LostFocus += (_, _) => _inputBox.Invalidate();
        _inputBox.Controls.Add(_input);
        // Keeps an 8 px inset on each side with a width of at least 20; for example a 300 px wide
        // box gives the input x = 8 and width 284.
        _inputBox.Layout += (_, _) => _input.SetBounds(8, (_inputBox.Height - _input.Height) / 2, Math.Max(20, _inputBox.Width - 16), _input.Height);
        input.Controls.Add(_inputBox, 1, 0);

        _send.AutoSize = false;
        _send.Size = new Size(56, RowH);
        _send.Margin = Padding.Empty;
        _send.Anchor = AnchorStyles.Right;
        _send.Click += async (_, _) => await SendAsync();
        input.Controls.Add(_send, 2, 0);
        chat.Controls.Add(input, 0, 2);
        return chat;
    }

    private void SyncSend()
    {
        // Needs at least 2 characters after trimming, the same threshold SendAsync checks, so " a
        // " leaves the button disabled.
        _send.Enabled = !_busy && !_blocked && _input.Text.Trim().Length >= 2;
        _new.Enabled = !_busy;
    }

    // Quota và quyền dùng Trợ lý của gói.
    private async Task LoadQuotaAsync()
    {
        // Fake mode shows a fixed quota and makes no request.
        if (_o.Fake is not null)
        {
            _quota.Text = AssistantStrings.Left(1, 50);
            return;
        }
        ApiResult<AssistantQuota> r;
        try
        {
            // Task.Run keeps the request, including the Token callback, off the UI thread; the
            // await resumes on the UI thread.
            r = await Task.Run(() => _client.QuotaAsync(_o.Token?.Invoke()));
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a NetworkError result so the handling below covers it
            // too.
            r = ApiResult<AssistantQuota>.NetworkError(ex.Message);
        }
        // The form may have closed while the request was running.
        if (IsDisposed) return;
        // Any failure clears the quota text.
        _quota.Text = r.Ok && r.Value is { } ? AssistantStrings.Left(r.Value.Used, r.Value.Limit) : "";
        // Blocks the dialog for its lifetime: input disabled, the list replaced by one danger
        // bubble with the server's message or a default.
        if (r.Status == 403) // gói không có Trợ lý
        {
            _blocked = true;
            _input.Enabled = false;
            SyncSend();
            _list.Controls.Clear();
            AddBubble(false, r.Error?.Message ?? "Gói của bạn chưa có Trợ lý AI.", UiColors.Danger);
        }
    }

    private async Task LoadRecentAsync()
    {
        AssistantConversationItem[]? recent;
        // FakeRecent skips the network entirely.
        if (_o.FakeRecent is not null) recent = _o.FakeRecent;
        else
        {
            ApiResult<AssistantConversationItem[]> r;
            try
            {
                r = await Task.Run(() => _client.RecentAsync(_o.Token?.Invoke()));
            }
            catch (Exception ex)
            {
                r = ApiResult<AssistantConversationItem[]>.NetworkError(ex.Message);
            }
            if (IsDisposed) return;
            if (!r.Ok || r.Value is null)
            {
                // Failure shows a note instead of rows; a successful empty list gets a different
                // note below.
                SetRecent(null, "Không tải được");
                return;
            }
            recent = r.Value;
        }
        SetRecent(recent, "Chưa có cuộc nào trong 24 giờ");
    }

    /// <summary>
    /// Rebuilds the recent list from scratch, then re-applies the highlight so a just-created
    /// conversation shows as selected.
    /// </summary>
    private void SetRecent(AssistantConversationItem[]? items, string emptyText)
    {
        _recent.SuspendLayout();
        // Copies the controls to a list first because Remove changes the collection being walked;
        // each removed control is disposed.
        foreach (var c in _recent.Controls.Cast<Control>().ToList())
        {
            _recent.Controls.Remove(c);
            c.Dispose();
        }
        if (items is null || items.Length == 0)
        {
            _recent.Controls.Add(SideNote(emptyText));
        }
        else
        {
            foreach (var c in items)
            {
                var id = c.ConversationId;
                // Empty titles get a placeholder caption. A click loads that conversation by id.
                var l = SideItem(c.Title.Length > 0 ? c.Title : "(không tên)", async (_, _) => await OpenConversationAsync(id));
                l.Name = id.ToString();
                _recent.Controls.Add(l);
            }
        }
        _recent.ResumeLayout();
        MarkRecent();
    }

    // Cuộc cũ từ Gần đây: vẽ bubble có nút đánh giá, log ghi lại.
    private async Task OpenConversationAsync(Guid id)
    {
        // Ignored while busy and in fake mode. It sets _busy so nothing else can start during the
        // load.
        if (_busy || _o.Fake is not null) return;
        _busy = true;
        SyncSend();
        ApiResult<AssistantTurnItem[]> r;
        try
        {
            r = await Task.Run(() => _client.ConversationAsync(_o.Token?.Invoke(), id));
        }
        catch (Exception ex)
        {
            r = ApiResult<AssistantTurnItem[]>.NetworkError(ex.Message);
        }
        if (IsDisposed) return;
        _busy = false;
        // Only a non-empty turn list replaces the view; an empty array is handled like a failure.
        if (r.Ok && r.Value is { Length: > 0 })
        {
            _conv = id;
            _log.Clear();
            _list.SuspendLayout();
            ClearList();
            foreach (var turn in r.Value)
            {
                // Turns with role "user" are the user's own. Assistant text is stripped of
                // markdown for display, while _log keeps the raw text, which Transcript cleans
                // later.
                var mine = turn.Role == "user";
                var b = AddBubble(mine, mine ? turn.Text : Clean(turn.Text), UiColors.Text);
                // Only assistant turns with a positive id get a rating bar; an existing rating is
                // shown as text instead of buttons.
                if (!mine && turn.Id > 0) AddRating(b, turn.Id, turn.Rating);
                _log.Add((mine ? "Bạn" : "Trợ lý", turn.Text));
            }
            _list.ResumeLayout();
            // Scrolls to the last row so the newest turn is visible.
            if (_list.Controls.Count > 0) _list.ScrollControlIntoView(_list.Controls[^1]);
            MarkRecent();
            MarkTopics();
        }
        else
        {
            // On failure the current view and _conv stay as they were, and an error bubble is
            // appended.
            _o.Log?.Invoke("Trợ lý: mở cuộc cũ lỗi: " + (r.Error?.Message ?? r.Status.ToString()));
            AddBubble(false, "Không mở được cuộc trò chuyện này. Bạn thử lại sau.", UiColors.Danger);
        }
        SyncSend();
    }

    // Màn trống: lời chào và các câu hỏi gợi ý của chủ đề đang chọn.
    private void ShowEmpty()
    {
        // Builds the welcome screen: heading, attach hint, suggestion caption and one button per
        // question of _topic. The "wrap" and "suggest" tags let Relayout resize these controls
        // later.
        _list.SuspendLayout();
        ClearList();
        _list.Controls.Add(new Label { Text = "Hỏi về bot và Launcher", Font = UiFonts.Heading, AutoSize = true, ForeColor = UiColors.Text, BackColor = UiColors.Background, Margin = new Padding(0, 16, 0, 4) });
        // The hint's wording depends on whether a custom AttachLabel was supplied.
        _list.Controls.Add(new Label { Text = _o.AttachLabel is null ? "Tick \"Kèm tình trạng\" để trợ lý xem cài đặt các nhân vật đang chạy và chỉ đúng ô cần đổi." : "Tick \"Kèm thông tin Launcher\" để trợ lý xem bản đã cài, cài đặt chung và log gần nhất.", AutoSize = true, MaximumSize = new Size(RowWidth(), 0), ForeColor = UiColors.TextSub, BackColor = UiColors.Background, Margin = new Padding(0, 0, 0, 16), Tag = "wrap" });
        _list.Controls.Add(new Label { Text = AssistantStrings.Suggest(AssistantStrings.TopicNames[_topic]), AutoSize = true, ForeColor = UiColors.TextSub, BackColor = UiColors.Background, Margin = new Padding(0, 0, 0, 6) });
        foreach (var q in AssistantStrings.TopicQuestions[_topic])
        {
            var b = UiButtons.Secondary(q);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.Padding = new Padding(8, 0, 8, 0);
            // As wide as a row, but never more than 420 px.
            b.Size = new Size(Math.Min(RowWidth(), 420), 28);
            b.Margin = new Padding(0, 0, 0, 6);
            b.Tag = "suggest";
            b.UseMnemonic = false;
            // A suggestion fills the input and sends it through the normal path.
            b.Click += async (_, _) =>
            {
                if (_busy || _blocked) return;
                _input.Text = q;
                await SendAsync();
            };
            _list.Controls.Add(b);
        }
        _list.ResumeLayout();
    }

    /// <summary>
    /// Disposes each removed control; a bubble's Disposed handler also disposes its context menu.
    /// </summary>
    private void ClearList()
    {
        foreach (var c in _list.Controls.Cast<Control>().ToList())
        {
            _list.Controls.Remove(c);
            c.Dispose();
        }
    }

    /// <summary>
    /// Sends the input as one turn: optional context, user bubble, animated placeholder, request,
    /// then the answer or an error placed in that placeholder.
    /// </summary>
    private async Task SendAsync()
    {
        var q = _input.Text.Trim();
        // Checked again because Enter, suggestion buttons and Demo call this directly.
        if (_busy || _blocked || q.Length < 2) return;
        _busy = true;
        SyncSend();
        // Cleared at once; restored from q if the request fails.
        _input.Text = "";

        // Đọc tình trạng để gửi kèm khi ô "Kèm tình trạng" được tick.
        string? ctx = null;
        if (_attach.Checked && _o.Context is not null)
        {
            try
            {
                // Context runs on a background task or on the UI thread depending on ContextOffUi.
                // ContextExtra is called on the UI thread to get a function, which then runs in
                // the background, and its non-empty result is appended after a newline.
                ctx = _o.ContextOffUi ? await Task.Run(_o.Context) : _o.Context();
                if (_o.ContextExtra?.Invoke() is { } extra)
                {
                    var more = await Task.Run(extra);
                    if (more.Length > 0) ctx = ctx + "\n" + more;
                }
            }
            catch (Exception ex)
            {
                // If reading fails, the question is still sent: ctx stays null, or keeps the
                // Context part if only the extra source threw.
                _o.Log?.Invoke("Trợ lý: đọc tình trạng bot lỗi: " + ex.Message);
            }
            if (IsDisposed) return;
        }

        // The first message of a new conversation replaces the welcome screen; otherwise it is
        // appended.
        if (_conv is null && _log.Count == 0) ClearList();
        var mine = AddBubble(true, q, UiColors.Text);
        _log.Add(("Bạn", q));
        // This placeholder bubble later receives the answer or the error text.
        var wait = AddBubble(false, "Đang trả lời…", UiColors.TextSub);
        // Chấm chạy khi đợi trả lời.
        var dots = 0;
        var anim = new System.Windows.Forms.Timer { Interval = 450 };
        // Strips the trailing ellipsis and adds 1 to 3 dots, cycling through ".", "..", "..." and
        // back to "." as dots counts 0, 1, 2, 3.
        anim.Tick += (_, _) => { if (!wait.IsDisposed) wait.Text = "Đang trả lời…".TrimEnd('…', '.') + new string('.', 1 + dots++ % 3); };
        anim.Start();

        var req = new AssistantChatRequest(_conv, q, ctx);
        ApiResult<AssistantChatResponse> r;
        try
        {
            // Fake mode answers synchronously without calling the server.
            r = _o.Fake is not null ? ApiResult<AssistantChatResponse>.Success(_o.Fake(q)) : await Task.Run(() => _client.ChatAsync(_o.Token?.Invoke(), req));
        }
        catch (Exception ex)
        {
            r = ApiResult<AssistantChatResponse>.NetworkError(ex.Message);
        }
        // The timer is disposed before the IsDisposed check so it never outlives the request.
        anim.Dispose();
        if (IsDisposed) return;
        _busy = false;

        // Trả lời được: bubble Trợ lý, nút đánh giá, quota mới; cuộc mới thì tải lại Gần đây.
        // Lỗi: bubble báo lỗi, bỏ câu hỏi khỏi lịch sử và trả lại ô nhập.
        string msg;
        if (r.Ok && r.Value is { })
        {
            // Fresh when the server returns a different id, as on the first send with _conv null;
            // the recent list then reloads so the new conversation appears.
            var fresh = _conv != r.Value.ConversationId;
            _conv = r.Value.ConversationId;
            SetBubble(wait, Clean(r.Value.Answer), UiColors.Text);
            // A new answer starts unrated, so both rating buttons appear.
            if (r.Value.AnswerId > 0) AddRating(wait, r.Value.AnswerId, 0);
            _log.Add(("Trợ lý", r.Value.Answer));
            _quota.Text = AssistantStrings.Left(r.Value.Used, r.Value.Limit);
            MarkTopics();
            if (fresh) await LoadRecentAsync();
            else MarkRecent();
            SyncSend();
            if (!IsDisposed) _input.Focus();
            return;
        }
        // Status 0 and 401 get fixed texts. Other statuses prefer the server's message, and a 429
        // without one gets a slow-down text.
        msg = r.Status switch
        {
            0 => "Không kết nối được máy chủ. Bạn thử lại sau.",
            401 => "Phiên đăng nhập hết hạn — đăng nhập lại rồi thử lại.",
            _ => r.Error?.Message ?? (r.Status == 429 ? "Bạn hỏi nhanh quá — chờ vài phút rồi hỏi tiếp nhé." : "Không kết nối được máy chủ. Bạn thử lại sau."),
        };
        _o.Log?.Invoke("Trợ lý lỗi: " + (r.Error?.Code ?? r.Status.ToString()) + " " + r.Error?.Message);
        SetBubble(wait, msg, UiColors.Danger);
        // Drops the user's question row (the bubble's parent) and its log entry but keeps the
        // error bubble, and puts the question back in the input for a retry.
        var bad = mine.Parent!;
        _list.Controls.Remove(bad);
        bad.Dispose();
        _log.RemoveAt(_log.Count - 1);
        _input.Text = q;
        SyncSend();
        if (!IsDisposed) _input.Focus();
    }

    /// <summary>Thêm bubble hỏi/trả lời; chuột phải để chép nội dung.</summary>
    private Bubble AddBubble(bool mine, string text, Color fore)
    {
        // User rows flow right to left so their bubble sits on the right; the minimum width makes
        // each row span the list.
        var row = new FlowLayoutPanel
        {
            FlowDirection = mine ? FlowDirection.RightToLeft : FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12),
            BackColor = UiColors.Background,
            MinimumSize = new Size(RowWidth(), 0),
        };
        // Only assistant rows get a caption above the bubble.
        if (!mine) row.Controls.Add(new Label { Text = "Trợ lý", AutoSize = true, ForeColor = UiColors.TextSub, Margin = new Padding(2, 0, 0, 4), BackColor = UiColors.Background });
        // User bubbles use the accent fill with no border and always OnAccent text, ignoring fore;
        // assistant bubbles use the surface fill, a border and the given colour.
        var bl = new Bubble(mine ? UiColors.Accent : UiColors.Surface, border: !mine)
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(BubbleWidth(), 0),
            Padding = new Padding(12, 8, 12, 8),
            Margin = Padding.Empty,
            BackColor = UiColors.Background,
            ForeColor = mine ? UiColors.OnAccent : fore,
            UseMnemonic = false,
        };
        // Each bubble gets its own copy menu, disposed together with the bubble.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Chép", null, (_, _) =>
        {
            try
            {
                // Clipboard access can throw; the error is logged and the menu does nothing else.
                Clipboard.SetText(bl.Text);
            }
            catch (Exception ex)
            {
                _o.Log?.Invoke("Trợ lý: chép lỗi: " + ex.Message);
            }
        });
        bl.ContextMenuStrip = menu;
        bl.Disposed += (_, _) => menu.Dispose();
        row.Controls.Add(bl);
        _list.Controls.Add(row);
        _list.ScrollControlIntoView(row);
        return bl;
    }

    /// <summary>Hai nút đánh giá ngắn dưới câu trả lời; chỉ gửi một lần.</summary>
    private void AddRating(Bubble b, long answerId, int rating)
    {
        // The bar goes under the bubble in its row; nothing happens if the bubble is not in a row.
        if (b.Parent is not FlowLayoutPanel row) return;
        var bar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(4, 4, 0, 0), BackColor = UiColors.Background };
        var code = CodeLabel(answerId);
        // A nonzero rating shows as read-only text next to the answer code.
        if (rating != 0)
        {
            bar.Controls.Add(NoteLabel(AssistantStrings.Rated(rating)));
            bar.Controls.Add(code);
            row.Controls.Add(bar);
            return;
        }
        // 1 marks the answer helpful, -1 marks it wrong.
        foreach (var v in new[] { 1, -1 })
        {
            var k = NoteLabel(v > 0 ? "Hữu ích" : "Chưa đúng");
            k.Cursor = Cursors.Hand;
            // Rê chuột vào thì đổi màu.
            k.MouseEnter += (_, _) => k.ForeColor = UiColors.Text;
            k.MouseLeave += (_, _) => k.ForeColor = UiColors.TextSub;
            k.Click += async (_, _) =>
            {
                // Disabling the bar stops a second click while the request runs; afterwards both
                // buttons are replaced by a note, so the answer is rated once per display.
                bar.Enabled = false;
                ApiResult<object> r;
                if (_o.Fake is not null) r = ApiResult<object>.Success(new());
                else
                {
                    try
                    {
                        r = await Task.Run(() => _client.RateAsync(_o.Token?.Invoke(), answerId, v));
                    }
                    catch (Exception ex)
                    {
                        r = ApiResult<object>.NetworkError(ex.Message);
                    }
                }
                // The bar may have been disposed if the list was cleared during the request.
                if (bar.IsDisposed) return;
                var ok = r.Ok;
                if (!ok) _o.Log?.Invoke("Trợ lý: gửi đánh giá lỗi: " + (r.Error?.Message ?? r.Status.ToString()));
                bar.Controls.Clear();
                bar.Controls.Add(NoteLabel(ok ? "Đã ghi nhận, cảm ơn bạn" : "Không gửi được đánh giá"));
                bar.Controls.Add(code);
                bar.Enabled = true;
            };
            bar.Controls.Add(k);
        }
        bar.Controls.Add(code);
        row.Controls.Add(bar);
    }

    /// <summary>Mã câu trả lời, bấm để chép và báo cho admin.</summary>
    private Label CodeLabel(long answerId)
    {
        // The shown text comes from AssistantStrings.Code, but the clipboard always gets "#"
        // followed by the numeric id.
        var code = AssistantStrings.Code(answerId);
        var l = new Label { Text = code, AutoSize = true, ForeColor = UiColors.TextSub, BackColor = UiColors.Background, Margin = new Padding(0, 0, 12, 0), Cursor = Cursors.Hand, UseMnemonic = false };
        _tip.SetToolTip(l, "Bấm để chép mã. Báo mã này cho admin để kiểm câu trả lời nhanh hơn.");
        l.MouseEnter += (_, _) => l.ForeColor = UiColors.Text;
        l.MouseLeave += (_, _) => l.ForeColor = UiColors.TextSub;
        l.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText("#" + answerId);
            }
            catch (Exception ex)
            {
                _o.Log?.Invoke("Trợ lý: chép mã lỗi: " + ex.Message);
                return;
            }
            // Shows a confirmation for 1.5 s; the one-shot timer disposes itself on its first tick
            // and restores the code if the label still exists.
            l.Text = "Đã chép mã";
            var back = new System.Windows.Forms.Timer { Interval = 1500 };
            back.Tick += (_, _) =>
            {
                back.Dispose();
                if (!l.IsDisposed) l.Text = code;
            };
            back.Start();
        };
        return l;
    }

    /// <summary>
    /// Reuses the placeholder bubble and scrolls its row into view.
    /// </summary>
    private void SetBubble(Bubble b, string text, Color fore)
    {
        b.Text = text;
        b.ForeColor = fore;
        _list.ScrollControlIntoView(b.Parent);
    }

    /// <summary>Bỏ markdown đơn giản (** và __ in đậm, # tiêu đề đầu dòng).</summary>
    internal static string Clean(string? s)
        => System.Text.RegularExpressions.Regex.Replace(
               System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\*\*|__", ""),
               @"(?m)^#{1,6}\s*", "")
           .Trim();

    /// <summary>
    /// The list's client width minus its 32 px horizontal padding, the scrollbar width and 2, never
    /// below 100. With width 520 and a 17 px scrollbar: 520 - 32 - 17 - 2 = 469, and BubbleWidth
    /// gives (int)(469 × 0.82) = 384.
    /// </summary>
    private int RowWidth() => Math.Max(100, _list.ClientSize.Width - _list.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
    private int BubbleWidth() => (int)(RowWidth() * 0.82);

    /// <summary>Canh lại độ rộng các dòng khi khung đổi cỡ.</summary>
    private void Relayout()
    {
        // Layout is suspended so the resizes apply in a single pass.
        _list.SuspendLayout();
        foreach (Control c in _list.Controls)
        {
            // The tags set in ShowEmpty pick how each control is resized; any other
            // FlowLayoutPanel is treated as a chat row.
            if (Equals(c.Tag, "wrap")) c.MaximumSize = new Size(RowWidth(), 0);
            else if (Equals(c.Tag, "suggest")) c.Width = Math.Min(RowWidth(), 420);
            else if (c is FlowLayoutPanel row)
            {
                row.MinimumSize = new Size(RowWidth(), 0);
                foreach (Control x in row.Controls)
                    if (x is Bubble) x.MaximumSize = new Size(BubbleWidth(), 0);
            }
        }
        _list.ResumeLayout();
    }

    /// <summary>Nội dung cuộc trò chuyện dạng chữ để chuyển cho admin.</summary>
    private string Transcript()
    {
        // A header line, then one "who: text" line per turn with markdown stripped, trimmed at the
        // end.
        var sb = new System.Text.StringBuilder("Trò chuyện với Trợ lý (chuyển cho admin):").AppendLine();
        foreach (var (who, text) in _log) sb.AppendLine(who + ": " + Clean(text));
        return sb.ToString().Trim();
    }

    /// <summary>Bản demo: trả lời và danh sách gần đây giả, không gọi máy chủ.</summary>
    internal static FormAssistant Demo(bool ask = true)
    {
        // Demo options: a sample context, a no-op hand-off, three fake recent items and a fixed
        // fake answer. Each fake reply carries a new Guid, so every send counts as fresh and
        // reloads the fake recent list.
        var f = new FormAssistant(new Options
        {
            Context = () => "pid 1 · HiệpKháchA · Hoàng Long Động · farm tắt",
            HandOff = _ => { },
            FakeRecent =
            [
                new(Guid.NewGuid(), "Chạy Thủy Lao có auto dùng phù về Tô Châu không?", DateTime.UtcNow),
                new(Guid.NewGuid(), "Tô Châu Q1 không vào được", DateTime.UtcNow),
                new(Guid.NewGuid(), "Sao nhân vật không đánh quái?", DateTime.UtcNow),
            ],
            Fake = q => new AssistantChatResponse(Guid.NewGuid(),
                "Nhân vật HiệpKháchA đang bật Đánh theo key nhưng chưa có ai làm key, nên đứng chờ. Bạn làm thế này:\n" +
                "1. Chuột phải dòng HiệpKháchA ▸ Chế độ đánh ▸ Chế độ nhanh ▸ Train.\n" +
                "2. Tick dòng nhân vật để bật auto.", 50, 2, 0)
        });
        // Registered after the constructor's own Shown handler, which runs first, so the sample
        // question is sent after the quota and recent list load.
        if (ask) f.Shown += async (_, _) =>
        {
            f._input.Text = "Sao nhân vật không đánh quái?";
            await f.SendAsync();
        };
        return f;
    }

    // Chữ nhỏ dưới bubble.
    internal static Label NoteLabel(string text)
        => new() { Text = text, AutoSize = true, ForeColor = UiColors.TextSub, BackColor = UiColors.Background, Margin = new Padding(0, 0, 12, 0) };

    /// <summary>Dòng chọn ở sidebar — tự vẽ chữ một dòng, dài thì cắt bằng dấu ….</summary>
    private sealed class SideLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Inset by the horizontal padding and drawn on a single line, cut with an ellipsis;
            // NoPrefix keeps "&" literal.
            var r = new Rectangle(Padding.Left, 0, Width - Padding.Horizontal, Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, r, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>Bubble bo góc — tự vẽ nền, bật double buffer để không nháy.</summary>
    internal sealed class Bubble : Label
    {
        private readonly Color _fill;
        private readonly bool _border;

        public Bubble(Color fill, bool border)
        {
            _fill = fill;
            _border = border;
            // Double buffering with all painting done in WM_PAINT and a redraw on every resize
            // keeps the rounded background from flickering as text wraps.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The base call fills the whole rectangle with BackColor, which is what shows in the
            // corners outside the rounded shape.
            base.OnPaintBackground(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            // AddArc takes this as the arc's width and height, so each corner has a radius of 10
            // px.
            const int rad = 20;
            using var path = new GraphicsPath();
            // The four corners are added clockwise from the top-left and CloseFigure joins them,
            // giving one rounded rectangle for both fill and border.
            path.AddArc(r.X, r.Y, rad, rad, 180, 90);
            path.AddArc(r.Right - rad, r.Y, rad, rad, 270, 90);
            path.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0, 90);
            path.AddArc(r.X, r.Bottom - rad, rad, rad, 90, 90);
            path.CloseFigure();
            using var fill = new SolidBrush(_fill);
            e.Graphics.FillPath(fill, path);
            if (_border)
            {
                using var pen = new Pen(UiColors.Border);
                e.Graphics.DrawPath(pen, path);
            }
        }
    }

    /// <summary>
    /// Filled in by the caller; every field is optional.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Called for each request, inside the background task.
        /// </summary>
        public Func<string?>? Token;
        public string? ApiUrl;
        /// <summary>Tình trạng để gửi kèm câu hỏi; null thì ẩn ô kèm.</summary>
        public Func<string>? Context;
        /// <summary>Đọc Context trong Task nền thay vì trên luồng UI.</summary>
        public bool ContextOffUi;
        /// <summary>Nguồn tình trạng thêm, đọc trong Task nền và nối sau Context.</summary>
        public Func<Func<string>?>? ContextExtra;
        /// <summary>Chuyển cho admin (mở hộp Góp ý kèm log). Null thì ẩn nút.</summary>
        public Action<string>? HandOff;
        /// <summary>Ghi lỗi; null thì bỏ qua.</summary>
        public Action<string>? Log;
        /// <summary>
        /// Applied to the form only when not null.
        /// </summary>
        public Icon? Icon;
        /// <summary>Demo: trả lời giả, không gọi API.</summary>
        public Func<string, AssistantChatResponse>? Fake;
        /// <summary>Demo: danh sách gần đây giả, không gọi API.</summary>
        public AssistantConversationItem[]? FakeRecent;
        /// <summary>Nhãn và chú thích của ô kèm tình trạng; null thì dùng mặc định.</summary>
        public string? AttachLabel, AttachTip;
    }
}
