using System;
using System.Linq;

namespace CyvoBex.Licensing;

/// <summary>Thân trả lời của api/license/servers.</summary>
public sealed record HubServersResponse(
    string Login,
    bool Licensed,
    string Reason,
    string Plan,
    int? DaysLeft,
    HubServer[] Servers,
    DateTime? EndsAt = null,
    int PendingGifts = 0,
    string Notice = null,
    string NoticeLink = null,
    string NoticeId = null);

/// <summary>Thông tin một bản bot đã phát hành.</summary>
public sealed record BotVersionInfo(string Version, DateTime PublishedAt, string Notes, long Size, string Sha256 = "", string Signature = "");

/// <summary>Kiểm tra ký tự / độ dài của server_id; bot và hub dùng chung quy tắc này.</summary>
public static class ServerIds
{
    /// <summary>
    /// Rejects null and empty; allows at most 64 ASCII letters, digits or dashes. "srv-01" passes,
    /// "srv_01", "ünite" and 65-character ids fail, and "---" passes.
    /// </summary>
    public static bool IsValid(string id)
        => !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}
