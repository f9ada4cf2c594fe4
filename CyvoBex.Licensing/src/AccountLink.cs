namespace CyvoBex.Licensing;

/// <summary>Một tài khoản đã liên kết — Id là khoá DeleteAsync nhận.</summary>
public sealed record AccountLinkInfo(long Id, string Login, DateTime CreatedAt);

/// <summary>Mã liên kết vừa tạo; tài khoản kia gửi lại mã này qua JoinAsync.</summary>
public sealed record AccountLinkCodeInfo(string Code, DateTime ExpiresAt);

public sealed record AccountLinkJoin(string Code);
