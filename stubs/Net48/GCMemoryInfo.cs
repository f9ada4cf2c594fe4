// Thay cho GC.GetGCMemoryInfo / GCMemoryInfo của .NET Core 3+: net48 và Mono không có.
// Chỉ FragmentedBytes mà LicenseLog.Memory đọc; GC của net48/Mono không báo phân mảnh nên là 0.
namespace System;

internal readonly struct GCMemoryInfo
{
    public long FragmentedBytes => 0;
}

internal static class GCNet8
{
    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo() => default;
    }
}
