/*
 * Builds a centered column holding a heading, a body line, a FlatBar and a row of two
 * ThemedButtons, and switches it between a loading state and a message state. ShowLoading hides
 * the title and the buttons and starts a timer that moves the bar's segment. ShowMessage stops
 * that timer and sets each part's text and visibility according to whether its argument is null or
 * empty. ShowMessage also re-enables the buttons that SetBusy disabled. Clicks on the buttons are
 * passed on as PrimaryClicked and SecondaryClicked.
 */
namespace Launcher.Win;

/// <summary>
/// One centered state for the whole screen: a loading line with a busy bar, or a message
/// with up to two buttons.
/// </summary>
internal sealed class StateView : UserControl
{
    public event Action? PrimaryClicked;
    public event Action? SecondaryClicked;

    private const int ColWidth = 280;
    private readonly Label _title = new();
    private readonly Label _body = new();
    private readonly FlatBar _bar = new();
    private readonly ThemedButton _primary = new(ButtonKind.Primary, "");
    private readonly ThemedButton _secondary = new(ButtonKind.Secondary, "");
    private readonly FlowLayoutPanel _buttons;
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 40 };

    public StateView()
    {
        BackColor = LauncherTheme.Bg;
        Font = UiFonts.Body;
        Dock = DockStyle.Fill;
        // A 3x3 grid centers the content: percent-sized outer columns and rows surround a
        // fixed-width middle column and an auto-sized middle row, and the stack goes in that
        // middle cell.
        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = LauncherTheme.Bg,
        };
        col.ColumnStyles.Add(new(SizeType.Percent, 50));
        col.ColumnStyles.Add(new(SizeType.Absolute, LauncherTheme.S(ColWidth)));
        col.ColumnStyles.Add(new(SizeType.Percent, 50));
        col.RowStyles.Add(new(SizeType.Percent, 50));
        col.RowStyles.Add(new(SizeType.AutoSize));
        col.RowStyles.Add(new(SizeType.Percent, 50));

        _title.AutoSize = true;
        _title.Font = UiFonts.Heading;
        _title.ForeColor = LauncherTheme.Text;
        _title.Margin = new Padding(0, 0, 0, LauncherTheme.S(8));
        _title.Anchor = AnchorStyles.Top;
        _title.TextAlign = ContentAlignment.MiddleCenter;
        _body.AutoSize = true;
        // A height of 0 in MaximumSize leaves the height unlimited, so long body text wraps at the
        // column width.
        _body.MaximumSize = new Size(LauncherTheme.S(ColWidth), 0);
        _body.ForeColor = LauncherTheme.TextSub;
        _body.Margin = new Padding(0);
        _body.Anchor = AnchorStyles.Top;
        _body.TextAlign = ContentAlignment.MiddleCenter;
        _body.UseMnemonic = false;          // "admin\\user" must not underline its "u"
        _bar.Height = LauncherTheme.S(4);
        _bar.Width = LauncherTheme.S(160);
        _bar.Anchor = AnchorStyles.Top;
        _bar.Margin = new Padding(0, LauncherTheme.S(16), 0, 0);
        _buttons = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Top,
            Margin = new Padding(0, LauncherTheme.S(16), 0, 0), BackColor = LauncherTheme.Bg,
        };
        // The gap between the buttons; ShowMessage removes it when there is no primary button, so
        // a secondary button shown alone has no leading space.
        _secondary.Margin = new Padding(LauncherTheme.S(24), 0, 0, 0);
        _buttons.Controls.Add(_primary);
        _buttons.Controls.Add(_secondary);

        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Margin = new Padding(0),
            BackColor = LauncherTheme.Bg,
        };
        stack.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Each child gets one auto-sized row, stacked top to bottom in this order.
        foreach (Control c in new Control[] { _title, _body, _bar, _buttons })
        {
            stack.RowStyles.Add(new(SizeType.AutoSize));
            stack.Controls.Add(c);
        }
        col.Controls.Add(stack, 1, 1);
        Controls.Add(col);

        _primary.Click += (_, _) => PrimaryClicked?.Invoke();
        _secondary.Click += (_, _) => SecondaryClicked?.Invoke();
        // Moves the bar's segment 2 of 100 steps every 40 ms tick, so one full sweep takes about
        // two seconds.
        _spin.Tick += (_, _) => { _bar.Phase = (_bar.Phase + 2) % 100; _bar.Invalidate(); };
        Disposed += (_, _) => _spin.Dispose();
    }

    public void ShowLoading(string text)
    {
        _title.Visible = false;
        _body.Text = text;
        // ShowMessage hides an empty body; the loading text must show again.
        _body.Visible = !string.IsNullOrEmpty(text);
        _body.ForeColor = LauncherTheme.TextSub;
        // Any value above 100 makes FlatBar.Draw show the moving segment instead of a fill.
        _bar.Value = 101;
        _bar.Visible = true;
        _spin.Enabled = true;
        _buttons.Visible = false;
    }

    public void ShowMessage(string? title, string? body, bool error, string? primary, string? secondary = null)
    {
        _spin.Enabled = false;
        _bar.Visible = false;
        _title.Text = title ?? "";
        _title.Visible = !string.IsNullOrEmpty(title);
        _body.Text = body ?? "";
        _body.Visible = !string.IsNullOrEmpty(body);
        _body.ForeColor = error ? LauncherTheme.Danger : LauncherTheme.TextSub;
        _primary.Text = primary ?? "";
        // A null label hides the button, while an empty string shows a button with no text.
        _primary.Visible = primary is not null;
        // Undoes SetBusy for both buttons.
        _primary.Enabled = true;
        _secondary.Enabled = true;
        _secondary.Text = secondary ?? "";
        _secondary.Visible = secondary is not null;
        _secondary.Margin = new Padding(primary is not null ? LauncherTheme.S(24) : 0, 0, 0, 0);
        _buttons.Visible = primary is not null || secondary is not null;
    }

    /// <summary>
    /// Shows progress text on the primary button and disables both buttons until the next
    /// ShowMessage.
    /// </summary>
    public void SetBusy(string text)
    {
        _primary.Text = text;
        _primary.Enabled = false;
        _secondary.Enabled = false;
    }

    public Button Primary => _primary;
}
