/*
 * Loads and saves the launcher's one preference, the pinned bot version, as JSON in launcher.json
 * inside the given settings directory. Neither call throws for disk trouble: Load falls back to a
 * new empty config and Save logs the failure, so callers always get an object and can keep going.
 */
using System.Text.Json;

/// <summary>
/// Client preferences kept in launcher.json in the settings directory.
/// Missing or corrupt file loads as empty (version follows the plan).
/// </summary>
internal sealed class LauncherConfig
{
    public string? PinnedBotVersion { get; set; }

    public static LauncherConfig Load(string settingsDir)
    {
        var p = PathOf(settingsDir);
        try
        {
            // A file holding the JSON literal null deserializes to null, and the ?? turns that
            // into an empty config as well.
            return !File.Exists(p)
                ? new LauncherConfig()
                : JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllBytes(p)) ?? new LauncherConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new LauncherConfig();
        }
    }

    public void Save(string settingsDir)
    {
        try
        {
            Directory.CreateDirectory(settingsDir);
            File.WriteAllBytes(PathOf(settingsDir), JsonSerializer.SerializeToUtf8Bytes(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; the in-memory config keeps its value even
            // though nothing reached disk.
            LicenseLog.Write("launcher", $"Không lưu được launcher.json: {ex.Message}");
        }
    }

    private static string PathOf(string settingsDir) => Path.Combine(settingsDir, "launcher.json");
}
