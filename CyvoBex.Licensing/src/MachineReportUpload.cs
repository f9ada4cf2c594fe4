/*
 * Defines per-account hardware entries and an upload record that batches them under one app
 * version.
 */
namespace CyvoBex.Licensing
{
    public sealed record MachineConfigItem(
        string Account, string Machine, string Cpu, string Gpu,
        float VramMb, float RamMb, string Mac, string Hwid);

    public sealed record MachineReportUpload(string AppVersion, MachineConfigItem[] Items);
}
