using System;
using CyvoBex.Remote;

namespace CyvoBex.Licensing;

/// <summary>
/// SnapshotAt and Snapshot are nullable, so a peer may lack a snapshot.
/// </summary>
public sealed record RemotePeer(string Key, string Label, string ServerId, string Owner, bool Allow, int Proto, DateTime? SnapshotAt, RemoteSnapshot? Snapshot);
