/*
 * A flat WinForms button whose border, colors and cursor come from the active UiColors palette
 * according to its kind. Restyle rebuilds that look from scratch and runs at construction, on a
 * Kind change and on an Enabled change, reading the palette at that moment.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

internal sealed class UiButton : Button
{
    private UiButtonKind _kind;

    public UiButton(UiButtonKind kind)
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        // The font is chosen only here, so setting Kind later changes colors but keeps this font.
        Font = (kind == UiButtonKind.Secondary) ? UiFonts.Body : UiFonts.Heading;
        _kind = kind;
        Restyle();
    }

    /// <summary>
    /// Hidden keeps the Windows Forms designer from writing Kind into generated code; the kind is
    /// set through the constructor.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public UiButtonKind Kind
    {
        get => _kind;
        set
        {
            // Setting the same kind again returns early and skips a restyle.
            if (_kind == value)
            {
                return;
            }
            _kind = value;
            Restyle();
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Runs after the base raises EnabledChanged, so handlers on that event still see the
        // previous colors.
        Restyle();
    }

    private void Restyle()
    {
        var enabled = Enabled;
        Cursor = enabled ? Cursors.Hand : Cursors.Default;

        // Secondary buttons keep the page background in every state and show a one-pixel border;
        // when disabled, both the border and the text use weaker colors.
        if (_kind == UiButtonKind.Secondary)
        {
            FlatAppearance.BorderSize = 1;
            FlatAppearance.BorderColor = enabled ? UiColors.BorderStrong : UiColors.Border;
            FlatAppearance.MouseOverBackColor = UiColors.Surface;
            FlatAppearance.MouseDownBackColor = UiColors.Pressed;
            BackColor = UiColors.Background;
            ForeColor = enabled ? UiColors.Text : UiColors.TextSub;
            return;
        }

        // Every kind other than Secondary takes this borderless path, and any kind that is not
        // Danger gets the accent colors. Danger uses DangerHover for both hover and press.
        var danger = _kind == UiButtonKind.Danger;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = danger ? UiColors.DangerHover : UiColors.AccentHover;
        FlatAppearance.MouseDownBackColor = danger ? UiColors.DangerHover : UiColors.AccentPressed;
        // For example, a disabled Danger button gets DisabledBg, while an enabled one gets Danger.
        BackColor = !enabled ? UiColors.DisabledBg : (danger ? UiColors.Danger : UiColors.Accent);
        ForeColor = UiColors.OnAccent;
    }
}

/// <summary>
/// Factory helpers that set the kind through the constructor and then assign the text.
/// </summary>
internal static class UiButtons
{
    public static UiButton Primary(string text) => new(UiButtonKind.Primary) { Text = text };

    public static UiButton Danger(string text) => new(UiButtonKind.Danger) { Text = text };

    public static UiButton Secondary(string text) => new(UiButtonKind.Secondary) { Text = text };
}
