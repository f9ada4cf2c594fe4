/*
 * Declares the licensing client contract and helpers that read an account's feature strings. Each
 * API call returns an ApiResult wrapper, except logout, the unknown-install report and the
 * package-file download. FeatureKeys holds the feature key strings. ForServer turns the
 * "key@serverId" and "key@!serverId" entries into one plain key list for a single server.
 * AllowsServer checks the "server:" entries to decide whether the account may see a server.
 */
namespace CyvoBex.Licensing;

/// <summary>Hợp đồng của client giấy phép.</summary>
public interface ILicenseApi
{
    Task<ApiResult<SessionResponse>> ActivateAsync(ActivateRequest request, CancellationToken ct = default);
    Task<ApiResult<SessionResponse>> RefreshAsync(RefreshRequest request, CancellationToken ct = default);
    Task LogoutAsync(LogoutRequest request, CancellationToken ct = default);
    Task<ApiResult<PackageInfo>> GetPackageAsync(string serverId, string token, CancellationToken ct = default);
    Task<byte[]?> GetPackageFileAsync(string serverId, string version, string file, string token, CancellationToken ct = default);
    Task<ApiResult<SessionResponse>> SelectServerAsync(SelectServerRequest request, CancellationToken ct = default);
    Task<ApiResult<HubServersResponse>> GetServersAsync(string token, string hwid, CancellationToken ct = default);
    Task<ApiResult<BotVersionInfo[]>> GetBotVersionsAsync(CancellationToken ct = default);

    /// <summary>Link tới trang web của tài khoản.</summary>
    Task<ApiResult<WebLinkResponse>> GetWebLinkAsync(string token, string hwid, string? next, CancellationToken ct = default);
    /// <summary>Best-effort: báo máy chủ một bản cài không rõ.</summary>
    Task ReportUnknownInstallAsync(UnknownInstallReport report, string token, string hwid, CancellationToken ct = default);
}

/// <summary>Klucze feature banera ogólne (bot na poziomie aplikacji).</summary>
public static class FeatureKeys
{
    /// <summary>
    /// Keys are matched with ordinal comparison in ForServer and AllowsServer, so case and spelling
    /// must match the account's feature strings exactly.
    /// </summary>
    public const string Farm = "farm";
    public const string Loot = "loot";
    public const string Pk = "pk";
    public const string Pilot = "pilot";
    public const string Shop = "shop";
    public const string Plant = "plant";
    public const string Craft = "craft";
    public const string NgaMy = "ngamy";
    public const string Team = "team";
    public const string Captcha = "captcha";
    public const string Potion = "potion";
    public const string Mine = "mine";
    public const string Dungeon = "dungeon";
    public const string ReAdjust = "readjust";
    public const string PetSkill = "petskill";
    public const string Stiletto = "stiletto";
    public const string Quest = "quest";
    public const string Schedule = "schedule";
    public const string Proxy = "proxy";
    public const string Upgrade = "upgrade";
    public const string Trade = "trade";
    public const string Gather = "gather";
    public const string FakeMac = "fakemac";
    public const string MultiClient = "multiclient";
    public const string AntiRobot = "antirobot";
    public const string Assistant = "assistant";
    public const string Remote = "remote";
    public const string RemotePeer = "remotepeer";
    public const string Inbox = "inbox";
    public const string Promo = "promo";
    public const string SystemFaker = "systemfaker";

    /// <summary>Przedrostek feature'y per-serwer: "server:&lt;serverId&gt;" — konto widzi ten serwer w hubie.</summary>
    public const string ServerPrefix = "server:";

    /// <summary>Flagi postaci per serwer: feature "&lt;klucz&gt;@&lt;serverId&gt;" zastępuje ten klucz dla tego serwera; bez sufiksu = domyślne wszędzie; "&lt;klucz&gt;@!&lt;serverId&gt;" = wyjątek (ten off tam, reszta domyślna). Klucze bez sufiksu (np. schedule) działają wszędzie.</summary>
    public static string[] ForServer(IEnumerable<string> features, string serverId)
    {
        // Both passes below read the sequence, so it is enumerated only once here.
        var items = features as ICollection<string> ?? [.. features];
        // The first pass collects keys turned off for this server. For example, "loot@!s1" with
        // serverId "s1" adds "loot".
        var offHere = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in items)
        {
            var at = f.IndexOf('@');
            // The length check keeps f[at + 1] in range before it is read, and the text after "@!"
            // must equal serverId exactly.
            if (at >= 0 && f.Length > at + 1 && f[at + 1] == '!' && string.Equals(f[(at + 2)..], serverId, StringComparison.Ordinal))
                offHere.Add(f[..at]);
        }
        // For features ["farm","loot","loot@!s1","pk@s1","pk@s2"] and serverId "s1", the result is
        // ["farm","pk"]. Duplicates are not removed, so "farm" together with "farm@s1" yields
        // "farm" twice.
        var res = new List<string>();
        foreach (var f in items)
        {
            var at = f.IndexOf('@');
            if (at < 0) { if (!offHere.Contains(f)) res.Add(f); }
            else if (string.Equals(f[(at + 1)..], serverId, StringComparison.Ordinal)) res.Add(f[..at]);
        }
        return [.. res];
    }

    /// <summary>Czy konto widzi dany serwer — feature "server:&lt;id&gt;". Konta bez żadnych wpisów server: (legacy) widzą wszystko.</summary>
    public static bool AllowsServer(IEnumerable<string> features, string serverId)
    {
        // Records whether any "server:" entry was seen. With no such entries, every server is
        // allowed.
        bool any = false;
        foreach (var f in features)
        {
            if (f.StartsWith(ServerPrefix, StringComparison.Ordinal))
            {
                // Equal lengths plus EndsWith mean the text after the prefix is exactly serverId.
                // For example, "server:s1" and "s1" give 9 == 7 + 2. The method returns true on
                // the first match.
                if (f.Length == ServerPrefix.Length + serverId.Length && f.EndsWith(serverId, StringComparison.Ordinal)) return true;
                any = true;
            }
        }
        // Returns false only when "server:" entries exist and none names this server. For example,
        // ["server:s2"] with "s1" returns false.
        return !any;
    }

    /// <summary>Ogólne — działają bez wybranego serwera.</summary>
    public static readonly string[] All = [Farm, Loot, Pk, Pilot, Shop, Plant, Craft, NgaMy, Team, Captcha, Potion, Mine, Dungeon, ReAdjust, PetSkill, Stiletto, Quest, Schedule, Proxy, Upgrade, Trade, Gather, FakeMac, MultiClient, AntiRobot, Assistant, Remote, RemotePeer, Inbox, Promo, SystemFaker];
    /// <summary>Per-postać = per serwer.</summary>
    public static readonly string[] PerServer = [Captcha, AntiRobot, MultiClient, FakeMac, Proxy];
}
