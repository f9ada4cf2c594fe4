using System.Drawing;
using System.Windows.Forms;

namespace CyvoBex.Launcher;

/// <summary>
/// Mẫu mục bên trái của các màn sau đăng nhập: sidebar nền Bg ngăn với nội dung
/// bằng một viền mảnh; mục đang chọn nền Surface + dấu nhấn ở mép + cỡ Heading,
/// mục khác cỡ Body.
/// </summary>
internal static class SideMenu
{
    public const int RowHeight = 28;

    /// <summary>
    /// Nền sidebar: Bg + viền phải mảnh.
    /// </summary>
    public static Panel Box()
    {
        var panel = new Panel { BackColor = LauncherTheme.Bg };
        panel.Paint += (_, e) =>
        {
            using var pen = new Pen(LauncherTheme.Border);
            // Width - 1 puts the line on the last visible pixel column.
            e.Graphics.DrawLine(pen, panel.Width - 1, 0, panel.Width - 1, panel.Height);
        };
        // The border moves with the width, so it is redrawn on resize.
        panel.Resize += (_, _) => panel.Invalidate();
        return panel;
    }

    /// <summary>Các dòng đang được chọn.</summary>
    private static readonly HashSet<Control> _selected = new();

    /// <summary>
    /// Gắn lề chữ và phát hiện chuột cho dòng + nhãn con, để hover cập nhật cả
    /// dòng kể cả khi chuột nằm trên nhãn.
    /// </summary>
    public static void StyleRow(Panel row, Label name, int indent)
    {
        row.BackColor = LauncherTheme.Bg;
        // indent is applied as given, with no scaling here.
        name.Padding = new Padding(indent, 0, 0, 0);
        name.Paint += (_, e) =>
        {
            if (_selected.Contains(row))
            {
                using var brush = new SolidBrush(LauncherTheme.Accent);
                // A 2 px accent bar on the label's left edge, drawn only for selected rows.
                e.Graphics.FillRectangle(brush, 0, 0, 2, name.Height);
            }
        };
        // Selected rows keep Surface, and disabled rows get no hover highlight. leave does not
        // check Enabled, so it always restores Bg.
        EventHandler enter = (_, _) => { if (!_selected.Contains(row) && row.Enabled) row.BackColor = LauncherTheme.Surface; };
        EventHandler leave = (_, _) => { if (!_selected.Contains(row)) row.BackColor = LauncherTheme.Bg; };
        row.MouseEnter += enter;
        row.MouseLeave += leave;
        // The same handlers sit on the label. Moving from row to label fires row leave, then label
        // enter, which highlights the row again.
        name.MouseEnter += enter;
        name.MouseLeave += leave;
        row.Disposed += (_, _) => _selected.Remove(row);
    }

    public static void SetSelected(Panel row, Label name, bool selected)
    {
        if (selected) _selected.Add(row); else _selected.Remove(row);
        row.BackColor = selected ? LauncherTheme.Surface : LauncherTheme.Bg;
        name.Font = selected ? UiFonts.Heading : UiFonts.Body;
        // Set membership alone does not repaint, so the label is invalidated to add or remove the
        // accent bar.
        name.Invalidate();
    }
}

/// <summary>
/// Menu ngữ cảnh tự vẽ theo theme, bỏ nền trắng gây chói của pop-up Windows.
/// </summary>
internal sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
{
    public ThemedMenuRenderer() : base(new Colors()) => RoundedEdges = false;

    public static void Apply(ToolStripDropDown d)
    {
        d.Renderer = new ThemedMenuRenderer();
        // Matches Colors.Back, so the drop-down and its items share one background.
        d.BackColor = LauncherTheme.IsDark ? LauncherTheme.Surface : LauncherTheme.Bg;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Compared by ARGB because Color equality also compares name and known-colour state. A
        // Danger item keeps its colour even when it was set through another Color value.
        e.TextColor = !e.Item.Enabled ? LauncherTheme.DisabledText
                    : e.Item.ForeColor.ToArgb() == LauncherTheme.Danger.ToArgb() ? LauncherTheme.Danger
                    : LauncherTheme.Text;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = LauncherTheme.Text;
        base.OnRenderArrow(e);
    }

    /// <summary>Dấu chọn hình tròn, không ô vuông của WinForms.</summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // Dot of diameter S(6), centred in the image rectangle. The base is not called, so the
        // default check box is never drawn.
        var d = LauncherTheme.S(6);
        var rc = e.ImageRectangle;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(LauncherTheme.Accent);
        e.Graphics.FillEllipse(brush, rc.X + (rc.Width - d) / 2f, rc.Y + (rc.Height - d) / 2f, d, d);
    }

    private sealed class Colors : ProfessionalColorTable
    {
        /// <summary>
        /// These getters read the theme on every access, so each new renderer picks up the current
        /// dark or light setting.
        /// </summary>
        private static Color Back => LauncherTheme.IsDark ? LauncherTheme.Surface : LauncherTheme.Bg;
        private static Color Hot => LauncherTheme.IsDark ? LauncherTheme.Raised : LauncherTheme.Surface;
        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => LauncherTheme.Border;
        public override Color MenuItemBorder => Hot;
        public override Color MenuItemSelected => Hot;
        public override Color MenuItemSelectedGradientBegin => Hot;
        public override Color MenuItemSelectedGradientEnd => Hot;
        public override Color MenuItemPressedGradientBegin => Hot;
        public override Color MenuItemPressedGradientEnd => Hot;
        public override Color SeparatorDark => LauncherTheme.Border;
        public override Color SeparatorLight => LauncherTheme.Border;
        public override Color CheckBackground => Back;
        public override Color CheckSelectedBackground => Hot;
        public override Color CheckPressedBackground => Hot;
    }
}
