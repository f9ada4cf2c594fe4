using System.Runtime.InteropServices;

namespace Launcher.Win;

/// <summary>
/// Màn chính sau đăng nhập: trái là tài khoản, nhóm server và Tùy chọn; phải là thông báo, lưới ô
/// server, chọn phiên bản bot và dòng trạng thái. View chỉ vẽ và báo sự kiện, Form quyết định.
/// </summary>
internal sealed class HubView : UserControl
{
    public event Action<string>? TileClicked;
    public event Action<string?>? GroupSelected; // null = tất cả
    public event Action? LogoutClicked, OpenDataClicked, InstallDirClicked, FeedbackClicked, SupportGroupClicked,
        AssistantClicked, WhatsNewClicked, UninstallClicked, BannerActionClicked, EmptyActionClicked,
        AccountClicked, LauncherUpdateClicked;
    public event Action<int>? VersionSelected; // 0 = mới nhất
    public event Action<string>? ThemeSelected; // "light" | "dark"

    private const int SideWidth = 136;
    private readonly ToolTip _tip = new() { InitialDelay = 400 };
    private readonly TableLayoutPanel _account;
    private readonly Label _login = new EllipsisLabel(), _plan = new TightLabel();
    private readonly TableLayoutPanel _groups = new();
    private readonly List<(Panel Box, Label Text, string? Key)> _rows = [];
    private readonly TableLayoutPanel _content, _banner, _commandRow;
    private readonly Label _bannerText = new TightLabel();
    private readonly ThemedButton _bannerAction = new(ButtonKind.Secondary, "", compact: true);
    private readonly FlowLayoutPanel _grid = new();
    private readonly List<ServerTile> _tiles = [];
    private readonly Label _hot = new TightLabel();
    private readonly TableLayoutPanel _empty;
    private readonly Label _emptyTitle = new(), _emptyBody = new();
    private readonly ThemedButton _emptyAction = new(ButtonKind.Primary, "");
    private readonly ComboBox _versions = new();
    private readonly Label _versionNote = new TightLabel();
    private readonly Label _status = new TightLabel(), _fix = new TightLabel(), _command = new TightLabel();
    private readonly ThemedButton _copy = new(ButtonKind.Secondary, "Sao chép lệnh", compact: true);
    private readonly Label _launcherVersion = new TightLabel();
    private readonly LinkLabel _update = new();
    private readonly ThemedButton _options = new(ButtonKind.Secondary, "Tùy chọn", compact: true);
    private readonly ContextMenuStrip _menu = new() { Font = UiFonts.Body };
    private readonly ToolStripMenuItem _light = new("Sáng"), _dark = new("Tối");

    private static int S(int px) => LauncherTheme.S(px);

