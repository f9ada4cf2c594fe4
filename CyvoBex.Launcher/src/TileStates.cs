/// Maps what is known about a server to the state its tile shows, its tone and
/// whether it can be clicked.
internal sealed record TileInput(
    string ServerId,
    bool Allowed,
    bool Running,
    string? BusyServerId,
    VersionDecision? Decision,
    string? Pinned);

internal static class TileStates
{
    /// <summary>
    /// Checks run in priority order, and the first match wins. When any server is busy, every other
    /// tile dims, whatever its plan or running state. Next come running, not in plan, then pinned
    /// unless the decision is Unpin. Example: Pinned "1.2" with an Install decision maps to Pinned,
    /// not UpdateAvailable.
    /// </summary>
    public static TileKind Map(TileInput i)
    {
        if (i.BusyServerId != null)
            return i.BusyServerId == i.ServerId ? TileKind.Busy : TileKind.Dimmed;
        if (i.Running) return TileKind.Running;
        if (!i.Allowed) return TileKind.NotInPlan;
        if (!string.IsNullOrEmpty(i.Pinned) && i.Decision?.Action != VersionAction.Unpin)
            return TileKind.Pinned;
        if (i.Decision?.Action == VersionAction.Install) return TileKind.UpdateAvailable;
        return TileKind.Ready;
    }

    /// <summary>
    /// Dimmed, NotInPlan, Pinned and any other kind fall through to Tone.Sub.
    /// </summary>
    public static Tone ToneOf(TileKind k) => k switch
    {
        TileKind.Ready => Tone.Success,
        TileKind.UpdateAvailable => Tone.Warning,
        TileKind.Running or TileKind.Busy => Tone.Accent,
        _ => Tone.Sub,
    };

    /// <summary>
    /// While any tile is busy, no tile is clickable, and a Busy tile never is.
    /// </summary>
    public static bool Clickable(TileKind k, bool anyBusy) => !anyBusy && k != TileKind.Busy;
}
