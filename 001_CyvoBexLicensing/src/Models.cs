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
/// Record equality compares the LoginHosts array by reference, so servers with matching host lists
/// still differ unless they share one array.
/// </summary>
public sealed record HubServer(string Id, string Name, string Group, int SortOrder, bool Allowed,
    string LatestPackageVersion, string[]? LoginHosts = null, string? PackageOf = null);
