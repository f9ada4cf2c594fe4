/*
 * Builds a login form centred by a 3×3 table and raises LoginRequested from Submit once a name and
 * credential are filled in. The owner drives the form through SetEmail, SetSavedPassword, SetBusy,
 * ShowError and FocusFirst. Two flags, _byCode and _busy, are shared by the submit path, the mode
 * switch and SyncRememberPw. SyncRememberPw is the single place that decides whether the
 * password-remember box can be used. Mode switches and errors clear the credential box, so a value
 * shown in one mode never carries into the other.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyvoBex.Launcher;

internal sealed class LoginView : UserControl
{
    private const int ColWidth = 280;
    /// <summary>
    /// Submit computes the last flag rather than reading the box directly, so it is true only when
    /// session-remember is on, password mode is active and the box is checked.
    /// </summary>
    public event Action<string, string, bool, bool, bool>? LoginRequested; // name đã trim, cred, byCode, remember, rememberPw
    public event Action<string>? OpenWeb; // "/register" | "/forgot"

    private readonly Label _title = new TightLabel();
    private readonly Label _lblEmail = new TightLabel(), _lblPw = new TightLabel();
    private readonly Label _status = new TightLabel();
    private readonly TextBox _email = new(), _pw = new();
    private readonly CheckBox _remember = new(), _rememberPw = new();
    private readonly ToolTip _tip = new() { InitialDelay = 400 };
    private readonly ThemedButton _action = new(ButtonKind.Primary, "Đăng nhập");
    private readonly LinkLabel _modeLink = new TightLinkLabel(), _register = new TightLinkLabel(), _forgot = new TightLinkLabel();
    /// <summary>
    /// _byCode picks password or code mode. _busy blocks Submit and keeps _rememberPw disabled.
    /// </summary>
    private bool _byCode, _busy;

    public LoginView()
    {
        BackColor = LauncherTheme.Bg;
        Font = UiFonts.Body;
        Dock = DockStyle.Fill;

        // Khối giữa: cột giữa rộng cố định, hai cột và hai hàng bên chia đều để
        // khối luôn nằm giữa dù cửa sổ to hơn.
        var host = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = LauncherTheme.Bg,
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LauncherTheme.S(ColWidth)));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        // Only the middle row sizes to the block; the two percent rows share what is left above
        // and below it.
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        // Single auto-sized column. The loop below gives each child its own auto-sized row.
        var block = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Margin = new Padding(0), BackColor = LauncherTheme.Bg,
        };
        block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        _title.Text = "Đăng nhập";
        _title.AutoSize = true; _title.Font = UiFonts.Heading;
        _title.ForeColor = LauncherTheme.Text;
        _title.Margin = new Padding(0, 0, 0, LauncherTheme.S(4));

        // Top margins of 8 and 12 are passed through LauncherTheme.S like every other spacing
        // here.
        Caption(_lblEmail, "Tên đăng nhập hoặc email", 8);
        Caption(_lblPw, "Mật khẩu", 12);
        Input(_email);
        // ToggleCode turns masking off in code mode and back on in password mode.
        Input(_pw); _pw.UseSystemPasswordChar = true;
        Link(_modeLink, "Đăng nhập bằng mã xác thực");
        _modeLink.Margin = new Padding(0, LauncherTheme.S(4), 0, 0);
        _modeLink.LinkClicked += (_, _) => ToggleCode();

        // No SyncRememberPw call is needed at start: with _remember checked, _byCode false and
        // _busy false it would leave _rememberPw enabled, which is already its default.
        _remember.Text = "Ghi nhớ đăng nhập"; _remember.AutoSize = true; _remember.Checked = true;
        LauncherTheme.Check(_remember);
        // The right gap separates the box from _rememberPw.
        _remember.Margin = new Padding(0, 0, LauncherTheme.S(16), 0);
        // Ghi nhớ *mật khẩu* tách riêng khỏi ghi nhớ phiên, chỉ bật được khi ghi
        // nhớ phiên đang bật.
        _rememberPw.Text = "Nhớ mật khẩu";
        _rememberPw.AutoSize = true;
        _rememberPw.Margin = new Padding(0);
        LauncherTheme.Check(_rememberPw);
        _tip.SetToolTip(_rememberPw, "Lưu mật khẩu (mã hoá, chỉ dùng được trên máy và tài khoản Windows này) để Launcher tự đăng nhập lại khi phiên bị đăng xuất (hết hạn, đăng nhập ở máy khác…). Bấm Đăng xuất sẽ xóa mật khẩu đã lưu.");
        // Only this box's changes trigger a resync; SetBusy and ToggleCode call SyncRememberPw
        // themselves.
        _remember.CheckedChanged += (_, _) => SyncRememberPw();
        var checks = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, LauncherTheme.S(12), 0, 0), BackColor = LauncherTheme.Bg,
        };
        checks.Controls.Add(_remember);
        checks.Controls.Add(_rememberPw);

        _action.Dock = DockStyle.Fill; _action.AutoSize = false; _action.Height = LauncherTheme.S(32);
        _action.Margin = new Padding(0, LauncherTheme.S(12), 0, 0);
        _action.Click += (_, _) => Submit();

        // Đăng ký / Quên mật khẩu: hai link cạnh nhau, mở trang web tương ứng.
        var sub = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, LauncherTheme.S(12), 0, 0), BackColor = LauncherTheme.Bg,
        };
        Link(_register, "Đăng ký");
        Link(_forgot, "Quên mật khẩu");
        _register.Margin = new Padding(0, 0, LauncherTheme.S(16), 0);
        _forgot.Margin = new Padding(0);
        sub.Controls.Add(_register);
        sub.Controls.Add(_forgot);
        _register.LinkClicked += (_, _) => OpenWeb?.Invoke("/register");
        _forgot.LinkClicked += (_, _) => OpenWeb?.Invoke("/forgot");

        // A maximum height of 0 leaves height unlimited, so TightLabel wraps at the column width
        // and can grow past two lines.
        _status.AutoSize = true; _status.MaximumSize = new Size(LauncherTheme.S(ColWidth), 0);
        // Giữ sẵn chỗ cho hai dòng để thông báo lỗi không đẩy bố cục.
        _status.MinimumSize = new Size(LauncherTheme.S(ColWidth), 2 * UiFonts.Body.Height);
        _status.Margin = new Padding(0, LauncherTheme.S(12), 0, 0);
        _status.ForeColor = LauncherTheme.Danger;
        _status.UseMnemonic = false;

        // The array order is the top-to-bottom order, because each control added fills the next
        // row of the one-column block.
        var rows = new Control[] { _title, _lblEmail, _email, _lblPw, _pw, _modeLink, checks, _action, sub, _status };
        foreach (var c in rows)
        {
            block.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            block.Controls.Add(c);
        }
        host.Controls.Add(block, 1, 1);
        Controls.Add(host);

        // Enter in either box submits, the same as clicking _action.
        _email.KeyDown += SubmitOnEnter;
        _pw.KeyDown += SubmitOnEnter;
    }

    /// <summary>
    /// Null becomes an empty box.
    /// </summary>
    public void SetEmail(string email) => _email.Text = email ?? "";

    /// <summary>
    /// Điền mật khẩu đã nhớ (hoặc null) vào ô mật khẩu, quay về chiều đăng nhập
    /// bằng mật khẩu; có mật khẩu thì bật cả hai hộp ghi nhớ.
    /// </summary>
    public void SetSavedPassword(string? password)
    {
        // Switching back first matters because ToggleCode clears _pw; filling before it would wipe
        // the saved password.
        if (_byCode) ToggleCode();
        _pw.Text = password ?? "";
        // _rememberPw may be checked while disabled. Checking _remember next fires CheckedChanged,
        // and SyncRememberPw re-enables it.
        _rememberPw.Checked = password != null;
        if (password != null) _remember.Checked = true;
    }

    /// <summary>Ghi nhớ mật khẩu cần ghi nhớ phiên (không lưu mật khẩu mồ côi).</summary>
    private void SyncRememberPw() => _rememberPw.Enabled = !_busy && _remember.Checked && !_byCode;

    /// <summary>
    /// An empty name box gets focus; otherwise the password box does.
    /// </summary>
    public void FocusFirst() => (_email.Text.Length == 0 ? _email : _pw).Focus();

    public void SetBusy(bool busy)
    {
        _busy = busy;
        // _rememberPw is not in this list. Its Enabled state goes through SyncRememberPw, so after
        // busy ends it stays off in code mode or when _remember is unchecked.
        foreach (var c in new Control[] { _email, _pw, _remember, _modeLink, _register, _forgot, _action })
            c.Enabled = !busy;
        SyncRememberPw();
        _action.Text = busy ? "Đang đăng nhập…" : "Đăng nhập";
        // The status line is cleared only when busy starts. Leaving busy keeps whatever ShowError
        // wrote.
        if (busy) _status.Text = "";
    }

    /// <summary>
    /// Does not clear _busy. The credential box is emptied in both modes.
    /// </summary>
    public void ShowError(string message)
    {
        _status.Text = message ?? "";
        _pw.Text = "";
    }

    public bool ByCode => _byCode;

    private void Submit()
    {
        // Guards against a second request while one is marked busy.
        if (_busy) return;
        var name = _email.Text.Trim();
        // Passwords are sent exactly as typed, while codes are trimmed: " 123456 " becomes
        // "123456".
        var cred = _byCode ? _pw.Text.Trim() : _pw.Text;
        // A name of only spaces trims to empty and is rejected. A password of only spaces is not.
        if (name.Length == 0 || cred.Length == 0)
        {
            _status.Text = _byCode ? "Bạn nhập đủ tên đăng nhập (hoặc email) và mã xác thực nhé"
                                   : "Bạn nhập đủ tên đăng nhập (hoặc email) và mật khẩu nhé";
            return;
        }
        LoginRequested?.Invoke(name, cred, _byCode, _remember.Checked,
            _remember.Checked && !_byCode && _rememberPw.Checked);
    }

    private void SubmitOnEnter(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // Suppressing the key stops the Enter keypress from reaching the text box.
        e.SuppressKeyPress = true;
        Submit();
    }

    /// <summary>
    /// Flips the mode and clears the credential so a typed password is never shown unmasked. It
    /// then resyncs the remember box, clears the status line and focuses the credential box.
    /// </summary>
    private void ToggleCode()
    {
        _byCode = !_byCode;
        _lblPw.Text = _byCode ? "Mã xác thực (6 số) hoặc mã khôi phục" : "Mật khẩu";
        _pw.UseSystemPasswordChar = !_byCode;
        _pw.Text = "";
        _modeLink.Text = _byCode ? "Đăng nhập bằng mật khẩu" : "Đăng nhập bằng mã xác thực";
        SyncRememberPw();
        _status.Text = "";
        _pw.Focus();
    }

    private static void Caption(Label l, string text, int top)
    {
        l.Text = text; l.AutoSize = true;
        l.ForeColor = LauncherTheme.Text;
        l.Margin = new Padding(0, LauncherTheme.S(top), 0, LauncherTheme.S(4));
    }

    /// <summary>
    /// LauncherTheme.Input runs last, so it can override the border or font set here.
    /// </summary>
    private static void Input(TextBox t)
    {
        t.Dock = DockStyle.Fill;
        t.BorderStyle = BorderStyle.FixedSingle;
        t.Margin = new Padding(0);
        t.Font = UiFonts.Body;
        LauncherTheme.Input(t);
    }

    private static void Link(LinkLabel l, string text)
    {
        l.Text = text; l.AutoSize = true;
        l.LinkColor = LauncherTheme.Accent;
        l.ActiveLinkColor = LauncherTheme.AccentPressed;
        l.DisabledLinkColor = LauncherTheme.DisabledText;
        l.LinkBehavior = LinkBehavior.HoverUnderline;
    }
}
