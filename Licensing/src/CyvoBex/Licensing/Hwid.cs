/*
 * Derives a machine fingerprint from the Windows MachineGuid, read through the 64-bit registry
 * view, and the system drive's volume serial. The two are joined, hashed with SHA-256 and returned
 * as uppercase hex. The result is cached in a static field after the first call, and the shown
 * license clients send it as the X-Hwid header. An input that cannot be read is logged and
 * replaced by an empty string or 0 instead of failing the call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CyvoBex.Licensing;

/// <summary>
/// Hardware fingerprint of this machine.
/// Inputs: Windows MachineGuid + system-drive serial number.
/// </summary>
internal static class Hwid
{
    /// <summary>View 64-bit để đọc MachineGuid.</summary>
    internal const RegistryView View = RegistryView.Registry64;

    /// <summary>
    /// There is no lock here; concurrent first calls each compute from the same inputs and store
    /// the same string.
    /// </summary>
    private static string? _cached;

    /// <summary>Đọc serial của ổ đĩa qua Win32.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumeInformation")]
    private static extern bool GetVolumeInformation(
        string? root, StringBuilder? name, int nameSize,
        out uint serial, out uint maxComp, out uint flags,
        StringBuilder? fs, int fsSize);

    public static string Compute()
    {
        if (_cached is not null) return _cached;

        var machineGuid = "";
        try
        {
            // The 64-bit view reads the real MachineGuid even from a 32-bit process, which would
            // otherwise be redirected to WOW6432Node.
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, View);
            using var crypto = lm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = crypto?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex)
        {
            LicenseLog.Write("license", "Không đọc được MachineGuid: " + ex.Message);
        }

        // ĐỔI THUẬT TOÁN = ĐỔI HWID.
        var diskSerial = 0u;
        try
        {
            // Only the serial is requested; the name and file-system buffers are null with size 0.
            // Path.GetPathRoot of a system directory such as C:\Windows\system32 gives C:\, the
            // drive whose serial is read.
            GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory),
                null, 0, out diskSerial, out _, out _, null, 0);
        }
        catch (Exception ex)
        {
            LicenseLog.Write("license", "Không đọc được serial ổ hệ thống: " + ex.Message);
        }

        // For example, a guid of " ABC-1 " with serial 0x1A2B gives raw "abc-1|00001A2B". Trimming
        // and lowercasing stop whitespace or case differences from changing the hash.
        var raw = machineGuid.Trim().ToLowerInvariant() + "|" + diskSerial.ToString("X8");
        // The 32-byte hash becomes 64 uppercase hex characters, stored in _cached and returned in
        // the same step.
        return _cached = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
