/*
 * Bundles the Launcher's shared services and settings into one object; non-nullable fields start
 * as null! and must be assigned before use.
 */
using System;
using CyvoBex.Licensing;

/// <summary>Các phụ thuộc dùng chung của Launcher.</summary>
internal sealed class LauncherDeps
{
    public ILicenseApi Api = null!;
    public HubSession Session = null!;
    public Updater Updater = null!;
    public IBotHost Bot = null!;
    public string InstallDir = null!;
    public string WebUrl = null!;
    public string ApiUrl = null!;
    /// <summary>
    /// A delegate rather than a stored value, so each caller reads the installed version at call
    /// time.
    /// </summary>
    public Func<Version?> InstalledVersion = null!;
    public SavedCredential? Cred;
    public string? JustUpdatedTo;
    public bool StartInTray;
    public bool AutoStart = true;
    public bool SelfUpdate = true;
}
