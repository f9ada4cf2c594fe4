/*
 * Declares immutable positional records for character, proxy, session, server, license, promotion
 * and package data; optional trailing parameters default to null or zero so callers may omit them.
 */
using System;

namespace CyvoBex.Licensing;

public sealed record CharInfo(string Name, int Level, string Menpai,
    string? Map = null, int X = 0, int Y = 0,
    string? Leader = null, string? Machine = null, string? Hw = null,
    string? Account = null, string? Net = null);

public sealed record ProxyUse(string Group, string Type, string Target, int Clients,
    string? Desc = null, string? OutIp = null, int? Ms = null, string? Err = null);

public sealed record LogoutRequest(Guid SessionId, string RefreshSecret);
public sealed record SelectServerRequest(Guid SessionId, string RefreshSecret, string Hwid, string ServerId,
    int ClientCount, string AppVersion);
/// <summary>
/// LoginHosts and PackageOf default to null, so readers must handle servers that supply neither.
/// </summary>
public sealed record HubServer(string Id, string Name, string Group, int SortOrder, bool Allowed,
    string LatestPackageVersion, string[]? LoginHosts = null, string? PackageOf = null);

/// <summary>
/// Features is a required array, while BlockedBots is nullable and defaults to null, so an absent
/// list differs from an empty one.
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

/// <summary>
/// Record equality compares the Files array by reference, so two manifests built from separate
/// arrays with identical entries are unequal.
/// </summary>
public sealed record PackageManifest(
    string ServerId,
    string Version,
    DateTime PublishedUtc,
    PackageFile[] Files);

/// <summary>
/// Size is a long, so file lengths beyond the Int32 range fit.
/// </summary>
public sealed record PackageFile(string Name, string Sha256, long Size);

public sealed record PackageInfo(
    string ServerId,
    string Version,
    string Manifest,
    string? DataKey = null);
