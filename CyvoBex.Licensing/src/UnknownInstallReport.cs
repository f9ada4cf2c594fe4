/*
 * Immutable record pairing one server id string with an array of host strings.
 */
namespace CyvoBex.Licensing;

public sealed record UnknownInstallReport(string ServerId, string[] Hosts);
