namespace CyvoBex.Licensing;

/// <summary>
/// Mọi khung trên WS mang đúng một kiểu này — đây là toàn bộ hợp đồng dây của
/// remote.
/// Khi thêm kiểu/trường mới, luôn để mặc định = <c>null</c> để trình phát cũ
/// bỏ qua trường lạ mà vẫn đọc được phần còn lại.
/// <para>
/// tất cả đều nullable. Lý do: phần lớn trường chỉ đem ý nghĩa khi đi kèm <c>Type</c> — để
/// <c>Text</c> của snapshot mặc định là <c>""</c> thì mọi khung cần đăng ký phải nói
/// <c>Text: null</c>, quên là coi snapshot. Đổi thành <c>null</c> mặc định thì nguồn sự thật
/// là trình đăng ký: <b>trường nào được đặt nghĩa là ý đó</b>, rỗng hay trống đều là có chủ đích.
/// Các điểm đọc dùng <c>?? default</c> — không dùng <c>?.</c> để giữ kiểu trả của phương thức.
/// </para>
/// </summary>
public sealed record RemoteFrame(
    string Type,
    Guid? Id = null,                              // request ↔ result
    RemoteCommandRequest? Command = null,
    RemoteResult? Result = null,
    RemoteSnapshot? Snapshot = null,
    int? WatchSec = null,
    bool? AllowWeb = null,                        // server → bot
    bool? AllowPeer = null,
    int? Proto = null,                            // hello: số lệnh trình phát này hiểu
    string? Peer = null,                          // hello trình phát: bot nào nó quản
    RemotePeer[]? Peers = null,                   // peers / teampeers

    bool? TeamSync = null,                        // bot → server hello: trình phát này thuộc nhóm → đòi team
    int? TeamProto = null,                        // team proto CỦA TRÌNH PHÁT (server-mode đọc ở đây)
    TeamState? Team = null,
    int? TeamPeers = null,
    string? Label = null,                         // team relay: user@tên_bot
    string? Owner = null);                        // hint cho UI (server tự điền)

/// <summary>Loại khung. <see cref="Snapshot"/> và <see cref="Result"/> là hai khung do BOT tự gửi.</summary>
public static class RemoteFrameTypes
{
    /// <summary>
    /// Sent by the bot on its own initiative, not in reply to a command. The string is the wire
    /// value, so renaming it breaks peers on older builds.
    /// </summary>
    public const string Snapshot = "snapshot";
    /// <summary>
    /// Also bot-sent. It is matched to its request through Id.
    /// </summary>
    public const string Result   = "result";
    public const string Command  = "cmd";
    public const string Watch    = "watch";
    /// <summary>
    /// Hello carries Proto, and from a player also Peer, TeamSync and TeamProto. Unset fields stay
    /// null so older readers skip them.
    /// </summary>
    public const string Hello    = "hello";
    public const string Peers    = "peers";
    /// <summary>
    /// Goes from server to player. The label in the frame is the target bot, not the sender.
    /// </summary>
    public const string PeerCommand = "peercmd";   // server → trình phát: mang nhãn thành đích
    public const string Team     = "team";
    /// <summary>
    /// Paired with the TeamPeers count field, not with the Peers array.
    /// </summary>
    public const string TeamPeers = "teampeers";
}

/// <summary>
/// Phiên bản wire của bộ lệnh từ xa. Tăng khi thêm lệnh MỚI trong một kiểu đã chốt:
/// bot phản ánh số lệnh mình hiểu lên server (<see cref="RemoteFrame.Proto"/>), server hiện
/// có lệnh nào nút cụ thể có thể vô nghĩa với build đó → trả <c>code=unsupported</c> thay vì
/// cho vào rồi fail xa (409 bot_limit lại là lỗi sai ngữ nghĩa). Bot proto <c>null</c> = trước
/// nhãn proto → theo baseline (max thấp nhất).
/// </summary>
public static class RemoteProto
{
    /// <summary>v1 = giữ máy + đổi chế độ + watch_setup (nét bút, kích thước, bộ chọn thanh toán).</summary>
    public const int Current = 1;
    /// <summary>2 = điều khiển nhóm (team:*).</summary>
    public const int Team = 2;
}
