/*
 * Mutable tile data holder; Percent defaults to -1 and Clickable to true.
 */
using System.Windows.Forms;

namespace CyvoBex.Launcher;

internal sealed class TileModel
{
    public string? Id, Name, Status;
    public string? DataVersion;
    public TileKind Kind;
    public Tone Tone;
    public bool Clickable = true;
    public int Percent = -1;
}
