namespace CyvoBex.Licensing;

/// <summary>
/// Only Name is required; equality compares Targets by array reference, not contents.
/// </summary>
public sealed record RemoteCommandRequest(
    string Name,
    RemoteTarget[]? Targets = null,
    int? Map = null,
    int? X = null,
    int? Y = null,
    long? SnapshotId = null,
    string? Key = null,
    int? Value = null,
    string? From = null,
    string? FromKey = null);
