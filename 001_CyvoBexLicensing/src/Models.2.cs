using System;

namespace CyvoBex.Licensing;

/// <summary>
/// ClientAllowance and BlockedBots are null when omitted, which differs from zero or an empty
/// array, so check before use.
/// </summary>
public sealed record LicenseClaims(
    Guid SessionId,
    Guid UserId,
    string ServerId,
    bool Licensed,
    string Plan,
    DateTime ServerTimeUtc,
    DateTime ExpiresUtc,
    DateTime? PlanEndsUtc,
    int MaxGameClients,
    string[] Features,
    int? ClientAllowance = null,
    string[]? BlockedBots = null);

public sealed record PromoClaimRequest(string Server, string Character);
public sealed record PromoClaimResponse(string Text, int Left);

public sealed record PackageManifest(
    string ServerId,
    string Version,
    DateTime PublishedUtc,
    PackageFile[] Files);

/// <summary>
/// Size is a long, so files larger than the int range still fit.
/// </summary>
public sealed record PackageFile(string Name, string Sha256, long Size);

public sealed record PackageInfo(
    string ServerId,
    string Version,
    string Manifest,
    string? DataKey = null);
