/*
 * Immutable records describe a configuration upload, the reply to it, and stored snapshots, either
 * as metadata alone or together with their data.
 */
namespace CyvoBex.Licensing;

public sealed record ConfigUpload(
    string AppVersion,
    int    Characters,
    int    Accounts,
    string Hash,
    string Data);

public sealed record ConfigUploadResult(long Id, bool Duplicate);

public sealed record ConfigSnapshotInfo(
    long     Id,
    string   ServerId,
    string?  DeviceLabel,
    bool     ThisDevice,
    DateTime CreatedAt,
    int      Size,
    string   AppVersion,
    int      Characters,
    int      Accounts);

/// <summary>
/// Nests the metadata record instead of repeating its fields.
/// </summary>
public sealed record ConfigSnapshotData(ConfigSnapshotInfo Info, string Data);
