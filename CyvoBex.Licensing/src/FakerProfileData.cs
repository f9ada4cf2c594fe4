/*
 * Immutable record pairing a profile's metadata with its JSON text.
 */
namespace CyvoBex.Licensing
{
    public sealed record FakerProfileData(FakerProfileInfo Info, string Json);
}
