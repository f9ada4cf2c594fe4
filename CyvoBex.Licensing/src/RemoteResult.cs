namespace CyvoBex.Licensing;

/// <summary>
/// A record, so two results are equal when Ok and Message match.
/// </summary>
public sealed record RemoteResult(bool Ok, string Message);
