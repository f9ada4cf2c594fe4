namespace CyvoBex.Licensing;

// Bir cevaba gonderilen metin.
public sealed record FeedbackReplySubmit(string Text);
