/*
 * Diagnostic logging helpers: Write forwards a category and message to whatever delegate the
 * program has placed in Sink, and Memory formats a one-line snapshot of process and GC memory for
 * such messages.
 */
using System.Diagnostics;
using CyvoBex.Licensing;

/// <summary>
/// Log chẩn đoán: ghi qua Sink do chương trình gắn vào.
/// </summary>
internal static class LicenseLog
{
    public static Action<string, string> Sink = (cat, msg) => { };

    /// <summary>Một dòng chụp bộ nhớ process.</summary>
    public static string Memory()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            GCMemoryInfo gc = GC.GetGCMemoryInfo();
            // ">> 20" converts bytes to whole MB, truncating, e.g. 157286400 bytes gives 150.
            return "RAM " + (Environment.Is64BitProcess ? "x64" : "x86")
                + ": riêng " + (p.PrivateMemorySize64 >> 20) + " MB"
                + ", ảo " + (p.VirtualMemorySize64 >> 20) + " MB"
                + ", working set " + (p.WorkingSet64 >> 20) + " MB"
                + ", heap .NET " + (GC.GetTotalMemory(false) >> 20) + " MB (phân mảnh " + (gc.FragmentedBytes >> 20) + " MB)"
                + ", luồng " + p.Threads.Count + ", handle " + p.HandleCount;
        }
        catch (Exception) { return "RAM: không đọc được"; }
    }

    public static void Write(string cat, string msg)
    {
        // Exceptions from the sink are dropped, so logging never fails the caller.
        try { Sink(cat, msg); } catch (Exception) { }
    }
}
