/*
 * Defines the color roles the launcher UI draws with, as two fixed palettes. A static switch,
 * Current, chooses which palette is active. Each static color property reads Current at the moment
 * of access, so code that takes colors after a swap gets the new palette. Colors already assigned
 * to controls keep their old values until they are set again. IsDark compares by reference, so it
 * reports true only when Current is the Dark instance itself.
 */
using System.Drawing;

/// <summary>
/// A palette is a mutable class with public fields, so code holding a palette can reassign any
/// role. This includes the shared Light and Dark instances, even though the fields that reference
/// them are readonly.
/// </summary>
internal sealed class UiPalette
{
    public Color Background;
    public Color Surface;
    public Color Raised;
    public Color Subtle;
    public Color Hover;
    public Color Pressed;
    public Color Border;
    public Color BorderMid;
    public Color BorderStrong;
    public Color Text;
    public Color TextHeader;
    public Color TextSub;
    public Color TextDisabled;
    public Color Disabled;
    public Color DisabledBg;
    public Color OnDisabled;
    public Color Accent;
    public Color AccentHover;
    public Color AccentPressed;
    public Color AccentSoft;
    public Color Selection;
    public Color OnAccent;
    public Color Success;
    public Color SuccessText;
    public Color Warning;
    public Color WarningText;
    public Color Danger;
    public Color DangerHover;
    public Color DangerBorderSoft;
    public Color DangerTint;
    public Color DangerTintPressed;
    public Color BadgeText;
    public Color BadgeBorder;
    public Color RowDangerTint;
    public Color RowWarningTint;
    /// <summary>
    /// Both palettes define ten bands, with identical values in each, so readers should index
    /// within 0 to 9.
    /// </summary>
    public Color[] TeamBands;
}

internal static class UiColors
{
    /// <summary>
    /// Light is active at startup because Current is initialized to it. DisabledBg has the same
    /// value as Surface here.
    /// </summary>
    public static readonly UiPalette Light = new()
    {
        Background = ColorTranslator.FromHtml("#f8fafc"),       // slate-50
        Surface = ColorTranslator.FromHtml("#f1f4f8"),
        Raised = Color.White,
        Subtle = ColorTranslator.FromHtml("#e2e8f0"),           // slate-200
        Hover = ColorTranslator.FromHtml("#cbd5e1"),            // slate-300
        Pressed = ColorTranslator.FromHtml("#94a3b8"),          // slate-400

        Border = ColorTranslator.FromHtml("#e2e8f0"),           // slate-200
        BorderMid = ColorTranslator.FromHtml("#cbd5e1"),        // slate-300
        BorderStrong = ColorTranslator.FromHtml("#94a3b8"),     // slate-400

        Text = ColorTranslator.FromHtml("#0f172a"),             // slate-900
        TextHeader = ColorTranslator.FromHtml("#1e293b"),       // slate-800
        TextSub = ColorTranslator.FromHtml("#475569"),          // slate-600
        TextDisabled = ColorTranslator.FromHtml("#94a3b8"),     // slate-400

        Disabled = ColorTranslator.FromHtml("#cbd5e1"),
        DisabledBg = ColorTranslator.FromHtml("#f1f4f8"),
        OnDisabled = ColorTranslator.FromHtml("#475569"),       // slate-600

        Accent = ColorTranslator.FromHtml("#00a39a"),
        AccentHover = ColorTranslator.FromHtml("#00867f"),
        AccentPressed = ColorTranslator.FromHtml("#00706a"),
        AccentSoft = ColorTranslator.FromHtml("#d5f3f1"),
        Selection = ColorTranslator.FromHtml("#e6f7f5"),
        OnAccent = Color.White,

        Success = ColorTranslator.FromHtml("#16a34a"),          // green-600
        SuccessText = ColorTranslator.FromHtml("#15803d"),      // green-700
        Warning = ColorTranslator.FromHtml("#d97706"),          // amber-600
        WarningText = ColorTranslator.FromHtml("#b45309"),      // amber-700
        Danger = ColorTranslator.FromHtml("#dc2626"),           // red-600
        DangerHover = ColorTranslator.FromHtml("#b91c1c"),      // red-700
        DangerBorderSoft = ColorTranslator.FromHtml("#f87171"), // red-400
        DangerTint = ColorTranslator.FromHtml("#fef2f2"),       // red-50
        DangerTintPressed = ColorTranslator.FromHtml("#fee2e2"),// red-100

        BadgeText = ColorTranslator.FromHtml("#0284c7"),        // sky-600
        BadgeBorder = ColorTranslator.FromHtml("#38bdf8"),      // sky-400

        RowDangerTint = ColorTranslator.FromHtml("#fff5f5"),
        RowWarningTint = ColorTranslator.FromHtml("#fffdf7"),

        TeamBands =
        [
            ColorTranslator.FromHtml("#262626"),
            ColorTranslator.FromHtml("#624300"),
            ColorTranslator.FromHtml("#194800"),
            ColorTranslator.FromHtml("#098900"),
            ColorTranslator.FromHtml("#700600"),
            ColorTranslator.FromHtml("#864400"),
            ColorTranslator.FromHtml("#a1bd00"),
            ColorTranslator.FromHtml("#00ae18"),
            ColorTranslator.FromHtml("#285cc4"),
            ColorTranslator.FromHtml("#4fa9e9")
        ],
    };

