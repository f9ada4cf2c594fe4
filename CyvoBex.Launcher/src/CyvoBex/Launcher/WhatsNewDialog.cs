/*
 * Shows a two-pane release-notes dialog with the versions on the left and the selected version's
 * notes on the right. The constructor builds the layout and adds one sidebar row per version, then
 * selects the installed version, or the first one if none matches. Clicks and the Up/Down keys
 * also go through Select, which highlights the row, sets the header and "in use" tag, and calls
 * Fill to rebuild the notes. Fill records each wrapping label in _wrap so that FitWrap can cap its
 * width, both right away and whenever the scroll panel is resized.
 */
using System.Drawing;
using System.Windows.Forms;
using CyvoBex.Licensing;

namespace CyvoBex.Launcher;

/// <summary>Cửa sổ "Có gì mới": trái là danh sách bản, phải là ghi chú của bản đang chọn.</summary>
internal sealed class WhatsNewDialog : Form
{
    /// <summary>
    /// A null array becomes empty, and every later check relies on Length == 0 to mean "no list
    /// loaded".
    /// </summary>
    private readonly BotVersionInfo[] _versions;
    private readonly Version? _current;
    /// <summary>
    /// AddRow uses _rows.Count as the row's index, so _rows[i] always matches _versions[i].
    /// </summary>
    private readonly List<(Panel Box, Label Text)> _rows = [];
    /// <summary>
    /// Each label is paired with the pixels subtracted from the available width, which is non-zero
    /// for bullets because of the dot column.
    /// </summary>
    private readonly List<(Label Label, int Indent)> _wrap = [];
    private readonly Label _header = new();
    private readonly Label _tag = new();
    private readonly Panel _scroll = new();
    private readonly TableLayoutPanel _body = new();
    /// <summary>
    /// Starting at -1 keeps the first Select(0) from being skipped by the i == _index check.
    /// </summary>
    private int _index = -1;

    private static int S(int px) => LauncherTheme.S(px);

