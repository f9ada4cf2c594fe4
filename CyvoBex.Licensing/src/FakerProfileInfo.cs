/*
 * Immutable record of profile metadata keyed by a Guid and compared by value.
 */
using System;

namespace CyvoBex.Licensing
{
    public sealed record FakerProfileInfo(
        Guid ProfileId,
        string Name,
        int Fields,
        int Size,
        string DeviceLabel,
        bool ThisDevice,
        DateTime UpdatedAt,
        string AppVersion);
}
