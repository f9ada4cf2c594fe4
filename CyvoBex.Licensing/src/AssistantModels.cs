/*
 * Immutable records carrying assistant chat requests and replies, usage quotas, conversation and
 * turn listings, answer ratings, error payloads, and web link requests and responses.
 */
using System;

namespace CyvoBex.Licensing;

/// <summary>
/// ConversationId is nullable, and Context defaults to null when omitted.
/// </summary>
public sealed record AssistantChatRequest(Guid? ConversationId, string Message, string? Context = null);
/// <summary>
/// AnswerId defaults to zero when not supplied.
/// </summary>
public sealed record AssistantChatResponse(Guid ConversationId, string Answer, int Limit, int Used, long AnswerId = 0);
public sealed record AssistantQuota(int Limit, int Used);
public sealed record AssistantConversationItem(Guid ConversationId, string Title, DateTime LastAt);
public sealed record AssistantTurnItem(string Role, string Text, long Id = 0, int Rating = 0);
public sealed record AssistantRateRequest(long AnswerId, int Rating);
public sealed record ErrorResponse(string Code, string Message);
public sealed record WebLinkRequest(string Next);
public sealed record WebLinkResponse(string Url);
