namespace CyvoBex.Licensing;

/// <summary>Cấu hình máy đã giải mã: thông tin chung + danh sách mục.</summary>
public sealed record MachineConfigData(MachineConfigInfo Info, MachineConfigItem[] Items);
