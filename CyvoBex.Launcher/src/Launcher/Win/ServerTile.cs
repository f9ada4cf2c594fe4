/*
 * Draws a square tile for one TileModel that can be activated by mouse or keyboard, plus a
 * pill-shaped progress bar that the tile and other views share. Bind swaps in the model, sets the
 * spin timer, tab stop, cursor, accessible name and tooltip, then repaints. OnPaint reads the
 * model together with the hover, pressed, focus and phase state to draw the border, logo, name and
 * status dot, and draws a bar through FlatBar.Draw whenever Percent is zero or more. Clicks and
 * Enter/Space raise TileClicked with the model's Id only while it is clickable, and hover and
 * focus changes raise HotChanged.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Launcher.Win;

internal sealed class ServerTile : Control
{
    public const int TileSize = 104;

    public event Action<string>? TileClicked;
    public event Action? HotChanged;

    private readonly Image? _logo = LauncherTheme.Logo(LauncherTheme.S(48));
    /// <summary>
    /// Drives the moving bar segment: each 40 ms tick advances _phase by 3 modulo 100 and repaints.
    /// </summary>
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 40 };
    private TileModel _m = new();
    private bool _hover, _pressed;
    private int _phase;
    private string? _tipText;

    public ServerTile()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = LauncherTheme.Bg;
        Font = UiFonts.Body;
        Margin = new Padding(0, 0, LauncherTheme.S(8), LauncherTheme.S(8));
        Size = new(LauncherTheme.S(TileSize), LauncherTheme.S(TileSize));
        _spin.Tick += (_, _) => { _phase = (_phase + 3) % 100; Invalidate(); };
        // The timer and the logo image belong to this tile and are released with it.
        Disposed += (_, _) => { _spin.Dispose(); _logo?.Dispose(); };
    }

    public string Id => _m.Id;
    public TileModel Model => _m;
    /// <summary>Whether the pointer is over the tile.</summary>
    public bool Hovered => _hover;

    /// <summary>The focus ring shows only when the tile has focus and keyboard cues are on.</summary>
    public bool FocusShown => Focused && ShowFocusCues;

    public void Bind(TileModel m, ToolTip? tip)
    {
        _m = m;
        // A Percent above 100 means progress without a known amount, so only then does the phase
        // need to keep moving.
        _spin.Enabled = m.Percent > 100;
        TabStop = m.Clickable;
        Cursor = m.Clickable ? Cursors.Hand : Cursors.Default;
        AccessibleName = LauncherStrings.TileLine(m.Name, m.Status);
        var tt = LauncherStrings.TileTip(m.Name, m.Status, m.DataVersion);
        // The tooltip is left alone when its text is unchanged, so rebinding an identical model
        // does not call SetToolTip again.
        if (tip is not null && tt != _tipText)
        {
            tip.SetToolTip(this, tt);
            _tipText = tt;
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clears to the parent's colour so the corners outside the rounded path blend into the
        // parent; the theme background is used when there is no parent.
        g.Clear(Parent?.BackColor ?? LauncherTheme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool live = _m.Clickable, focus = FocusShown && live,
            dim = _m.Kind is TileKind.Dimmed or TileKind.NotInPlan;

        // Pressed wins over hover, and a tile that is not clickable keeps the plain background
        // whatever the pointer does.
        var fill = live && _pressed ? LauncherTheme.Border
            : live && _hover ? LauncherTheme.Surface : LauncherTheme.Bg;
        // The path is inset by half the pen width so a 2-pixel focus stroke stays inside the
        // bounds: with Width 104 and w 2 it starts at x 1 and is 101 wide.
        float w = focus ? 2f : 1f;
        using (var path = LauncherTheme.Round(new(w / 2, w / 2, Width - w - 1, Height - w - 1), LauncherTheme.S(6)))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            using var pen = new Pen(focus || _m.Kind == TileKind.Busy || _m.Kind == TileKind.Running
                ? LauncherTheme.Accent : LauncherTheme.Border, w);
            g.DrawPath(pen, path);
        }

        // Logo slot: same top for every cell, so the grid aligns without words.
        int slotTop = LauncherTheme.S(12), slot = LauncherTheme.S(48);
        var logoRect = new Rectangle((Width - slot) / 2, slotTop, slot, slot);
        if (_logo is not null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            if (!dim) g.DrawImage(_logo, logoRect);
            else using (var ia = new ImageAttributes())
            {
                // Matrix33 scales alpha, so dimmed and not-in-plan tiles draw the logo at 45%
                // opacity.
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.45f });
                g.DrawImage(_logo, logoRect, 0, 0, _logo.Width, _logo.Height, GraphicsUnit.Pixel, ia);
            }
            // Puts the pixel offset back so the name, dot and bar are drawn with the default
            // offset.
            g.PixelOffsetMode = PixelOffsetMode.Default;
        }

        // Name slot: always two lines high, so every name's baseline is in the same place.
        int pad = LauncherTheme.S(8), lh = Font.Height;
        var nameRect = new Rectangle(pad, logoRect.Bottom + LauncherTheme.S(8), Width - 2 * pad, 2 * lh);
        TextRenderer.DrawText(g, _m.Name ?? "", Font, nameRect,
            dim ? LauncherTheme.TextSub : LauncherTheme.Text, NameFlags);

        int marker = LauncherTheme.S(8);
        // The status dot sits pad in from the top and right edges.
        var dot = new RectangleF(Width - pad - marker, pad, marker - 1, marker - 1);
        var mood = LauncherTheme.Of(_m.Tone);
        // Not-in-plan gets a hollow ring, inset by half its 1.5 pen width so its outer edge
        // matches the filled dot; every other kind gets a filled dot in the tone's colour.
        if (_m.Kind == TileKind.NotInPlan)
        {
            using var ring = new Pen(mood, 1.5f);
            g.DrawEllipse(ring, dot.X + .75f, dot.Y + .75f, dot.Width - 1.5f, dot.Height - 1.5f);
        }
        else
        {
            using var br = new SolidBrush(mood);
            g.FillEllipse(br, dot);
        }

        // A negative Percent means no bar; 0 to 100 fills in proportion, and anything above 100
        // draws the moving segment at _phase.
        if (_m.Percent >= 0)
        {
            int barH = LauncherTheme.S(3), ob = LauncherTheme.S(4);
            FlatBar.Draw(g, new RectangleF(pad, Height - ob - barH - 1, Width - 2 * pad - 1, barH), _m.Percent, _phase);
        }
    }

    // The name: measured, wrapped and trimmed by GDI.
    private const TextFormatFlags NameFlags = TextFormatFlags.NoPadding
        | TextFormatFlags.TextBoxControl | TextFormatFlags.HorizontalCenter
        | TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
        | TextFormatFlags.WordBreak;

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); HotChanged?.Invoke(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); HotChanged?.Invoke(); }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter and Space activate the focused tile and are reported as handled, so the key goes
        // no further up the processing chain.
        if (keyData is Keys.Enter or Keys.Space && Focused) { Fire(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); SetHover(true); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHover(false); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && _m.Clickable) { _pressed = true; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        // A click needs both press and release on the tile: _pressed is set only by a left press
        // on a clickable tile, it is cleared on leave, and the release must land inside the client
        // area.
        bool was = _pressed;
        _pressed = false;
        Invalidate();
        if (was && ClientRectangle.Contains(e.Location)) Fire();
    }

    /// <summary>
    /// Clickable is checked again because keyboard activation reaches here without passing the
    /// mouse-down guard.
    /// </summary>
    private void Fire() { if (_m.Clickable) TileClicked?.Invoke(_m.Id); }
    /// <summary>
    /// Leaving the tile cancels a press, so dragging out and back in before release fires nothing.
    /// </summary>
    private void SetHover(bool on) { if (_hover == on) return; _hover = on; if (!on) _pressed = false; Invalidate(); HotChanged?.Invoke(); }
}

/// <summary>
/// The bar as a control of its own: Value -1 hides it, and the owner advances Phase and invalidates
/// it.
/// </summary>
internal sealed class FlatBar : Control
{
    public int Value = -1;
    public int Phase;

    public FlatBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Value < 0 || Width <= 0) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Draw(e.Graphics, new RectangleF(0, 0, Width - 1, Height - 1), Value, Phase);
    }

    /// <summary>A pill track with a flat fill; a value above 100 draws a moving segment at the
    /// given phase instead of an exact fill.</summary>
    public static void Draw(Graphics g, RectangleF r, int value, int phase)
    {
        // The radius is half the height counted in whole pixel rows: a height of 3 covers 4 rows,
        // which gives r2 = 1.5.
        float r2 = (r.Height + 1) / 2 - .5f;
        using (var track = new SolidBrush(LauncherTheme.Surface))
        using (var tp = LauncherTheme.Round(r, r2)) g.FillPath(track, tp);

        float x, w;
        // The segment is 30% of the track and slides from just off the left edge (phase 0, x = X -
        // w) to just off the right edge (phase 100, x = X + Width); with X 0, Width 100 and phase
        // 50, w is 30 and x is 35.
        if (value > 100) { w = r.Width * .30f; x = r.X + (r.Width + w) * phase / 100f - w; }
        else { x = r.X; w = r.Width * value / 100f; }
        if (w < r.Height + 1) return;         // too narrow to round; only the track shows
        // The clip cuts the sliding segment off at the track's edges, and the previous clip is put
        // back afterwards.
        using var prev = g.Clip;
        g.SetClip(new RectangleF(r.X, r.Y, r.Width + 1, r.Height + 1));
        using (var fill = new SolidBrush(LauncherTheme.Accent))
        using (var fp = LauncherTheme.Round(new RectangleF(x, r.Y, w - 1, r.Height), r2)) g.FillPath(fill, fp);
        g.Clip = prev;
    }
}
