/*
 * Builds a WinForms dialog that collects a feedback or bug report, optionally with logs and
 * screenshots, and posts it through FeedbackClient. The constructor lays out controls from an
 * Options object, whose delegates decide what appears: TopicFiles turns the category box into a
 * detailed menu with a header entry, Characters adds a character picker, and LogsAt adds an
 * incident-time selector beside the log checkbox. UpdateCount and SetBusy enable Send only when a
 * category is chosen and the trimmed text has at least MinLen characters. SendAsync gathers
 * attachments on a worker thread, keeping the game shot and topic files within MaxSendBytes, then
 * reports the result. After a successful send, _done turns Send into a close button.
 */
using System.Diagnostics;
using CyvoBex.Licensing;

namespace CyvoBex.Launcher.UI;

/// <summary>
/// Hộp góp ý / báo lỗi — dùng chung cho Bot và Launcher. Có thể kèm log, ảnh chụp cửa sổ bot
/// và ảnh cửa sổ game của nhân vật gặp lỗi.
/// </summary>
internal sealed class FormFeedback : Form
{
    /// <summary>
    /// MinLen is checked against the trimmed text, MaxLen caps both typed and prefilled text, and W
    /// is the fixed width of the single root column and of the status label.
    /// </summary>
    private const int MinLen = 10, MaxLen = 4000, W = 400;
    /// <summary>
    /// Only the game screenshot and the topic files are measured against this: the game shot is
    /// dropped if it would push the running total over, and TopicFiles receives whatever remains.
    /// </summary>
    private const long MaxSendBytes = 5_177_344;   // trần tổng dung lượng tệp đính kèm

    private readonly Options _o;
    private readonly FeedbackClient _client;
    private readonly ComboBox _cat, _char, _when;
    private readonly TextBox _text;
    private readonly Label _count, _logHint, _status;
    private readonly CheckBox _log, _shotChk;
    private readonly UiButton _send, _cancel;
    private readonly LinkLabel _web;
    /// <summary>
    /// Set after a successful send; from then on Send closes the form and UpdateCount stops
    /// toggling it.
    /// </summary>
    private bool _done;

