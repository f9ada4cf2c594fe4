/*
 * Shared font instances, all at one point size; Bold and Heading are separate objects with
 * identical family, size and style.
 */
using System.Drawing;

internal static class UiFonts
{
    public const float Size = 8.0f;

    public static readonly Font Body = new("Tahoma", Size);
    public static readonly Font Bold = new("Tahoma", Size, FontStyle.Bold);
    public static readonly Font Italic = new("Tahoma", Size, FontStyle.Italic);
    public static readonly Font Heading = new("Tahoma", Size, FontStyle.Bold);
    public static readonly Font Mono = new("Consolas", Size);
}