    /// <summary>
    /// In this palette Selection and DisabledBg both match Surface, and AccentSoft matches Accent.
    /// </summary>
    public static readonly UiPalette Dark = new()
    {
        Background = ColorTranslator.FromHtml("#1e293b"),
        Surface = ColorTranslator.FromHtml("#1b263b"),
        Raised = ColorTranslator.FromHtml("#273549"),
        Subtle = ColorTranslator.FromHtml("#334155"),           // slate-700
        Hover = ColorTranslator.FromHtml("#475569"),            // slate-600
        Pressed = ColorTranslator.FromHtml("#64748b"),          // slate-500

        Border = ColorTranslator.FromHtml("#334155"),           // slate-700
        BorderMid = ColorTranslator.FromHtml("#475569"),        // slate-600
        BorderStrong = ColorTranslator.FromHtml("#64748b"),     // slate-500

        Text = ColorTranslator.FromHtml("#f1f5f9"),             // slate-100
        TextHeader = ColorTranslator.FromHtml("#e2e8f0"),       // slate-200
        TextSub = ColorTranslator.FromHtml("#94a3b8"),          // slate-400
        TextDisabled = ColorTranslator.FromHtml("#475569"),     // slate-600

        Disabled = ColorTranslator.FromHtml("#475569"),
        DisabledBg = ColorTranslator.FromHtml("#1b263b"),
        OnDisabled = ColorTranslator.FromHtml("#cbd5e1"),       // slate-300

        Accent = ColorTranslator.FromHtml("#0f7cd7"),
        AccentHover = ColorTranslator.FromHtml("#2d92de"),
        AccentPressed = ColorTranslator.FromHtml("#0d6cbf"),
        AccentSoft = ColorTranslator.FromHtml("#0f7cd7"),
        Selection = ColorTranslator.FromHtml("#1b263b"),
        OnAccent = Color.White,

        Success = ColorTranslator.FromHtml("#16a34a"),
        SuccessText = ColorTranslator.FromHtml("#4ade80"),      // green-400
        Warning = ColorTranslator.FromHtml("#d97706"),
        WarningText = ColorTranslator.FromHtml("#fbbf24"),      // amber-400
        Danger = ColorTranslator.FromHtml("#dc2626"),
        DangerHover = ColorTranslator.FromHtml("#ef4444"),
        DangerBorderSoft = ColorTranslator.FromHtml("#7f1d1d"),
        DangerTint = ColorTranslator.FromHtml("#2d1416"),
        DangerTintPressed = ColorTranslator.FromHtml("#3b191d"),

        BadgeText = ColorTranslator.FromHtml("#38bdf8"),        // sky-400
        BadgeBorder = ColorTranslator.FromHtml("#0284c7"),

        RowDangerTint = ColorTranslator.FromHtml("#3B191D"),
        RowWarningTint = ColorTranslator.FromHtml("#2F2613"),

        TeamBands =
        [
            ColorTranslator.FromHtml("#262626"),
            ColorTranslator.FromHtml("#624300"),
            ColorTranslator.FromHtml("#194800"),
            ColorTranslator.FromHtml("#098900"),
            ColorTranslator.FromHtml("#700600"),
            ColorTranslator.FromHtml("#864400"),
            ColorTranslator.FromHtml("#a1bd00"),
            ColorTranslator.FromHtml("#00ae18"),
            ColorTranslator.FromHtml("#285cc4"),
            ColorTranslator.FromHtml("#4fa9e9")
        ],
    };

    /// <summary>
    /// Any UiPalette can be assigned here, not only Light or Dark. Assigning null makes every
    /// forwarding property below throw on access.
    /// </summary>
    public static UiPalette Current { get; set; } = Light;

    /// <summary>
    /// This is a reference comparison. A separate palette copied field by field from Dark still
    /// reports false.
    /// </summary>
    public static bool IsDark => ReferenceEquals(Current, Dark);

    /// <summary>
    /// Each property forwards to a field of Current on every call and caches nothing.
    /// </summary>
    public static Color Background => Current.Background;
    public static Color Surface => Current.Surface;
    public static Color Raised => Current.Raised;
    public static Color Subtle => Current.Subtle;
    public static Color Hover => Current.Hover;
    public static Color Pressed => Current.Pressed;

    public static Color Border => Current.Border;
    public static Color BorderMid => Current.BorderMid;
    public static Color BorderStrong => Current.BorderStrong;

    public static Color Text => Current.Text;
    public static Color TextHeader => Current.TextHeader;
    public static Color TextSub => Current.TextSub;
    public static Color TextDisabled => Current.TextDisabled;

    /// <summary>
    /// OnDisabled has no shortcut here, so it must be read as UiColors.Current.OnDisabled.
    /// </summary>
    public static Color Disabled => Current.Disabled;
    public static Color DisabledBg => Current.DisabledBg;

    public static Color Accent => Current.Accent;
    public static Color AccentHover => Current.AccentHover;
    public static Color AccentPressed => Current.AccentPressed;
    public static Color AccentSoft => Current.AccentSoft;
    public static Color Selection => Current.Selection;
    public static Color OnAccent => Current.OnAccent;

    public static Color Success => Current.Success;
    public static Color SuccessText => Current.SuccessText;
    public static Color Warning => Current.Warning;
    public static Color WarningText => Current.WarningText;
    public static Color Danger => Current.Danger;
    public static Color DangerHover => Current.DangerHover;
    public static Color DangerBorderSoft => Current.DangerBorderSoft;
    public static Color DangerTint => Current.DangerTint;
    public static Color DangerTintPressed => Current.DangerTintPressed;

    public static Color BadgeText => Current.BadgeText;
    public static Color BadgeBorder => Current.BadgeBorder;

    public static Color RowDangerTint => Current.RowDangerTint;
    public static Color RowWarningTint => Current.RowWarningTint;

    /// <summary>
    /// This returns the palette's own array rather than a copy. Writing to an element changes that
    /// palette for every later reader.
    /// </summary>
    public static Color[] TeamBands => Current.TeamBands;
}