    public FormFeedback(Options o)
    {
        UiTheme.Attach(this);
        _o = o;
        _client = new FeedbackClient(o.ApiUrl);

        Text = "Báo lỗi";
        if (o.Icon is not null) Icon = o.Icon;
        AutoScaleMode = AutoScaleMode.Dpi; Font = UiFonts.Body; BackColor = UiColors.Background; ForeColor = UiColors.Text;
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16), AutoSize = true, BackColor = UiColors.Background };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, W));

        _cat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Margin = new Padding(0) };
        // Detailed mode puts a header row at index 0, so every real category sits one index above
        // its position in BotCategories.
        if (Detailed)
        {
            // Menu góp ý trên bot: chọn xong là điền sẵn loại + gợi ý log bên dưới.
            _cat.Items.Add("— Chọn loại lỗi —");
            foreach (var c in FeedbackStrings.BotCategories) _cat.Items.Add(c.Label);
            // Rộng theo mục dài nhất để chữ không bị cắt (dropdown không wrap).
            _cat.DropDownWidth = FeedbackStrings.BotCategories.Max(c => TextRenderer.MeasureText(c.Label, Font).Width)
                + SystemInformation.VerticalScrollBarWidth + 8;
            _cat.MaxDropDownItems = 20;
        }
        else
            _cat.Items.AddRange(FeedbackStrings.Categories);
        // In detailed mode this selects the header, so Chosen is false and Send stays disabled
        // until the user picks a category.
        _cat.SelectedIndex = 0;
        // Any change re-ticks the log box and rebuilds the hint, adding the category's tip when it
        // has one. The form is then resized because the hint may gain a line.
        _cat.SelectedIndexChanged += (_, _) =>
        {
            var p = Picked;
            _log.Checked = true;
            _logHint.Text = "Log có thể chứa tên tài khoản / nhân vật.\nKhông bao giờ kèm mật khẩu." + (p?.Tip is null ? "" : "\n" + p.Value.Tip);
            if (Controls.Count > 0) ClientSize = Controls[0].GetPreferredSize(Size.Empty);
            UpdateCount();
        };

        _char = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0) };
        // This extra first entry shifts every character one index down relative to o.Characters.
        _char.Items.Add("Không rõ");
        if (o.Characters is not null) foreach (var c in o.Characters) _char.Items.Add(c.Name);
        // FindIndex returns -1 when SelectedPid is absent, so +1 gives 0, the unknown entry. A
        // match at list position 2 selects index 3.
        _char.SelectedIndex = o.Characters is null ? 0
            : Math.Max(0, o.Characters.FindIndex(c => c.PlayerId == o.SelectedPid) + 1);

        _text = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
            MaxLength = MaxLen, Dock = DockStyle.Fill, Margin = new Padding(0),
            PlaceholderText = "Bạn đang làm gì thì lỗi, lỗi hiện ra thế nào, map / nhân vật nào…",
        };
        // Sizes the box to about eight lines of its own font.
        _text.Height = 8 * _text.Font.Height;
        // Prefill: text tự điền sẵn. Đã cắt ≤ MaxLen.
        if (!string.IsNullOrEmpty(o.Message))
            _text.Text = o.Message.Length > MaxLen ? o.Message[..MaxLen] : o.Message;
        _text.TextChanged += (_, _) => UpdateCount();
        _count = new Label { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        Sub(_count, top: 4);

        _log = new CheckBox { Text = o.LogLabel, AutoSize = true, Checked = true, Margin = new Padding(0, 8, 0, 0) };
        _logHint = new Label
        {
            Text = "Log có thể chứa tên tài khoản / nhân vật.\nKhông bao giờ kèm mật khẩu.",
            AutoSize = true, ForeColor = UiColors.TextSub, Margin = new Padding(20, 0, 0, 0), MaximumSize = new Size(380, 0),
        };

        _shotChk = new CheckBox
        {
            Text = o.GameShot is not null ? "Kèm ảnh chụp (cửa sổ bot + game của nhân vật gặp lỗi)" : "Kèm ảnh chụp cửa sổ bot", AutoSize = true,
            Checked = o.Screenshot is not null, Visible = o.Screenshot is not null, Margin = new Padding(0, 6, 0, 0),
        };
        new ToolTip().SetToolTip(_shotChk, o.GameShot is not null
            ? "Gửi kèm ảnh cửa sổ bot lúc mở hộp góp ý và ảnh cửa sổ game của nhân vật gặp lỗi (game đang ẩn thì không chụp được)."
            : "Gửi kèm ảnh chụp cửa sổ bot lúc mở hộp góp ý cho dễ xem lỗi.");

        _when = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _when.Items.AddRange(FeedbackStrings.IncidentOptions);
        // In SendAsync, index 0 or below means no incident time; any other index looks up a minute
        // offset in IncidentMinutes.
        _when.SelectedIndex = 2;
        _when.Width = TextRenderer.MeasureText(FeedbackStrings.IncidentOptions[1], Font).Width
            + SystemInformation.VerticalScrollBarWidth + 16;
        _when.Margin = new Padding(0, 4, 0, 0);
        new ToolTip().SetToolTip(_when, "Lúc lỗi xảy ra — bot lấy log 2 giờ bao quanh lúc đó (không lấy nhiều hơn 2 giờ).");
        // _when follows both the tick and the enabled state of the log box, so it is disabled
        // while sending or when logs are excluded.
        _log.CheckedChanged += (_, _) => _when.Enabled = _log.Checked && _log.Enabled;

        _status = new Label
        {
            AutoSize = true, MaximumSize = new Size(W, 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        // Reserves two lines so a status message appearing later does not shift the buttons.
        _status.MinimumSize = new Size(W, 2 * _status.Font.Height);
        _web = new LinkLabel
        {
            Text = "Xem phản hồi trên web", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0),
            LinkColor = UiColors.Accent, ActiveLinkColor = UiColors.AccentPressed, LinkBehavior = LinkBehavior.HoverUnderline,
            Visible = !string.IsNullOrEmpty(o.WebUrl),
        };
        _web.LinkClicked += (_, _) =>
        {
            // WebUrl is non-empty here because the link is hidden otherwise. A trailing slash is
            // trimmed before the path is appended, and shell execute opens the URL in the default
            // browser. A failure is only logged.
            try { Process.Start(new ProcessStartInfo(o.WebUrl!.TrimEnd('/') + "/account/feedback") { UseShellExecute = true }); }
            catch (Exception ex) { o.Log?.Invoke("Mở web lỗi: " + ex.Message); }
        };

        _cancel = UiButtons.Secondary("Hủy");
        _cancel.AutoSize = true; _cancel.MinimumSize = new Size(88, 32); _cancel.Margin = new Padding(6, 0, 0, 0);
        _cancel.Click += (_, _) => Close();
        // Lets Esc close the dialog through the cancel button.
        CancelButton = _cancel;
        _send = UiButtons.Primary("Gửi");
        _send.AutoSize = true; _send.MinimumSize = new Size(88, 32); _send.Margin = new Padding(6, 0, 0, 0);
        // The same button sends before success and closes after it.
        _send.Click += async (_, _) => { if (_done) Close(); else await SendAsync(); };

        var actions = new TableLayoutPanel
        {
            ColumnCount = 3, RowCount = 1, Dock = DockStyle.Fill, AutoSize = true,
            Margin = new Padding(0, 6, 0, 0), BackColor = UiColors.Background,
        };
        // The stretching first column pushes the web link left and both buttons to the right edge.
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.Controls.Add(_web, 0, 0);
        actions.Controls.Add(_cancel, 1, 0);
        actions.Controls.Add(_send, 2, 0);

        var grid = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 2, Dock = DockStyle.Fill, AutoSize = true,
            Margin = new Padding(0), BackColor = UiColors.Background,
        };
        // Captions go in row 0 and inputs in row 1. The second column is filled only when there is
        // a character list.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(Caption("Loại", 0), 0, 0);
        grid.Controls.Add(_cat, 0, 1);
        if (o.Characters is not null)
        {
            grid.Controls.Add(Caption("Nhân vật gặp lỗi", 0), 1, 0);
            grid.Controls.Add(_char, 1, 1);
        }

        // Khi lấy log theo thời điểm: ô kèm log + mốc thời gian nằm cùng một hàng.
        Control logRow = _log;
        if (o.LogsAt is not null)
        {
            var lbl = new Label { Text = "Lỗi xảy ra", AutoSize = true, Margin = new Padding(16, 8, 6, 0) };
            var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), BackColor = UiColors.Background };
            flow.Controls.AddRange(new Control[] { _log, lbl, _when });
            logRow = flow;
        }

        // Each control gets its own auto-sized row, stacked in this order.
        foreach (var c in new Control[] { grid, Caption("Nội dung", 12), _text, _count, logRow, _logHint, _shotChk, _status, actions })
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(c);
        }

        Controls.Add(root);
        ClientSize = root.GetPreferredSize(Size.Empty);
        UpdateCount();
        Shown += (_, _) => _text.Focus();
    }

    private async Task SendAsync()
    {
        var text = _text.Text.Trim();
        // A silent return is enough because UpdateCount keeps Send disabled in these cases.
        if (text.Length < MinLen || !Chosen) return;
        SetBusy(true); Status("", false);

        // Log kèm theo là của nhân vật được chọn trong danh sách.
        var c = _o.Characters is null ? -1 : _char.SelectedIndex - 1;
        int pid = c >= 0 ? _o.Characters![c].PlayerId : 0;
        string who = c >= 0 ? _o.Characters![c].Name : "";
        var picked = Picked;
        var topic = picked?.Topic;
        // The flat menu relies on CategoryKeys lining up index by index with Categories. In
        // detailed mode Chosen guarantees Picked is set.
        var category = picked?.Key ?? FeedbackStrings.CategoryKeys[_cat.SelectedIndex];
        // Only the "bug" key prefixes the text with its label, giving for example "[label] text".
        var body = picked is { Key: "bug" } ? "[" + picked.Value.Label + "] " + text : text;
        var data = new FeedbackSubmit(category, body,
            WithCharacter(_o.ClientInfo, pid, who), null, null);
        bool withLog = _log.Checked;
        var shot = _shotChk.Checked ? _o.Screenshot : null;
        // A game shot needs a known character, since GameShot is looked up by pid.
        bool withGame = _shotChk.Checked && _o.GameShot is not null && pid > 0;
        // The time is relative to the moment of sending: an offset of 30 minutes gives now minus
        // 30 minutes.
        DateTime? at = _when.SelectedIndex <= 0 ? null : DateTime.Now.AddMinutes(-FeedbackStrings.IncidentMinutes[_when.SelectedIndex]);

        ApiResult<FeedbackCreated> r;
        try
        {
            // Log collection, screen capture and upload run off the UI thread. The code after the
            // await resumes on the UI context.
            r = await Task.Run(async () =>
            {
                // LogsAt takes precedence over Logs. When the log box is unticked, the list starts
                // empty but screenshots can still be added.
                var attachments = !withLog ? new List<FeedbackClient.Attachment>()
                    : _o.LogsAt is not null ? _o.LogsAt(pid, who, at)     // log quanh thời điểm lỗi
                    : _o.Logs is not null ? _o.Logs(pid, who)
                    : new List<FeedbackClient.Attachment>();
                if (shot is not null)
                    attachments.Add(new FeedbackClient.Attachment("screenshot", _o.Source + ".jpg", shot));
                // Ảnh game của nhân vật gặp lỗi — bỏ nếu gửi thêm là vượt trần.
                var g = withGame ? _o.GameShot!(pid) : null;
                // If the attachments so far total 3,000,000 bytes and the game shot is 2,500,000,
                // the sum of 5,500,000 exceeds 5,177,344, so the shot is skipped.
                if (g is not null && attachments.Sum(f => (long)f.Data.Length) + g.Length <= MaxSendBytes)
                    attachments.Add(new FeedbackClient.Attachment("screenshot", "game.jpg", g));
                // Tệp của mục đã chọn, trong phần dung lượng còn lại.
                if (topic is not null)
                    attachments.AddRange(_o.TopicFiles!(topic, at, MaxSendBytes - attachments.Sum(f => (long)f.Data.Length)));
                return await _client.SendAsync(_o.Token, _o.Source, data, attachments);
            });
        }
        catch (Exception ex) { _o.Log?.Invoke("Gửi góp ý lỗi: " + ex); r = ApiResult<FeedbackCreated>.NetworkError(ex.Message); }
        // The user may have closed the dialog during the upload, and touching disposed controls
        // would throw.
        if (IsDisposed) return;

        if (r.Ok)
        {
            _o.Log?.Invoke("Đã gửi góp ý #" + r.Value!.Id + (withLog ? " (kèm log)" : "") + (shot is not null ? " (kèm ảnh)" : ""));
            _done = true;
            Status(FeedbackStrings.Sent(r.Value.Id), false, UiColors.Success);
            // Read-only but enabled, so the sent text can still be selected and copied.
            UseWaitCursor = false; _text.ReadOnly = true; _text.Enabled = true;
            _send.Text = "Đóng"; _send.Enabled = true; _send.Focus(); _cancel.Visible = false;
        }
        else
        {
            _o.Log?.Invoke("Gửi góp ý thất bại: " + r.Status + " " + r.Error?.Code);
            // Status 401 asks the user to log in again and 0 is shown as a connection failure.
            // Other codes show the server's message, or the connection text when there is none.
            Status(r.Status switch
            {
                401 => "Phiên đăng nhập đã hết — đăng nhập lại rồi gửi.",
                0 => "Không kết nối được máy chủ. Bạn thử lại sau.",
                _ => r.Error?.Message ?? "Không kết nối được máy chủ. Bạn thử lại sau.",
            }, true);
            // Re-enables the inputs so the user can retry.
            SetBusy(false);
        }
    }

    /// <summary>Bên Bot: menu chi tiết (có tệp theo mục). Launcher thì false.</summary>
    private bool Detailed => _o.TopicFiles is not null;
    /// <summary>Mục đã chọn bên Bot (không phải dòng tiêu đề); null = chưa chọn.</summary>
    private (string Label, string Key, string Topic, string? Tip)? Picked
    {
        get
        {
            // Returns null in flat mode or on the header row; otherwise it undoes the one-row
            // offset.
            if (!Detailed || _cat.SelectedIndex <= 0) return null;
            return FeedbackStrings.BotCategories[_cat.SelectedIndex - 1];
        }
    }

    /// <summary>
    /// The flat menu has no header, so any selection counts as chosen.
    /// </summary>
    private bool Chosen => !Detailed || _cat.SelectedIndex > 0;

    /// <summary>Gắn nhân vật được chọn (tên + pid) vào JSON <c>info</c>.</summary>
    internal static string? WithCharacter(string? info, int pid, string name)
    {
        // An unknown character (pid 0) leaves the info string unchanged.
        if (pid <= 0) return info;
        try
        {
            // Empty info is treated as "{}". Valid JSON that is not an object is replaced by a new
            // object holding only the character fields. Invalid JSON returns the input unchanged.
            var obj = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrEmpty(info) ? "{}" : info)
                       as System.Text.Json.Nodes.JsonObject ?? new();
            obj["character"] = name;
            // The pid is stored as a string, not a JSON number.
            obj["pid"] = pid.ToString();
            return obj.ToJsonString();
        }
        catch (System.Text.Json.JsonException) { return info; }
    }

    private void SetBusy(bool busy)
    {
        // Locks every input while sending; the text box is re-enabled afterwards.
        _cat.Enabled = _char.Enabled = _text.Enabled = _log.Enabled = _shotChk.Enabled = !busy;
        // Even when not busy, the time selector stays disabled while logs are excluded.
        _when.Enabled = !busy && _log.Checked;
        _send.Text = busy ? "Đang gửi…" : "Gửi";
        // Applies the same send rule as UpdateCount when the form leaves the busy state.
        _send.Enabled = !busy && Chosen && _text.Text.Trim().Length >= MinLen;
        UseWaitCursor = busy;
    }

    private void UpdateCount()
    {
        var n = _text.Text.Trim().Length;
        // The missing-category prompt takes priority over the length hints.
        _count.Text = !Chosen ? "Chọn loại lỗi trước khi gửi" : n < MinLen ? FeedbackStrings.MinLength(MinLen) : FeedbackStrings.Count(n, MaxLen);
        _count.ForeColor = UiColors.TextSub;
        // _text.Enabled is false while sending, which keeps Send off during a send; after success
        // the button is left as the close button.
        if (!_done) _send.Enabled = Chosen && n >= MinLen && _text.Enabled;
    }

    private void Status(string text, bool error, Color? color = null)
    {
        // Status("", false) clears the previous message before each send.
        _status.Text = text ?? "";
        _status.ForeColor = color ?? (error ? UiColors.Danger : UiColors.TextSub);
    }

    private static Label Caption(string text, int top) =>
        new() { Text = text, AutoSize = true, Margin = new Padding(0, top, 0, 4) };

    private static void Sub(Label l, int top)
    {
        l.AutoSize = true; l.ForeColor = UiColors.TextSub; l.Margin = new Padding(0, top, 0, 0);
    }

    // ---- Cấu hình ----

    public sealed class Options
    {
        /// <summary>
        /// Also becomes the screenshot file name, for example "bot.jpg".
        /// </summary>
        public string Source;                       // "bot" hoặc "launcher" — gửi lên cùng góp ý, đặt tên ảnh đính kèm
        public string ClientInfo;                   // JSON thông tin client gửi kèm
        public string? Token;
        public string ApiUrl;
        public string? WebUrl;                      // trống → ẩn "Xem phản hồi trên web"
        public string LogLabel;                     // nhãn ô tick kèm log
        public byte[]? Screenshot;                  // ảnh chụp lúc mở hộp; null → ẩn ô tick ảnh
        public Func<int, string, List<FeedbackClient.Attachment>>? Logs;   // (pid, tên) → log đính kèm
        public Func<int, string, DateTime?, List<FeedbackClient.Attachment>>? LogsAt;   // như Logs, thêm thời điểm lỗi (null = gần nhất)
        public Func<int, byte[]?>? GameShot;                               // pid → ảnh cửa sổ game của nhân vật gặp lỗi
        /// <summary>
        /// The long argument is the byte budget left after logs and screenshots.
        /// </summary>
        public Func<string, DateTime?, long, List<FeedbackClient.Attachment>>? TopicFiles; // mục + thời điểm + dung lượng còn lại → tệp của mục; null = menu phẳng
        /// <summary>
        /// When null, the character picker is hidden and sends use pid 0.
        /// </summary>
        public List<(int PlayerId, string Name)>? Characters;
        /// <summary>
        /// Matched against PlayerId; with no match the picker shows the unknown entry.
        /// </summary>
        public int SelectedPid;                     // chọn sẵn trong dropdown nhân vật
        /// <summary>Chữ điền sẵn vào ô nội dung. Null = trống.</summary>
        public string? Message;
        /// <summary>
        /// Receives the send outcome, send exceptions and failures to open the web page.
        /// </summary>
        public Action<string>? Log;
        public Icon? Icon;
    }
}
