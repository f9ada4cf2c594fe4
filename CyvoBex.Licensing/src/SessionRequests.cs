namespace CyvoBex.Licensing;

/// <summary>Yêu cầu kích hoạt giấy phép.</summary>
public sealed record ActivateRequest(string Login, string Password, string Hwid, string Label, string AppVersion, string ServerId, string? Code = null);

/// <summary>Yêu cầu làm mới phiên (heartbeat).</summary>
public sealed record RefreshRequest(
    Guid SessionId,
    string RefreshSecret,
    string Hwid,
    int ClientCount,
    string AppVersion,
    string PackageVersion,
    string? LatestFor = null,
    CharInfo[]? Chars = null,
    ProxyUse[]? Proxies = null,
    int? OwnClients = null);
