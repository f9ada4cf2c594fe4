using CyvoBex.Licensing;

/// <summary>
/// Version is null for Keep. For Unpin it holds the pinned string.
/// </summary>
internal sealed record VersionDecision(VersionAction Action, string? Version)
{
    public static readonly VersionDecision Keep = new(VersionAction.Keep, null);
}

/// <summary>Quyết định giữ, cài hay bỏ ghim bản bot theo danh sách bản máy chủ trả về.</summary>
internal static class BotVersionPolicy
{
    /// <remarks>Có bản ghim thì chỉ cài đúng bản đó; bản ghim không còn trong danh sách thì
    /// bỏ ghim. Không ghim thì cài bản mới nhất khi chưa cài hoặc đang cũ hơn.</remarks>
    public static VersionDecision Decide(Version? installed, IReadOnlyList<BotVersionInfo>? list, string? pinned)
    {
        // A missing or empty list keeps the current state and never unpins.
        if (list == null || list.Count == 0)
        {
            return VersionDecision.Keep;
        }

        if (!string.IsNullOrEmpty(pinned))
        {
            // bản ghim không còn trên máy chủ → bỏ ghim
            var p = Find(list, pinned);
            if (p == null)
            {
                return new VersionDecision(VersionAction.Unpin, pinned);
            }
            // A pinned version is installed even when it is older than the installed one.
            return Same(installed, p.Version) ? VersionDecision.Keep : new VersionDecision(VersionAction.Install, p.Version);
        }

        var target = Latest(list);
        if (target == null)
        {
            return VersionDecision.Keep;
        }
        // Cannot throw: Latest only returns entries whose version parses.
        var v = Version.Parse(target.Version);
        // chưa cài hoặc cũ hơn bản mới nhất thì cài
        return installed == null || Norm(installed) < Norm(v) ? new VersionDecision(VersionAction.Install, target.Version)
            : VersionDecision.Keep;
    }

    public static BotVersionInfo? Latest(IReadOnlyList<BotVersionInfo>? list)
    {
        BotVersionInfo? best = null;
        Version? bestV = null;
        foreach (var v in list ?? [])
        {
            // Strict comparison: of equal versions, the first in the list wins.
            if (Version.TryParse(v.Version, out var x) && (bestV == null || Norm(x) > Norm(bestV)))
            {
                best = v;
                bestV = x;
            }
        }
        return best;
    }

    /// <summary>Tìm theo so số: <c>PlainVersionFormat</c> của bot bỏ hết số 0 ở cuối, nên chuỗi không khớp được.</summary>
    public static BotVersionInfo? Find(IReadOnlyList<BotVersionInfo>? list, string version)
    {
        if (list == null || !Version.TryParse(version, out var want))
        {
            return null;
        }
        foreach (var v in list)
        {
            if (Version.TryParse(v.Version, out var x) && Norm(x) == Norm(want))
            {
                return v;
            }
        }
        return null;
    }

    public static bool Same(Version? installed, string version)
    {
        return installed != null && Version.TryParse(version, out var v) && Norm(installed) == Norm(v);
    }

    /// <remarks>Build/Revision thiếu thì là -1; quy về 0 để <c>1.8</c> và <c>1.8.0.0</c> so bằng nhau.</remarks>
    private static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
