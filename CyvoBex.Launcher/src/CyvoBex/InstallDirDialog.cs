/*
 * Lets the user choose where the bot lives on first run, or move an existing install to another
 * folder later. The constructor builds a two-column layout and wires the primary button to
 * ChooseAsync in first-run mode or MoveAsync otherwise. Both normalise the typed path with
 * TargetFor, lock the inputs through Busy, run the InstallLocation work on a pool thread and
 * report back through Status. _cts (set while a move validates or copies) and _choosing (set while
 * a fresh folder is checked) are read by FormClosing to refuse closing mid-operation. Results
 * leave through MovedTo, FilesLeft or ChosenDir together with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyvoBex.Licensing;

namespace CyvoBex;

/// <summary>On first run, picks where the bot is installed. Later, from Tùy chọn → Thư mục cài đặt,
/// moves an existing install (bot, settings and logs) to another folder. Modal; a move can be
/// cancelled, and closing the window while it runs cancels it.</summary>
internal sealed class InstallDirDialog : Form
{
    /// <summary>
    /// Current install folder; the source for the size walk, free space, validation and the move
    /// itself.
    /// </summary>
    private readonly string _from;
    /// <summary>
    /// Asked at the start of every move; a non-null reason is shown as a warning and the move does
    /// not start.
    /// </summary>
    private readonly Func<string?> _blocked;
    private readonly Label _current = new();
    private readonly Label _usage = new();
    private readonly Label _free = new();
    private readonly Label _status = new();
    private readonly TextBox _target = new();
    private readonly ThemedButton _pick = new(ButtonKind.Secondary, "Chọn…", true);
    private readonly ThemedButton _move = new(ButtonKind.Primary, "Chuyển", false);
    private readonly ThemedButton _cancel = new(ButtonKind.Secondary, "Hủy", false);
    private readonly Panel _bar = new();
    /// <summary>
    /// Fraction of files copied, from 0 to 1; the bar paints nothing while this is 0 or below.
    /// </summary>
    private double _progress = -1;
    /// <summary>
    /// Non-null from the start of validation until the move succeeds or fails; while set, Hủy and
    /// closing the window cancel instead of closing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly bool _firstRun;
    /// <summary>
    /// True only while ChooseFresh runs, so FormClosing can refuse to close.
    /// </summary>
    private bool _choosing;

    public string? MovedTo { get; private set; }

    /// <summary>Files the move left at the old place — 0 on a first-run pick, where nothing was left behind.</summary>
    public int FilesLeft { get; private set; }

    /// <summary>The folder the first run was pointed at (first run only).</summary>
    public string? ChosenDir { get; private set; }

    private static int S(int px) => LauncherTheme.S(px);

    /// <param name="blocked">Null when the move is allowed; else the reason.</param>
    /// <param name="firstRun">True when there is no current location yet.</param>
    public InstallDirDialog(string installDir, Func<string?> blocked, Icon? icon, bool firstRun = false)
    {
        _from = installDir;
        _blocked = blocked;
        _firstRun = firstRun;
        Text = firstRun ? "Chọn nơi cài bot" : "Thư mục cài đặt";
        if (icon is not null) Icon = icon; else ShowIcon = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Body;
        BackColor = LauncherTheme.Bg;
        ForeColor = LauncherTheme.Text;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        HandleCreated += (_, _) => LauncherTheme.TitleBar(this);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Column 0 has a fixed scaled width of 340 for the text box; column 1 sizes itself to the
        // Chọn… button.
        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0), Padding = LauncherTheme.P(16), BackColor = LauncherTheme.Bg };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(340)));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        int r = 0;
        // A row is added only for column-0 placements, and r advances only after spanning or
        // column-1 controls; so _target (no span, column 0) opens a row without advancing, and
        // _pick then lands in column 1 of that same row and advances.
        void AddRow(Control c, bool span = true, int col = 0) { if (col == 0) root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(c, col, r); if (span) root.SetColumnSpan(c, 2); if (span || col == 1) r++; }

        if (!firstRun)
        {
            AddRow(Caption("Hiện tại", 0));
            Wrap(_current, LauncherTheme.Text); _current.Text = installDir; _current.Margin = new Padding(0, 0, 0, S(2));
            AddRow(_current);
            Wrap(_usage, LauncherTheme.TextSub); _usage.Text = "…";
            AddRow(_usage);
        }

        AddRow(Caption(firstRun ? "Cài bot vào" : "Chuyển tới", firstRun ? 0 : 12));
        _target.BorderStyle = BorderStyle.FixedSingle; _target.Font = UiFonts.Body; _target.Anchor = AnchorStyles.Left | AnchorStyles.Right; _target.Margin = new Padding(0, 0, S(8), 0);
        LauncherTheme.Input(_target);
        // Each edit re-enables Move if non-blank, refreshes the free-space line and clears any
        // earlier status.
        _target.TextChanged += (_, _) => ShowFree();
        AddRow(_target, false);

        _pick.Margin = new Padding(0); _pick.Anchor = AnchorStyles.Left;
        _pick.Click += (_, _) => Pick();
        AddRow(_pick, false, 1);
        Wrap(_free, LauncherTheme.TextSub); _free.Margin = new Padding(0, S(4), 0, 0); _free.Visible = false;
        AddRow(_free);

        var hint = new Label();
        Wrap(hint, LauncherTheme.TextSub);
        hint.Text = firstRun
            ? "Bot, cài đặt và log nằm trong thư mục này. Đổi sau được ở Tùy chọn ▸ Thư mục cài đặt."
            : "Chép bot, cài đặt và log sang chỗ mới rồi xoá chỗ cũ. Launcher tự mở lại sau khi chuyển; game không bị tắt.";
        hint.Margin = new Padding(0, S(12), 0, 0);
        AddRow(hint);

        Wrap(_status, LauncherTheme.TextSub); _status.Margin = new Padding(0, S(12), 0, S(4)); _status.Visible = false;
        AddRow(_status);
        _bar.Height = S(4); _bar.Dock = DockStyle.Fill; _bar.Margin = new Padding(0); _bar.Visible = false; _bar.BackColor = LauncherTheme.Border;
        // Fill width is bar width × min(1, progress); a 300 px bar at 0.5 fills 150 px.
        _bar.Paint += (s, e) => { if (_progress > 0) using (var f = new SolidBrush(LauncherTheme.Accent)) e.Graphics.FillRectangle(f, 0, 0, (int)(_bar.Width * Math.Min(1, _progress)), _bar.Height); };
        AddRow(_bar);

        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, S(16), 0, 0), BackColor = LauncherTheme.Bg };
        _move.Margin = new Padding(0); _cancel.Margin = new Padding(0, 0, S(8), 0);
        actions.Controls.Add(_move); actions.Controls.Add(_cancel);
        AddRow(actions);
        if (firstRun)
        {
            _move.Text = "Cài vào đây";
            _cancel.Text = "Dùng mặc định";
            _move.Click += async (_, _) => await ChooseAsync();
            // This button closes at once with the default folder as ChosenDir, without running
            // ChooseFresh.
            _cancel.Click += (_, _) => { ChosenDir = InstallLocation.Default; DialogResult = DialogResult.OK; Close(); };
        }
        else
        {
            _move.Click += async (_, _) => await MoveAsync();
            // With a move running this only cancels it; the dialog stays open.
            _cancel.Click += (_, _) => { if (_cts is not null) _cts.Cancel(); else Close(); };
        }
        AcceptButton = _move;
        Controls.Add(root);
        // Setting the text fires ShowFree, which enables the primary button on first run.
        if (firstRun) { _target.Text = InstallLocation.Default; ActiveControl = _move; }
        else _move.Enabled = false; // until there is a path to move to

        FormClosing += (s, e) =>
        {
            // The cancelled move clears _cts in MoveAsync's catch, so a later close goes through.
            if (_cts is not null) { e.Cancel = true; _cts.Cancel(); }
            else if (_choosing) e.Cancel = true; // choosing a folder — let it settle
        };

        // The folder size is a directory walk, so it runs off the UI thread once the dialog is shown.
        if (!firstRun)
            Shown += async (_, _) =>
            {
                long used = await Task.Run(() => InstallLocation.Size(_from));
                // The dialog may have been closed before the walk finished.
                if (!IsDisposed) _usage.Text = LauncherStrings.InstallDirUsage(used, InstallLocation.FreeSpace(_from));
            };
    }

    /// <summary>First run: nothing is copied; the chosen folder becomes ChosenDir once
    /// InstallLocation.ChooseFresh accepts it.</summary>
    private async Task ChooseAsync()
    {
        string to;
        // TargetFor can throw on malformed input; that is reported as an invalid path.
        try { to = InstallLocation.TargetFor(_target.Text); }
        catch (Exception) { Status(LauncherStrings.InstallDirFail("đường dẫn không hợp lệ"), LauncherTheme.Danger); return; }
        // Disabling Hủy and setting _choosing means neither the button nor the window close can
        // end the dialog mid-check.
        _target.Text = to; Busy(true); _choosing = true; _cancel.Enabled = false;
        Status("…", LauncherTheme.TextSub);
        string? err;
        // The finally restores both flags even if ChooseFresh throws.
        try { err = await Task.Run(() => InstallLocation.ChooseFresh(to)); }
        finally { _choosing = false; _cancel.Enabled = true; }
        Busy(false);
        if (err is not null) { Status(LauncherStrings.InstallDirFail(err), LauncherTheme.Danger); return; }
        ChosenDir = to; DialogResult = DialogResult.OK; Close();
    }

    private static Label Caption(string text, int top) => new()
    {
        Text = text, AutoSize = true, Font = UiFonts.Heading, ForeColor = LauncherTheme.Text,
        Margin = new Padding(0, S(top), 0, S(4)), UseMnemonic = false,
    };

    /// <summary>
    /// Height 0 leaves height unlimited, so labels wrap at a scaled 340 + 96 wide.
    /// </summary>
    private static void Wrap(Label l, Color color) { l.AutoSize = true; l.ForeColor = color; l.UseMnemonic = false; l.Margin = new Padding(0); l.MaximumSize = new Size(S(340) + S(96), 0); }

    /// <summary>TargetFor turns the picked folder into the install folder.</summary>
    private void Pick()
    {
        using var d = new FolderBrowserDialog { Description = "Chọn thư mục để chuyển bot tới (bot nằm trong thư mục con CyvoBex)", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        // The text box receives TargetFor's result rather than the folder exactly as selected.
        if (d.ShowDialog(this) == DialogResult.OK) _target.Text = InstallLocation.TargetFor(d.SelectedPath);
    }

    private void ShowFree()
    {
        string target = _target.Text.Trim();
        _move.Enabled = target.Length > 0;
        // Free space is looked up only for fully qualified paths, so a relative or half-typed path
        // shows nothing.
        _free.Text = target.Length > 0 && Path.IsPathFullyQualified(target) ? LauncherStrings.InstallDirFree(InstallLocation.FreeSpace(target)) : "";
        _free.Visible = _free.Text.Length > 0;
        Status("", LauncherTheme.TextSub);
    }

    private void Status(string text, Color color) { _status.Text = text; _status.ForeColor = color; _status.Visible = text.Length > 0; }

    private async Task MoveAsync()
    {
        // A missing delegate counts as not blocked.
        string? block = _blocked?.Invoke();
        if (block is not null) { Status(block, LauncherTheme.Warning); return; }
        string to;
        try { to = InstallLocation.TargetFor(_target.Text); }
        catch (Exception) { Status(LauncherStrings.InstallDirFail("đường dẫn không hợp lệ"), LauncherTheme.Danger); return; }
        _target.Text = to; Busy(true);
        Status("…", LauncherTheme.TextSub);
        // _cts có từ lúc kiểm tra chỗ mới: Hủy / đóng cửa sổ lúc này cũng hủy lần chuyển thay vì đóng hộp thoại.
        _cts = new CancellationTokenSource();
        // The out value is discarded; an error clears _cts so the window can close again.
        string? err = await Task.Run(() => InstallLocation.Validate(_from, to, out _));
        if (err is not null) { _cts = null; Busy(false); Status(LauncherStrings.InstallDirFail(err), LauncherTheme.Danger); return; }
        // Created on the UI thread, so reports run there; File 30 of Total 120 sets 0.25, and
        // Total 0 sets 0.
        var prog = new Progress<(int File, int Total)>(p => { Status(LauncherStrings.InstallDirCopying(p.File, p.Total), LauncherTheme.TextSub); _progress = p.Total > 0 ? (double)p.File / p.Total : 0; _bar.Invalidate(); });
        _progress = 0; _bar.Visible = true;
        try
        {
            // Đã hủy trong lúc kiểm tra thì Task.Run không chạy Move, ném OperationCanceledException.
            FilesLeft = await Task.Run(() => InstallLocation.Move(_from, to, prog, _cts.Token), _cts.Token);
            // _cts is cleared before Close so FormClosing does not cancel this close.
            MovedTo = to; _cts = null;
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex)
        {
            // Cancellation is logged along with real failures.
            LicenseLog.Write("launcher", "chuyển thư mục cài " + _from + " → " + to + " lỗi: " + ex);
            _cts = null; _bar.Visible = false; Busy(false);
            // A cancel just clears the status line instead of showing an error.
            Status(ex is OperationCanceledException ? "" : LauncherStrings.InstallDirFail(ex.Message), LauncherTheme.Danger);
        }
    }

    private void Busy(bool on)
    {
        _target.Enabled = _pick.Enabled = !on;
        // Same blank-text rule as ShowFree, so finishing a busy phase never enables Move for an
        // empty path.
        _move.Enabled = !on && _target.Text.Trim().Length > 0;
    }
}
