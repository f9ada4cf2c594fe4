/*
 * Immutable record of machine configuration metadata, identified by a numeric Id and a string
 * ServerId.
 */
using System;

namespace CyvoBex.Licensing
{
    public sealed record MachineConfigInfo(
        long Id,
        string ServerId,
        string DeviceLabel,
        bool ThisDevice,
        DateTime UpdatedAt,
        int Accounts,
        string AppVersion);
}
