using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Một gói package gắn một server — giữ được gói của mọi server đã mở.
/// </summary>
internal sealed class PackageSlot
{
    public string Version;
    public string Bot;
    public string Manifest;
    public string Key;
    /// <summary>
    /// Keys match case-insensitively using ordinal comparison.
    /// </summary>
    public Dictionary<string, string> Json = new(StringComparer.OrdinalIgnoreCase);

    // Bản niêm phong của gói (PackageSeal).
    public string Sealed;
}

/// <summary>Phiên đăng nhập đã lưu, kèm các gói package.</summary>
internal sealed class StoredLicense
{
    public Guid SessionId;
    public string RefreshSecret = "";
    public string Token = "";
    public string Email = "";
    public long TickAtIssue;
    public DateTime BootStamp;
    public bool Remember;
    public bool ClearOnExit;
    public string PackageVersion;
    public string PackageBot;
    public string Manifest;
    public Dictionary<string, string> PackageJson = new(StringComparer.OrdinalIgnoreCase);
    public string PackageKey;
    /// <summary>
    /// Keyed by server id, matched case-insensitively.
    /// </summary>
    public Dictionary<string, PackageSlot> Packages = new(StringComparer.OrdinalIgnoreCase);
    public string CacheKey;
    public string DropCode;

    /// <summary>Bản sao nông (các dict dùng chung tham chiếu).</summary>
    internal StoredLicense ShallowCopy() => (StoredLicense)MemberwiseClone();

    /// <summary>
    /// Xóa dữ liệu gói khỏi bộ nhớ; gói còn Json và có CacheKey thì niêm phong trước.
    /// CacheKey bị xóa sau cùng.
    /// </summary>
    public void DropPackages()
    {
        PackageVersion = null; Manifest = null;
        PackageJson.Clear(); PackageKey = null;
        foreach (var kv in Packages)
        {
            PackageSlot s = kv.Value;
            // Seal runs while CacheKey is still set, since CacheKey is cleared below; slots with
            // empty Json are not sealed.
            if (CacheKey != null && s.Json.Count > 0) PackageSeal.Seal(this, kv.Key, s);
            // A slot left unsealed also loses Version and Manifest, while a sealed slot keeps
            // them; Bot is kept either way.
            if (s.Sealed == null) { s.Version = null; s.Manifest = null; }
            s.Json.Clear(); s.Key = null;
        }
        // Cleared last so every slot above could be sealed with it.
        CacheKey = null;
    }
}
