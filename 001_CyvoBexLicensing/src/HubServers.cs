using System;
using System.Linq;

namespace CyvoBex.Licensing;

/// <summary>hub/v1/servers yan©▒t g×╕vdesi; bkz. [contract - PROTOCOL.md §1.5 / BUG.md C9].</summary>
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

/// <summary>Bot bilme(yebilir)i s×╝r×╝m bilgisi; bkz. [contract - BUG.md §3.5 / C10].</summary>
public sealed record BotVersionInfo(string Version, DateTime PublishedAt, string Notes, long Size, string Sha256 = "", string Signature = "");

/// <summary>[contract - BUG.md C7] server_id karakter/u\zunluk denetimi; bot ile hub ayn¬Φ kural zincirini paylaμ┼ƒμ▒r.</summary>
public static class ServerIds
{
    /// <summary>
    /// Rejects null and empty; allows at most 64 ASCII letters, digits or dashes. "srv-01" passes,
    /// "srv_01", "ünite" and 65-character ids fail, and "---" passes.
    /// </summary>
    public static bool IsValid(string id)
        => !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}
