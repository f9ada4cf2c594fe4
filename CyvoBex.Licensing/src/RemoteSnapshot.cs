namespace CyvoBex.Remote;

// Bản ghi dây của remote — Launcher không đọc trường nào, chỉ cần kiểu để khung RemoteFrame khớp.

/// <summary>Trạng thái bot gửi lên remote.</summary>
public sealed record RemoteSnapshot;

/// <summary>Trạng thái nhóm (team:*).</summary>
public sealed record TeamState;

/// <summary>Đích của một lệnh từ xa.</summary>
public sealed record RemoteTarget;
