/*
 * Three label subclasses that replace the stock painting with TextRenderer and fixed format flags,
 * so measuring and drawing use the same rules. TightLabel wraps within its MaximumSize width.
 * TightLinkLabel draws one line, with a hover underline and a pressed colour tracked in its own
 * fields. EllipsisLabel keeps a fixed size and trims overflowing text with an ellipsis.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyvoBex.Launcher;

/// <summary>
/// Label vẽ chữ theo đúng khung viết của nó thay vì padding nội bộ của Windows
/// Forms. Vẽ bằng TextRenderer với NoPadding + WordBreak.
/// </summary>
internal sealed class TightLabel : Label
{
    /// <summary>
    /// NoPrefix draws '&amp;' literally instead of as an access-key marker.
    /// </summary>
    private const TextFormatFlags Flags =
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

    public TightLabel()
    {
        AutoSize = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
    }

    public override Size GetPreferredSize(Size proposed)
    {
        // A MaximumSize width of 0 means no wrap limit.
        var width = MaximumSize.Width > 0 ? MaximumSize.Width : int.MaxValue;
        // Empty text is measured as a space to get one line's height, then its width is zeroed.
        // The result is raised to MinimumSize, which is how LoginView's status keeps room for two
        // lines while empty.
        var size = TextRenderer.MeasureText(string.IsNullOrEmpty(Text) ? " " : Text, Font,
            new Size(width, int.MaxValue), Flags);
        if (string.IsNullOrEmpty(Text)) size.Width = 0;
        return new Size(Math.Max(size.Width, MinimumSize.Width), Math.Max(size.Height, MinimumSize.Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Disabled text uses the theme colour instead of ForeColor.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? ForeColor : LauncherTheme.DisabledText, Flags);
    }
}

/// <summary>
/// LinkLabel gọn mép, một dòng: chỉ gạch chân khi rê chuột.
/// </summary>
internal sealed class TightLinkLabel : LinkLabel
{
    private const TextFormatFlags Flags =
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    /// <summary>
    /// _hot holds while the pointer is over the link and _down while the left button is held.
    /// Leaving clears both.
    /// </summary>
    private bool _hot, _down;

    public TightLinkLabel()
    {
        AutoSize = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Measured unbounded on one line; the proposed size is ignored.
    /// </summary>
    public override Size GetPreferredSize(Size proposed) => TextRenderer.MeasureText(
        string.IsNullOrEmpty(Text) ? " " : Text, Font, new Size(int.MaxValue, int.MaxValue), Flags);

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true; Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = _down = false; Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Pressing any other button clears _down.
        _down = e.Button == MouseButtons.Left; Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _down = false; Invalidate();
        base.OnMouseUp(e);
    }

    /// <summary>
    /// A single shared font for hover, built from UiFonts.Body. A hovered link is drawn in that
    /// font even if its own Font differs.
    /// </summary>
    private static readonly Font Under = new(UiFonts.Body, FontStyle.Underline);

    protected override void OnPaint(PaintEventArgs e)
    {
        // The background must be cleared here because this OnPaint replaces the base painting.
        e.Graphics.Clear(BackColor);
        // Disabled beats pressed, and pressed beats normal.
        var color = !Enabled ? DisabledLinkColor : _down ? ActiveLinkColor : LinkColor;
        TextRenderer.DrawText(e.Graphics, Text, _hot && Enabled ? Under : Font,
            ClientRectangle, color, Flags);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, color, BackColor);
    }
}

/// <summary>
/// Nhãn giá trị (chữ phía bên phải) cắt bớt dài quá bằng "…" thay vì bị clip
/// mất chữ cái.
/// </summary>
internal sealed class EllipsisLabel : Label
{
    /// <summary>
    /// With Wrap true, text wraps over several lines; with false it stays on one line. Both modes
    /// end in an ellipsis when text overflows.
    /// </summary>
    public bool Wrap;

    public EllipsisLabel()
    {
        AutoSize = false;
        UseMnemonic = false;
        // ResizeRedraw repaints on every resize, so the ellipsis point is recomputed for the new
        // width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Only MiddleRight gives right-aligned text; every other TextAlign value draws
        // left-aligned.
        var flags = (Wrap ? TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl : TextFormatFlags.SingleLine)
            | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.NoPadding
            | (TextAlign == ContentAlignment.MiddleRight ? TextFormatFlags.Right : TextFormatFlags.Left);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? ForeColor : LauncherTheme.DisabledText, flags);
    }
}
