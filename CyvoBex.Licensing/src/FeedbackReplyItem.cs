namespace CyvoBex.Licensing;

// Bir geri bildirim talebine verilmis sahibi cevabi.
public sealed record FeedbackReplyItem(
    long Id,
    string Message,
    string Reply,
    DateTime RepliedAt,
    DateTime CreatedAt,
    bool Unread,
    FeedbackThreadMessage[]? Thread = null,
    string? FixedIn = null);

// Talebin konusma izindeki tek mesaj.
public sealed record FeedbackThreadMessage(
    string Author,
    string Text,
    DateTime At);
