/*
 * Flat button whose colours and border width are recomputed by Apply from its kind, its enabled
 * state and its focus. Apply runs at construction and on every enabled or focus change. Compact
 * buttons are sized from their text in OnTextChanged; the others grow and shrink to their text
 * above a minimum size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyvoBex.Launcher;

internal sealed class ThemedButton : Button
{
    private readonly ButtonKind _kind;
    private readonly bool _compact;

    public ThemedButton(ButtonKind kind, string text, bool compact = false)
    {
        _kind = kind;
        _compact = compact;
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Margin = new Padding(0);
        // A compact button gets a fixed size from OnTextChanged; other buttons autosize above a
        // scaled 88×32.
        if (compact)
        {
            Font = UiFonts.Body;
            AutoSize = false;
            Padding = new Padding(0);
        }
        else
        {
            Font = UiFonts.Heading;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(LauncherTheme.S(88), LauncherTheme.S(32));
            Padding = LauncherTheme.P(8, 0, 8, 0);
        }
        // Setting Text runs OnTextChanged, which needs _compact to be assigned already.
        Text = text;
        UseVisualStyleBackColor = false;
        Apply();
        EnabledChanged += (_, _) => Apply();
        GotFocus += (_, _) => Apply();
        LostFocus += (_, _) => Apply();
    }

    // Focus giữ theo từng phím (cho quay lại thao tác bằng bàn phím); thấy được
    // nhờ đổi màu, không nét đứt kiểu Windows.
    protected override bool ShowFocusCues => false;

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (_compact)
        {
            // If the text measures 40 px wide, the button is 40 + S(16) wide and S(24) high.
            Size = new Size(
                TextRenderer.MeasureText(Text, Font).Width + LauncherTheme.S(16), LauncherTheme.S(24));
        }
    }

    private void Apply()
    {
        // A disabled button is never drawn as focused.
        var focused = Focused && Enabled;
        // Primary buttons have no border until focused, then 2. The other kinds have 1, then 2
        // when focused.
        FlatAppearance.BorderSize = _kind == ButtonKind.Primary ? (focused ? 2 : 0) : (focused ? 2 : 1);
        if (_kind == ButtonKind.Primary)
        {
            BackColor = Enabled ? LauncherTheme.Accent : LauncherTheme.Disabled;
            ForeColor = Enabled ? Color.White : LauncherTheme.Current.OnDisabled;
            FlatAppearance.BorderColor = LauncherTheme.AccentPressed;
            FlatAppearance.MouseOverBackColor = LauncherTheme.AccentHover;
            FlatAppearance.MouseDownBackColor = LauncherTheme.AccentPressed;
            return;
        }
        // A disabled non-primary button takes the Surface background.
        BackColor = Enabled ? LauncherTheme.Bg : LauncherTheme.Surface;
        ForeColor = !Enabled
            ? LauncherTheme.DisabledText
            : _kind == ButtonKind.Danger ? LauncherTheme.Danger : LauncherTheme.Text;
        FlatAppearance.BorderColor = focused ? LauncherTheme.Accent : LauncherTheme.Border;
        FlatAppearance.MouseOverBackColor = LauncherTheme.Surface;
        FlatAppearance.MouseDownBackColor = LauncherTheme.Border;
    }
}