    public WhatsNewDialog(BotVersionInfo[] versions, Version? installed, Icon? icon)
    {
        _versions = versions ?? [];
        // Compared as versions with each entry (BotVersionPolicy.Same), so "1.8" matches 1.8.0.0.
        _current = installed;
        Text = "Có gì mới";
        if (icon != null) Icon = icon; else ShowIcon = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Body;
        BackColor = LauncherTheme.Bg;
        ForeColor = LauncherTheme.Text;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        KeyPreview = true;
        HandleCreated += (_, _) => LauncherTheme.TitleBar(this);
        ClientSize = new Size(S(600), S(440));
        MinimumSize = new Size(S(480), S(360));

        // Two columns (a fixed 136 px sidebar and the rest for content) by two rows (content
        // fills, the footer sizes to itself).
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(136)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var sidebar = SideMenu.Box();
        sidebar.Dock = DockStyle.Fill;
        sidebar.Margin = new Padding(0);
        var list = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var v in _versions) AddRow(list, v);
        sidebar.Controls.Add(list);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0),
            Padding = LauncherTheme.P(24, 16, 16, 0), BackColor = LauncherTheme.Bg,
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, S(12)), BackColor = LauncherTheme.Bg };
        _header.AutoSize = true; _header.Font = UiFonts.Heading; _header.ForeColor = LauncherTheme.Text;
        _header.Margin = new Padding(0); _header.UseMnemonic = false;
        _tag.AutoSize = true; _tag.Text = "Đang dùng"; _tag.ForeColor = LauncherTheme.Success;
        _tag.Margin = new Padding(S(8), 0, 0, 0);
        head.Controls.Add(_header); head.Controls.Add(_tag);

        LauncherTheme.DarkScroll(_scroll);
        _scroll.Dock = DockStyle.Fill;
        _scroll.AutoScroll = true;
        _scroll.Margin = new Padding(0);
        _scroll.BackColor = LauncherTheme.Bg;
        _body.Dock = DockStyle.Top;
        _body.AutoSize = true;
        _body.ColumnCount = 2;
        _body.Margin = new Padding(0);
        _body.Padding = new Padding(0, 0, S(8), S(16));
        _body.BackColor = LauncherTheme.Bg;
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _scroll.Controls.Add(_body);
        // Without this, labels would keep the width cap from the old size and never rewrap when
        // the window is resized.
        _scroll.Resize += (_, _) => FitWrap();

        content.Controls.Add(head, 0, 0);
        content.Controls.Add(_scroll, 0, 1);

        var foot = new Panel { Dock = DockStyle.Fill, Height = S(56), Margin = new Padding(0), BackColor = LauncherTheme.Bg };
        foot.Paint += (_, e) => { using var p = new Pen(LauncherTheme.Border); e.Graphics.DrawLine(p, 0, 0, foot.Width, 0); };
        var close = new ThemedButton(ButtonKind.Secondary, "Đóng") { Anchor = AnchorStyles.Top | AnchorStyles.Right };
        close.Click += (_, _) => Close();
        foot.Controls.Add(close);
        // Recomputed on every footer layout so the button stays 16 px from the right edge and
        // vertically centred.
        foot.Layout += (_, _) => close.Location = new Point(
            foot.Width - close.Width - S(16), (foot.Height - close.Height) / 2);
        // Makes Esc close the dialog.
        CancelButton = close;

        // With no versions, the sidebar column collapses to zero width and the content takes the
        // whole row.
        if (_versions.Length == 0) { sidebar.Visible = false; layout.ColumnStyles[0].Width = 0; }
        layout.Controls.Add(sidebar, 0, 0);
        layout.Controls.Add(content, 1, 0);
        layout.Controls.Add(foot, 0, 1);
        layout.SetColumnSpan(foot, 2);
        Controls.Add(layout);

        // For example, with versions [2.0, 1.9, 1.8] and 1.8 installed this finds index 2; with no
        // match it falls back to index 0.
        var current = Array.FindIndex(_versions, v => BotVersionPolicy.Same(_current, v.Version));
        Select(current >= 0 ? current : 0);
    }

    private void AddRow(TableLayoutPanel list, BotVersionInfo v)
    {
        var i = _rows.Count;
        var box = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = LauncherTheme.Bg, Cursor = Cursors.Hand };
        var text = new Label
        {
            Text = LauncherStrings.WhatsNewRow(v.Version, BotVersionPolicy.Same(_current, v.Version)),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = LauncherTheme.Text, BackColor = Color.Transparent,
            UseMnemonic = false, AutoEllipsis = true,
        };
        box.Controls.Add(text);
        SideMenu.StyleRow(box, text, S(12));
        box.Height = S(SideMenu.RowHeight);
        // i is a local copied per call, so each row's handlers select that row's own index.
        box.Click += (_, _) => Select(i);
        text.Click += (_, _) => Select(i);
        list.RowStyles.Add(new RowStyle(SizeType.Absolute, S(SideMenu.RowHeight)));
        list.Controls.Add(box, 0, i);
        _rows.Add((box, text));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // ↑↓ đổi bản mà không cần click lại (bàn phím trước chuột).
        if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
        {
            // Select ignores out-of-range indexes, so Up on the first row (-1) and Down on the
            // last one do nothing.
            Select(_index + (e.KeyCode == Keys.Down ? 1 : -1));
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    private void Select(int i)
    {
        // With an empty list every call ends here whatever i is, and it redraws the placeholder
        // message.
        if (_versions.Length == 0)
        {
            _header.Text = "Có gì mới";
            _tag.Visible = false;
            Fill(null, "Chưa tải được danh sách bản — kiểm tra mạng rồi mở lại.");
            return;
        }
        // Reselecting the current row returns early, so the notes are not rebuilt.
        if (i < 0 || i >= _versions.Length || i == _index) return;
        _index = i;
        for (var j = 0; j < _rows.Count; j++)
            SideMenu.SetSelected(_rows[j].Box, _rows[j].Text, j == i);
        var v = _versions[i];
        _header.Text = LauncherStrings.WhatsNewHeader(v.Version, v.PublishedAt);
        _tag.Visible = BotVersionPolicy.Same(_current, v.Version);
        Fill(v.Notes, "Bản này chưa có ghi chú.");
    }

    /// <summary>Vẽ ghi chú thành tiêu đề, gạch đầu dòng và đoạn chữ; các nhãn tự xuống dòng theo bề rộng ô.</summary>
    private void Fill(string? notes, string empty)
    {
        _body.SuspendLayout();
        // Controls.Clear only detaches controls, so the old labels are disposed first to release
        // their handles.
        foreach (Control c in _body.Controls.Cast<Control>().ToArray()) c.Dispose();
        _body.Controls.Clear();
        _body.RowStyles.Clear();
        _body.RowCount = 0;
        _wrap.Clear();

        // An empty parse result is replaced by a single Text line holding the placeholder, which
        // none later draws in the secondary colour.
        var lines = ChangeNotes.Parse(notes);
        var none = lines.Count == 0;
        if (none) lines.Add((NoteKind.Text, empty));
        var firstHeading = true; // tiêu đề đầu tiên không cách thêm ở trên.
        foreach (var (kind, text) in lines)
        {
            // The post-increment yields the old count, which is the index of the row being added.
            var row = _body.RowCount++;
            _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = Wrapping(text);
            if (kind == NoteKind.Bullet)
            {
                var dot = new Label { Text = "•", AutoSize = true, ForeColor = LauncherTheme.TextSub, Margin = new Padding(0, 0, S(8), S(4)) };
                label.Margin = new Padding(0, 0, 0, S(4));
                _body.Controls.Add(dot, 0, row);
                _body.Controls.Add(label, 1, row);
                // The 16 px indent accounts for the dot column, so bullet text wraps before the
                // right edge.
                _wrap.Add((label, S(16)));
            }
            else
            {
                if (kind == NoteKind.Heading)
                {
                    label.Font = UiFonts.Heading; // cỡ lớn hơn, không cần in đậm vẫn phân tách rõ.
                    // Only headings after the first get the extra 12 px top gap.
                    label.Margin = new Padding(0, firstHeading ? 0 : S(12), 0, S(4));
                    firstHeading = false;
                }
                else
                {
                    label.ForeColor = none ? LauncherTheme.TextSub : LauncherTheme.Text;
                    label.Margin = new Padding(0, 0, 0, S(12));
                }
                _body.Controls.Add(label, 0, row);
                _body.SetColumnSpan(label, 2);
                _wrap.Add((label, 0));
            }
        }

        // Width caps are set before layout resumes so labels wrap on the first pass, and the view
        // then scrolls back to the top for the new version.
        FitWrap();
        _body.ResumeLayout();
        _scroll.AutoScrollPosition = Point.Empty;
    }

    private static Label Wrapping(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = LauncherTheme.Text,
        UseMnemonic = false, Margin = new Padding(0),
    };

    /// <summary>Chặn bề rộng từng nhãn theo hộp đang hiển thị — nhãn AutoSize không có MaximumSize sẽ giãn mãi thay vì xuống dòng.</summary>
    private void FitWrap()
    {
        // Room is reserved for a vertical scrollbar whether or not one is shown. For example, a
        // 400 px client minus 8 px padding minus a 17 px scrollbar gives 375, and a bullet is
        // capped at 359.
        var w = _scroll.ClientSize.Width - _body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        // The width can be zero or less before the panel has a real size, in which case the caps
        // are left unchanged.
        if (w <= 0) return;
        // A height of 0 means no height limit, and the S(80) floor keeps very narrow windows from
        // squeezing labels to nothing.
        foreach (var (label, indent) in _wrap) label.MaximumSize = new Size(Math.Max(S(80), w - indent), 0);
    }
}
