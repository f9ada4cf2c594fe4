/*
 * Keeps the last server list the hub returned in launcher-servers.json, so a caller can still show
 * servers when the network fails. Save and Load both use the SignedEnvelope.Json options, so the
 * stored shape matches what is read back. Load returns null for a missing, unreadable or malformed
 * file, and Save logs failures rather than throwing.
 */
using System.Text.Json;
using CyvoBex.Licensing;

/// Written only after a fresh answer so it is never older than the account it names.
internal sealed class ServerListCache
{
    private readonly string _path;
    public ServerListCache(string settingsDir) => _path = Path.Combine(settingsDir, "launcher-servers.json");

    public HubServersResponse? Load()
    {
        try
        {
            // A file holding the JSON literal null also yields null here.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<HubServersResponse>(File.ReadAllBytes(_path), SignedEnvelope.Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save(HubServersResponse r)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(r, SignedEnvelope.Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LicenseLog.Write("launcher", $"Không lưu được danh sách server: {ex.Message}");
        }
    }
}
