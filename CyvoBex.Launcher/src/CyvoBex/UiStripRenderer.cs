/*
 * Paints WinForms menus and tool strips with the UiColors palette when UiColors.IsDark is true,
 * and otherwise defers to the stock professional look. Text, strip background and arrow drawing
 * are overridden to adjust colors before or instead of the base drawing. The nested color table
 * answers every color query by checking IsDark at the moment it is read, not caching it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyvoBex;

/// <summary>Menu and tool strip renderer that follows the dark theme.</summary>
internal class UiStripRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Handing the custom table to the base makes every gradient, border, selection and check fill
    /// the base draws come from it.
    /// </summary>
    public UiStripRenderer() : base(new UiStripColors())
    {
    }

    /// <summary>
    /// In dark mode a disabled item's text becomes TextSub. An enabled item keeps a custom color,
    /// but a system color or plain black is swapped for UiColors.Text, since either would be
    /// unreadable on the dark fill. For example, SystemColors.ControlText becomes Text, while an
    /// explicit red stays red.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        if (UiColors.IsDark)
        {
            if (!e.Item.Enabled)
                e.TextColor = UiColors.TextSub;
            else if (e.TextColor.IsSystemColor || e.TextColor == Color.Black)
                e.TextColor = UiColors.Text;
        }
        // The base still draws the text; only its color was changed.
        base.OnRenderItemText(e);
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // Dropdowns are excluded so the base paints them with ToolStripDropDownBackground from the
        // table.
        if (UiColors.IsDark && e.ToolStrip is not ToolStripDropDown)
        {
            // Fills flat with the strip's own BackColor instead of the base gradient. The using
            // statement disposes the GDI brush after the fill.
            using var brush = new SolidBrush(e.ToolStrip.BackColor);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }
        else
        {
            base.OnRenderToolStripBackground(e);
        }
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        if (UiColors.IsDark)
            e.ArrowColor = e.Item != null && !e.Item.Enabled ? UiColors.TextSub : UiColors.Text;
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// Uses five palette roles: Surface for dropdown and image-margin areas, Raised for hover,
    /// selection and check, Pressed for pressed states, Background for strip bodies, and Border for
    /// outlines and separators. Begin, middle and end are the same color, so gradients render flat.
    /// </summary>
    private sealed class UiStripColors : ProfessionalColorTable
    {
        /// <summary>
        /// Evaluated on every property read, so a change to IsDark shows up the next time the
        /// renderer asks for a color.
        /// </summary>
        private static bool D => UiColors.IsDark;

        public override Color ToolStripDropDownBackground => D ? UiColors.Surface : base.ToolStripDropDownBackground;
        public override Color ImageMarginGradientBegin => D ? UiColors.Surface : base.ImageMarginGradientBegin;
        public override Color ImageMarginGradientMiddle => D ? UiColors.Surface : base.ImageMarginGradientMiddle;
        public override Color ImageMarginGradientEnd => D ? UiColors.Surface : base.ImageMarginGradientEnd;
        public override Color MenuBorder => D ? UiColors.Border : base.MenuBorder;
        /// <summary>
        /// Matches MenuItemSelected, so the hover outline blends into the hover fill instead of
        /// drawing a visible frame.
        /// </summary>
        public override Color MenuItemBorder => D ? UiColors.Raised : base.MenuItemBorder;
        public override Color MenuItemSelected => D ? UiColors.Raised : base.MenuItemSelected;
        public override Color MenuItemSelectedGradientBegin => D ? UiColors.Raised : base.MenuItemSelectedGradientBegin;
        public override Color MenuItemSelectedGradientEnd => D ? UiColors.Raised : base.MenuItemSelectedGradientEnd;
        public override Color MenuItemPressedGradientBegin => D ? UiColors.Pressed : base.MenuItemPressedGradientBegin;
        public override Color MenuItemPressedGradientMiddle => D ? UiColors.Pressed : base.MenuItemPressedGradientMiddle;
        public override Color MenuItemPressedGradientEnd => D ? UiColors.Pressed : base.MenuItemPressedGradientEnd;
        public override Color MenuStripGradientBegin => D ? UiColors.Background : base.MenuStripGradientBegin;
        public override Color MenuStripGradientEnd => D ? UiColors.Background : base.MenuStripGradientEnd;
        public override Color ToolStripGradientBegin => D ? UiColors.Background : base.ToolStripGradientBegin;
        public override Color ToolStripGradientMiddle => D ? UiColors.Background : base.ToolStripGradientMiddle;
        public override Color ToolStripGradientEnd => D ? UiColors.Background : base.ToolStripGradientEnd;
        public override Color ToolStripBorder => D ? UiColors.Border : base.ToolStripBorder;
        public override Color SeparatorDark => D ? UiColors.Border : base.SeparatorDark;
        public override Color SeparatorLight => D ? UiColors.Border : base.SeparatorLight;
        public override Color CheckBackground => D ? UiColors.Raised : base.CheckBackground;
        /// <summary>
        /// Pressed rather than Raised keeps a checked item under the pointer distinct from the
        /// plain CheckBackground.
        /// </summary>
        public override Color CheckSelectedBackground => D ? UiColors.Pressed : base.CheckSelectedBackground;
        public override Color CheckPressedBackground => D ? UiColors.Pressed : base.CheckPressedBackground;
        public override Color ButtonSelectedHighlight => D ? UiColors.Raised : base.ButtonSelectedHighlight;
        public override Color ButtonSelectedGradientBegin => D ? UiColors.Raised : base.ButtonSelectedGradientBegin;
        public override Color ButtonSelectedGradientMiddle => D ? UiColors.Raised : base.ButtonSelectedGradientMiddle;
        public override Color ButtonSelectedGradientEnd => D ? UiColors.Raised : base.ButtonSelectedGradientEnd;
        public override Color ButtonSelectedBorder => D ? UiColors.Border : base.ButtonSelectedBorder;
        public override Color ButtonPressedGradientBegin => D ? UiColors.Pressed : base.ButtonPressedGradientBegin;
        public override Color ButtonPressedGradientMiddle => D ? UiColors.Pressed : base.ButtonPressedGradientMiddle;
        public override Color ButtonPressedGradientEnd => D ? UiColors.Pressed : base.ButtonPressedGradientEnd;
    }
}
