/*
 * Immutable record bundling a profile name, Fields count, app version and JSON text.
 */
namespace CyvoBex.Licensing
{
    public sealed record FakerProfileUpload(string Name, int Fields, string AppVersion, string Json);
}