    public HubView()
    {
        BackColor = LauncherTheme.Bg;
        Font = UiFonts.Body;
        Dock = DockStyle.Fill;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(SideWidth)));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // ---- Cột trái: tài khoản, nhóm, Tùy chọn + phiên bản Launcher ở đáy ----
        var side = SideMenu.Box();
        side.Dock = DockStyle.Fill;
        side.Margin = new Padding(0);
        side.Padding = new Padding(0, 0, 1, 0); // chừa viền phải của sidebar
        var sideLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        sideLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        sideLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sideLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // This row stays empty. It takes the spare height and keeps the footer at the bottom of
        // the sidebar.
        sideLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sideLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Worked example at 100% scale: 136 − 24 − 1 = 111 px. This is the wrap width for the plan
        // line and the update link. Without it they would widen the fixed sidebar column.
        var sideText = S(SideWidth) - S(24) - 1; // trừ lề 12 hai bên và viền phải
        // Tên đăng nhập một dòng, dài quá thì "…".
        _login.Font = UiFonts.Heading;
        _login.ForeColor = LauncherTheme.Text;
        _login.Dock = DockStyle.Fill;
        // The fixed height of one heading line keeps the docked label single-line.
        _login.Height = UiFonts.Heading.Height;
        _login.Margin = new Padding(0, 0, 0, S(4));
        _plan.MaximumSize = new Size(sideText, 0);
        _plan.Margin = new Padding(0);
        _account = Stack(_login, _plan);
        _account.Padding = LauncherTheme.P(12, 16, 12, 12);
        _account.Cursor = Cursors.Hand;
        // A click on a child label does not reach the parent panel, so every part of the account
        // block needs its own handler.
        foreach (Control c in new Control[] { _account, _login, _plan })
            c.Click += (_, _) => AccountClicked?.Invoke();

        _groups.Dock = DockStyle.Top;
        _groups.AutoSize = true;
        _groups.ColumnCount = 1;
        _groups.Margin = new Padding(0);
        _groups.BackColor = LauncherTheme.Bg;
        _groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // The button sits at the bottom of the sidebar, so the menu opens upward from its top-left
        // corner.
        _options.Click += (_, _) => _menu.Show(_options, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
        _options.Margin = new Padding(0, 0, 0, S(8));
        _launcherVersion.ForeColor = LauncherTheme.TextSub;
        _launcherVersion.Margin = new Padding(0);
        // Link thường (không phải TightLinkLabel) để số phiên bản xuống dòng được trong cột hẹp.
        _update.AutoSize = true;
        _update.MaximumSize = new Size(sideText, 0);
        _update.LinkColor = LauncherTheme.Accent;
        _update.ActiveLinkColor = LauncherTheme.AccentPressed;
        _update.LinkBehavior = LinkBehavior.HoverUnderline;
        _update.Margin = new Padding(0, S(4), 0, 0);
        _update.Visible = false;
        _update.LinkClicked += (_, _) => LauncherUpdateClicked?.Invoke();
        var foot = Stack(_options, _launcherVersion, _update);
        foot.Padding = LauncherTheme.P(12, 8, 12, 12);

        sideLayout.Controls.Add(_account, 0, 0);
        sideLayout.Controls.Add(_groups, 0, 1);
        sideLayout.Controls.Add(foot, 0, 3);
        side.Controls.Add(sideLayout);

        // ---- Cột phải ----
        _content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Margin = new Padding(0), Padding = LauncherTheme.P(12), BackColor = LauncherTheme.Bg };
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Thông báo: nền Surface, chữ theo tone, nút bên phải.
        _banner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, S(12)),
            Padding = LauncherTheme.P(12, 8, 8, 8), BackColor = LauncherTheme.Surface, Visible = false,
        };
        _banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _banner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _bannerText.Anchor = AnchorStyles.Left;
        _bannerText.Margin = new Padding(0);
        _bannerAction.Anchor = AnchorStyles.Right;
        _bannerAction.Margin = new Padding(S(12), 0, 0, 0);
        _bannerAction.Click += (_, _) => BannerActionClicked?.Invoke();
        _banner.Controls.Add(_bannerText, 0, 0);
        _banner.Controls.Add(_bannerAction, 1, 0);

        // Lưới ô server và màn trống dùng chung một chỗ.
        var area = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        _grid.Dock = DockStyle.Fill;
        _grid.AutoScroll = true;
        _grid.Margin = new Padding(0);
        _grid.BackColor = LauncherTheme.Bg;
        LauncherTheme.DarkScroll(_grid);

        _emptyTitle.AutoSize = true;
        _emptyTitle.Font = UiFonts.Heading;
        _emptyTitle.ForeColor = LauncherTheme.Text;
        _emptyTitle.Anchor = AnchorStyles.Top;
        _emptyTitle.Margin = new Padding(0, 0, 0, S(8));
        _emptyTitle.UseMnemonic = false;
        _emptyBody.AutoSize = true;
        _emptyBody.Anchor = AnchorStyles.Top;
        _emptyBody.TextAlign = ContentAlignment.MiddleCenter;
        _emptyBody.Margin = new Padding(0);
        _emptyBody.UseMnemonic = false;
        _emptyAction.Anchor = AnchorStyles.Top;
        _emptyAction.Margin = new Padding(0, S(16), 0, 0);
        _emptyAction.Click += (_, _) => EmptyActionClicked?.Invoke();
        // Hàng/cột 50% hai bên đặt khối chữ vào giữa, như StateView.
        _empty = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Margin = new Padding(0), BackColor = LauncherTheme.Bg, Visible = false };
        _empty.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _empty.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _empty.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _empty.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _empty.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _empty.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _empty.Controls.Add(Stack(_emptyTitle, _emptyBody, _emptyAction), 1, 1);
        // Both panels dock Fill in the same area. SetEmpty keeps them mutually exclusive.
        area.Controls.Add(_grid);
        area.Controls.Add(_empty);

        // Ô đang rê chuột (không thì ô đang focus): tên + trạng thái, vì trên ô chỉ có tên.
        _hot.Margin = new Padding(0, S(4), 0, S(12));

        // Phiên bản bot: nhãn + ô chọn, ghi chú của bản đang chọn bên dưới.
        var pick = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        pick.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pick.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var pickLabel = new TightLabel { Text = "Phiên bản bot", ForeColor = LauncherTheme.Text, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, S(8), 0) };
        _versions.DropDownStyle = ComboBoxStyle.DropDownList;
        _versions.FlatStyle = FlatStyle.Flat;
        _versions.BackColor = LauncherTheme.Raised;
        _versions.ForeColor = LauncherTheme.Text;
        _versions.Width = S(180);
        _versions.Margin = new Padding(0);
        // Chỉ lựa chọn của người dùng, không phải lúc SetVersions đặt lại.
        _versions.SelectionChangeCommitted += (_, _) => VersionSelected?.Invoke(_versions.SelectedIndex);
        pick.Controls.Add(pickLabel, 0, 0);
        pick.Controls.Add(_versions, 1, 0);
        _versionNote.ForeColor = LauncherTheme.TextSub;
        _versionNote.Margin = new Padding(0, S(4), 0, 0);

        // Trạng thái: một dòng luôn giữ chỗ; cách sửa và lệnh chép được chỉ hiện khi có.
        _status.Margin = new Padding(0, S(12), 0, 0);
        _fix.ForeColor = LauncherTheme.Text;
        _fix.Margin = new Padding(0, S(4), 0, 0);
        _fix.Visible = false;
        _command.Font = UiFonts.Mono;
        _command.ForeColor = LauncherTheme.Text;
        _command.Anchor = AnchorStyles.Left;
        _command.Margin = new Padding(0, 0, S(8), 0);
        _copy.Anchor = AnchorStyles.Right;
        _copy.Click += (_, _) =>
        {
            // This button sits in _commandRow, which is only visible for a non-empty command. Only
            // clipboard contention (ExternalException) is expected here, and it is logged, not
            // shown to the user.
            try { Clipboard.SetText(_command.Text); }
            catch (ExternalException ex) { LicenseLog.Write("launcher", "Chép lệnh lỗi: " + ex.Message); }
        };
        _commandRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, S(4), 0, 0), BackColor = LauncherTheme.Bg, Visible = false };
        _commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _commandRow.Controls.Add(_command, 0, 0);
        _commandRow.Controls.Add(_copy, 1, 0);

        // Thứ tự mảng là thứ tự từ trên xuống; riêng vùng ô server giãn theo cửa sổ.
        foreach (var c in new Control[] { _banner, area, _hot, pick, _versionNote, _status, _fix, _commandRow })
        {
            // Only the tile area takes the leftover height. Every other row sizes to its content.
            _content.RowStyles.Add(c == area ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            _content.Controls.Add(c);
        }
        _content.Resize += (_, _) => FitWrap();

        root.Controls.Add(side, 0, 0);
        root.Controls.Add(_content, 1, 0);
        Controls.Add(root);

        BuildMenu();
        // The context menu and the tooltip are not children in Controls, so disposing the view
        // does not dispose them.
        Disposed += (_, _) => { _menu.Dispose(); _tip.Dispose(); };
    }

    private void BuildMenu()
    {
        ThemedMenuRenderer.Apply(_menu);
        var theme = new ToolStripMenuItem("Giao diện");
        theme.DropDownItems.Add(_light);
        theme.DropDownItems.Add(_dark);
        ThemedMenuRenderer.Apply(theme.DropDown);
        theme.DropDown.Font = UiFonts.Body;
        // Đổi sáng/tối làm Form dựng lại view (view này bị bỏ) → chỉ báo khi menu đã đóng hẳn.
        _light.Click += (_, _) => BeginInvoke(new Action(() => ThemeSelected?.Invoke("light")));
        _dark.Click += (_, _) => BeginInvoke(new Action(() => ThemeSelected?.Invoke("dark")));
        var uninstall = new ToolStripMenuItem("Gỡ cài đặt") { ForeColor = LauncherTheme.Danger };
        uninstall.Click += (_, _) => UninstallClicked?.Invoke();
        _menu.Items.AddRange(new ToolStripItem[]
        {
            Item("Thư mục dữ liệu", () => OpenDataClicked?.Invoke()),
            Item("Thư mục cài đặt", () => InstallDirClicked?.Invoke()),
            theme,
            new ToolStripSeparator(),
            Item("Có gì mới", () => WhatsNewClicked?.Invoke()),
            Item("Góp ý / báo lỗi", () => FeedbackClicked?.Invoke()),
            Item("Trợ lý AI", () => AssistantClicked?.Invoke()),
            Item("Nhóm hỗ trợ", () => SupportGroupClicked?.Invoke()),
            new ToolStripSeparator(),
            uninstall,
            Item("Đăng xuất", () => LogoutClicked?.Invoke()),
        });
    }

    private static ToolStripMenuItem Item(string text, Action click)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => click();
        return item;
    }

    public void SetLauncherVersion(string text) => _launcherVersion.Text = text;

    /// <summary>Đánh dấu giao diện đang dùng trong menu Tùy chọn.</summary>
    public void SetTheme(string value)
    {
        // Any value that IsDark rejects checks "Sáng", so exactly one item is ever checked.
        _dark.Checked = UiThemeSetting.IsDark(value);
        _light.Checked = !_dark.Checked;
    }

    /// <summary>
    /// Tiles with TabStop off are skipped. With none left this does nothing.
    /// </summary>
    public void FocusFirstTile() => _tiles.FirstOrDefault(t => t.TabStop)?.Focus();

    public void SetAccount(string login, string planLine, Tone tone, bool enabled, string? tip)
    {
        _login.Text = login ?? "";
        _plan.Text = planLine ?? "";
        _plan.ForeColor = LauncherTheme.Of(tone);
        _account.Enabled = enabled;
        _account.Cursor = enabled ? Cursors.Hand : Cursors.Default;
        // A null tip clears the tooltip on all three controls.
        foreach (Control c in new Control[] { _account, _login, _plan }) _tip.SetToolTip(c, tip);
    }

    /// <summary>Dòng "Tất cả" rồi mỗi nhóm một dòng; chỉ dựng lại khi danh sách nhóm đổi.</summary>
    public void SetGroups(List<string> groups, string? selected)
    {
        // The null head is the "Tất cả" row and matches GroupSelected(null).
        var keys = new List<string?> { null };
        keys.AddRange(groups);
        // _rows starts empty while keys always holds at least the null head. The first call
        // therefore always builds the rows. Later calls with the same names in the same order only
        // move the highlight.
        if (!keys.SequenceEqual(_rows.Select(r => r.Key)))
        {
            _groups.SuspendLayout();
            // Controls.Clear alone only detaches the old rows, so each row is disposed here first.
            foreach (var r in _rows) r.Box.Dispose();
            _rows.Clear();
            _groups.Controls.Clear();
            _groups.RowStyles.Clear();
            foreach (var key in keys) AddRow(key);
            _groups.ResumeLayout();
        }
        // This runs on every call, rebuilt or not. A selected key missing from the list leaves no
        // row highlighted. A duplicated name gives two rows with the same key, and both light up.
        foreach (var r in _rows) SideMenu.SetSelected(r.Box, r.Text, r.Key == selected);
    }

    private void AddRow(string? key)
    {
        var box = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Cursor = Cursors.Hand };
        var text = new Label
        {
            Text = key ?? "Tất cả", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = LauncherTheme.Text, BackColor = Color.Transparent, UseMnemonic = false, AutoEllipsis = true,
        };
        box.Controls.Add(text);
        SideMenu.StyleRow(box, text, S(12));
        box.Height = S(SideMenu.RowHeight);
        // The label fills the box, so the box alone would rarely get the click.
        box.Click += (_, _) => GroupSelected?.Invoke(key);
        text.Click += (_, _) => GroupSelected?.Invoke(key);
        _groups.RowStyles.Add(new RowStyle(SizeType.Absolute, S(SideMenu.RowHeight)));
        // The row index is the count before adding, so rows follow the order of keys.
        _groups.Controls.Add(box, 0, _rows.Count);
        _rows.Add((box, text, key));
    }

    public void SetBanner(string? text, Tone tone, string? action = null)
    {
        // Only null hides the banner. An empty string still shows an empty strip.
        _banner.Visible = text != null;
        _bannerText.Text = text ?? "";
        _bannerText.ForeColor = LauncherTheme.Of(tone);
        _bannerAction.Text = action ?? "";
        _bannerAction.Visible = action != null;
        // The button text decides how much width is left for the message, so wrapping is
        // recomputed.
        FitWrap();
    }

    /// <summary>
    /// Dùng lại các ô sẵn có theo thứ tự (chỉ thêm/bớt phần chênh), để vẽ lại không làm mất focus
    /// hay trạng thái rê chuột.
    /// </summary>
    public void SetTiles(List<TileModel> tiles)
    {
        _grid.SuspendLayout();
        // Tiles are reused by position, not by Id. If the list is reordered, the same tile (and
        // its focus) is rebound to a different server. Surplus tiles are always removed from the
        // end.
        while (_tiles.Count > tiles.Count)
        {
            var last = _tiles[_tiles.Count - 1];
            _tiles.RemoveAt(_tiles.Count - 1);
            last.Dispose();
        }
        while (_tiles.Count < tiles.Count)
        {
            var t = new ServerTile();
            t.TileClicked += id => TileClicked?.Invoke(id);
            t.HotChanged += ShowHot;
            _tiles.Add(t);
            _grid.Controls.Add(t);
        }
        for (var i = 0; i < tiles.Count; i++) _tiles[i].Bind(tiles[i], _tip);
        _grid.ResumeLayout();
        // Rebinding may change the name or status of the hovered or focused tile.
        ShowHot();
    }

    public void UpdateTile(TileModel m)
    {
        // Matching is by Id. A model for a tile that SetTiles has not created yet is ignored.
        var t = _tiles.FirstOrDefault(x => x.Id == m.Id);
        if (t == null) return;
        t.Bind(m, _tip);
        ShowHot();
    }

    private void ShowHot()
    {
        // Hover wins over focus. With neither, the line is cleared and uses the muted colour.
        var t = _tiles.FirstOrDefault(x => x.Hovered) ?? _tiles.FirstOrDefault(x => x.Focused);
        _hot.Text = t == null ? "" : LauncherStrings.TileLine(t.Model.Name, t.Model.Status);
        _hot.ForeColor = t == null ? LauncherTheme.TextSub : LauncherTheme.Of(t.Model.Tone);
    }

    public void SetEmpty(string? title, string body, bool error, string? action)
    {
        // Only title drives the switch. The grid and the empty block share one panel, and exactly
        // one of them is visible.
        _empty.Visible = title != null;
        _grid.Visible = title == null;
        _emptyTitle.Text = title ?? "";
        _emptyBody.Text = body ?? "";
        _emptyBody.ForeColor = error ? LauncherTheme.Danger : LauncherTheme.TextSub;
        _emptyAction.Text = action ?? "";
        _emptyAction.Visible = action != null;
    }

    public void SetVersions(List<string> items, int active, bool enabled, string? note)
    {
        // Danh sách giống cũ thì giữ nguyên, không đóng ô chọn đang mở.
        if (!items.SequenceEqual(_versions.Items.Cast<string>()))
        {
            _versions.BeginUpdate();
            _versions.Items.Clear();
            _versions.Items.AddRange(items.ToArray<object>());
            _versions.EndUpdate();
        }
        // This is set on every call, even when the list was kept. A programmatic change does not
        // raise SelectionChangeCommitted, so it never echoes back as VersionSelected. active must
        // be −1 or a valid index, otherwise the setter throws.
        _versions.SelectedIndex = active;
        _versions.Enabled = enabled;
        _versionNote.Text = note ?? "";
        _versionNote.Visible = !string.IsNullOrEmpty(note);
    }

    public void SetStatus(string text, Tone tone, string? fixSteps = null, string? command = null)
    {
        _status.Text = text ?? "";
        _status.ForeColor = LauncherTheme.Of(tone);
        _fix.Text = fixSteps ?? "";
        _fix.Visible = !string.IsNullOrEmpty(fixSteps);
        _command.Text = command ?? "";
        _commandRow.Visible = !string.IsNullOrEmpty(command);
    }

    /// <summary>
    /// Link "Cập nhật Launcher" khi đã có bản tải sẵn. Chưa áp được lúc này thì link nhạt đi nhưng
    /// vẫn bấm được — bấm sẽ báo lý do phải chờ.
    /// </summary>
    public void SetLauncherUpdate(string? staged, bool canApply)
    {
        // When nothing is staged the link is hidden, so its text no longer matters.
        _update.Visible = staged != null;
        _update.Text = "Cập nhật Launcher " + staged;
        _update.LinkColor = canApply ? LauncherTheme.Accent : LauncherTheme.TextSub;
    }

    /// <summary>Chặn bề rộng các nhãn nhiều dòng theo cột phải để chúng xuống dòng thay vì giãn mãi.</summary>
    private void FitWrap()
    {
        // Example: client width 600 with 12 px padding on each side gives w = 576.
        var w = _content.ClientSize.Width - _content.Padding.Horizontal;
        // Before the first layout the width can be zero or negative. In that case the previous
        // limits are kept instead of setting an invalid size.
        if (w <= 0) return;
        foreach (var l in new[] { _hot, _versionNote, _status, _fix }) l.MaximumSize = new Size(w, 0);
        // Visible còn false khi view chưa hiện, nên xét theo chữ của nút.
        var buttonWidth = _bannerAction.Text.Length > 0 ? _bannerAction.Width + _bannerAction.Margin.Horizontal : 0;
        // Example: w = 576, banner padding 20, button 100 + margin 12 gives 576 − 20 − 112 = 444.
        // On a very narrow window the text never goes below S(80).
        _bannerText.MaximumSize = new Size(Math.Max(S(80), w - _banner.Padding.Horizontal - buttonWidth), 0);
        // S(8) matches the right margin of _command.
        _command.MaximumSize = new Size(Math.Max(S(80), w - _copy.Width - S(8)), 0);
        // The body is capped at 280 so the centred block stays narrow, or narrower still when the
        // column is smaller.
        _emptyBody.MaximumSize = new Size(Math.Min(S(280), w), 0);
    }

    /// <summary>Một cột các dòng tự cao theo nội dung.</summary>
    private static TableLayoutPanel Stack(params Control[] rows)
    {
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var c in rows)
        {
            // Each child gets its own auto-height row, in argument order.
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(c);
        }
        return stack;
    }
}
