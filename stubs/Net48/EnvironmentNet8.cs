// Thay cho Environment.TickCount64 / ProcessPath / ProcessId của .NET 5+: net48 không có.
// EnvironmentPolyfill.cs của Polyfill bị bỏ (csproj) vì ProcessPath của nó là MainModule —
// dưới Mono đó là file mono, không phải exe của launcher.
using System.Diagnostics;
using System.Reflection;

internal static class EnvironmentNet8
{
    extension(Environment)
    {
        /// <summary>Số ms từ lúc máy khởi động, 64 bit nên không quay vòng sau 24,9 ngày như TickCount.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));

        /// <summary>Đường dẫn exe của launcher (assembly vào); null khi không có (chạy trong host khác).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } p ? p : null;

        public static int ProcessId
        {
            get { using var p = Process.GetCurrentProcess(); return p.Id; }
        }
    }
}
