/// <summary>
/// Declares value-only enums for buttons, fix guides, hand-off results, notes, tiles, tones and
/// version actions, plus an interface for a bot host whose operations are addressed by server id.
/// </summary>
internal enum ButtonKind
{
    Primary,
    Secondary,
    Danger,
}

internal enum FixGuide
{
    None,
    FileLocked,
    Network,
    Disk,
    NeedAdmin,
    Tampered,
    BotRunning,
}

internal enum HandOffStatus
{
    Ok,
    Offline,
    NotAllowed,
    SignedOut,
    Error,
}

internal interface IBotHost
{
    bool IsRunning();
    IReadOnlyList<string> RunningServers();
    void Launch(string serverId);
    void BringToFront(string serverId);
    void RequestQuit(string serverId);
}

internal enum NoteKind
{
    Summary,
    Heading,
    Bullet,
    Text,
}

internal enum TileKind
{
    Ready,
    UpdateAvailable,
    Pinned,
    NotInPlan,
    Running,
    Busy,
    Dimmed,
}

internal enum Tone
{
    Sub,
    Accent,
    Success,
    Warning,
    Danger,
}

/// <summary>
/// Uses the same names as ButtonKind in a different order, so Danger and Secondary have swapped
/// numeric values; convert between the two by name, not by casting.
/// </summary>
internal enum UiButtonKind
{
    Primary,
    Danger,
    Secondary,
}

internal enum VersionAction
{
    Keep,
    Install,
    Unpin,
}
