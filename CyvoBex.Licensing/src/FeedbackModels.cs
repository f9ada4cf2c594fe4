/*
 * Immutable records carry a feedback submission, the reply once it is created, and a log request
 * for an existing feedback id. System.Text.Json reads and writes every date field through
 * BunnyDateTimeConverter.
 */
using System.Text.Json.Serialization;

using CyvoBex.Licensing.Json;

namespace CyvoBex.Licensing;

/// <summary>
/// ClientInfo, LogFrom and LogTo default to null, so a submission needs only Category and Message.
/// </summary>
public sealed record FeedbackSubmit(
    string                               Category,
    string                               Message,
    string?                              ClientInfo = null,
    [property: JsonConverter(typeof(BunnyDateTimeConverter))] DateTime? LogFrom = null,
    [property: JsonConverter(typeof(BunnyDateTimeConverter))] DateTime? LogTo   = null);

public sealed record FeedbackCreated(
    long                                 Id,
    [property: JsonConverter(typeof(BunnyDateTimeConverter))] DateTime? LogFrom = null,
    [property: JsonConverter(typeof(BunnyDateTimeConverter))] DateTime? LogTo   = null);

public sealed record FeedbackLogRequest(
    long                                              Id,
    [property: JsonConverter(typeof(BunnyDateTimeConverter))] DateTime From,
    [property: JsonConverter(typeof(BunnyDateTimeConverter))] DateTime To);
