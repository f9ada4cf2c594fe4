using System.Diagnostics.Eventing.Reader;
using System.Text;
using System.Text.RegularExpressions;

namespace CyvoBex.Launcher.Shared;

/// <summary>
/// Bằng chứng crash của máy từ Event Viewer. Chỉ đọc, không cần cài đặt hay quyền
/// gì (log Application ai cũng đọc được).
/// </summary>
internal static class CrashEvidence
{
    /// <summary>
    /// Order matters: Exe takes the first listed name it finds, and LastBotCrash treats the first
    /// entry as the bot.
    /// </summary>
    public static readonly string[] Exes = ["CyvoBex1.0.exe", "CyvoBex.Launcher.exe", "Game.exe"];
    public const int ReportGapMin = 30;
    internal sealed class Item
    {
        public DateTime Time;
        public int Id;
        /// <summary>
        /// Recomputed on every read by searching Text and all properties; a record naming no listed
        /// exe gets "?".
        /// </summary>
        public string Exe =>
            Exes.FirstOrDefault(e => (Text + " " + string.Join(" ", Props)).IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0) ??
            "?";
        public string P(int i) => i < Props.Count && !string.IsNullOrEmpty(Props[i]) ? Props[i] : "?";
        public string Source = "";
        public string Text = "";
        public List<string> Props = [];
    }

    /// <summary>Thu sự kiện trong khoảng; fail im lặng (log không đọc được → rỗng).</summary>
    public static List<Item> Events(DateTime from, DateTime to)
    {
        var list = new List<Item>();
        // Đọc trong hàm riêng: nơi không có Event Log (Mono) lỗi nạp kiểu cũng rơi vào catch dưới
        try { Read(); }
        catch (Exception) { /* log không đọc được */ }
        // Sorted oldest first, so LastOrDefault in LastBotCrash yields the newest crash.
        return [.. list.OrderBy(i => i.Time)];

        void Read()
        {
            // Query XML (UTC o-format) — chọn đúng sự kiện thay vì quét cả log
            var xpath = "*[System[Provider[@Name='Application Error' or @Name='.NET Runtime' or @Name='Windows Error Reporting'] " +
                        $"and (EventID=1026 or EventID=1000 or EventID=1001) and TimeCreated[@SystemTime>='{from.ToUniversalTime():o}' " +
                        $"and @SystemTime<='{to.ToUniversalTime():o}']]]";
            using var reader = new EventLogReader(new EventLogQuery("Application", PathType.LogName, xpath));
            for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            using (rec)
            {
                // FormatDescription có thể null/ném nếu provider không cài trên máy → fallback properties
                string txt;
                try { txt = rec.FormatDescription() ?? ""; } catch (EventLogException) { txt = ""; }
                // Vòng lặp, không lambda: lambda có kiểu Event Log làm hỏng lớp lambda chung của cả file trên Mono
                var props = new List<string>();
                foreach (var p in rec.Properties) props.Add(p.Value?.ToString() ?? "");
                if (txt.Length == 0) txt = string.Join(" | ", props);
                var item = new Item { Time = rec.TimeCreated ?? from, Id = rec.Id, Source = rec.ProviderName ?? "", Text = txt.Trim(), Props = props };
                // Dropping "?" here means every returned item names one of Exes.
                if (item.Exe != "?") list.Add(item); // chỉ giữ sự kiện của 3 exe
            }
        }
    }

    /// <summary>Tóm tắt cho người đọc: ghép 1026 (C#) với 1000 (native) lân cận cùng exe.</summary>
    public static List<string> Summary(List<Item> items)
    {
        var outList = new List<string>();
        var used = new HashSet<Item>();
        foreach (var managed in items.Where(i => i.Id == 1026))
        {
            used.Add(managed);
            // A 1000 record pairs with at most one 1026: same exe, within 10 seconds either side,
            // earliest unused first.
            var faulting = items.FirstOrDefault(i => i.Id == 1000 && !used.Contains(i) &&
                                                     Math.Abs((i.Time - managed.Time).TotalSeconds) <= 10 && i.Exe == managed.Exe);
            if (faulting != null) used.Add(faulting);
            outList.Add($"{managed.Time:dd/MM HH:mm:ss} · {managed.Exe} · bản {faulting?.P(1) ?? "?"} · lỗi C# · " +
                        $"{Field(managed.P(0) + "\n" + managed.Text, @"Exception Info:\s*([^\r\n]+)")}");
        }
        // Unpaired 1000 records come after all 1026 lines, so the list is not in time order; 1001
        // records never appear here.
        foreach (var native in items.Where(i => i.Id == 1000 && !used.Contains(i)))
            outList.Add($"{native.Time:dd/MM HH:mm:ss} · {native.Exe} · bản {native.P(1)} · lỗi native · module {native.P(3)} · mã {native.P(6)} · offset {native.P(7)}");
        return outList;
    }

    static string Field(string t, string re) { var m = Regex.Match(t ?? "", re); return m.Success ? m.Groups[1].Value.Trim() : "?"; }

    /// <summary>Toàn văn đầy đủ — để dán cho dev/AI, không tóm tắt.</summary>
    public static string Full(List<Item> items)
    {
        var b = new StringBuilder();
        foreach (var i in items)
            b.Append("===== ").Append(i.Time.ToString("yyyy-MM-dd HH:mm:ss")).Append(" · ").Append(i.Source).Append(' ').Append(i.Id).AppendLine()
             .AppendLine(i.Text).AppendLine();
        return b.ToString();
    }

    /// <summary>Thời điểm crash cuối của bot (exe đầu danh sách) trong khoảng; null nếu không có.</summary>
    public static DateTime? LastBotCrash(DateTime since, DateTime now) =>
        Events(since, now).LastOrDefault(i => i.Id is 1026 or 1000 && i.Exe == Exes[0])?.Time;

    /// <summary>Thu crash MỚI cho report — chỉ cái CHƯA từng gửi. Trả null = không có gì mới để đính.</summary>
    public static DateTime? TakeCrash(string installDir, DateTime since, DateTime until)
    {
        var seen = Reported(installDir);
        // Starting one second past the stored mark keeps the already reported crash out of the
        // query.
        var crash = LastBotCrash(since > seen ? since : seen.AddSeconds(1), until);
        if (crash == null) return null;
        // Crash cách lần đã gửi chưa tới ReportGapMin phút thì không đính lại. Mốc chỉ dời khi gửi: mốc 10:00,
        // crash 10:20 bị bỏ qua, crash 10:45 vẫn được gửi.
        if (seen != DateTime.MinValue && crash.Value - seen < TimeSpan.FromMinutes(ReportGapMin)) return null;
        MarkReported(installDir, crash.Value);                       // đánh dấu NGAY, trước khi trả về
        return crash;
    }

    /// <summary>Mốc crash đã gửi (lưu dạng số ticks trong file text).</summary>
    public static DateTime Reported(string installDir)
    {
        try
        {
            var p = Path.Combine(installDir, "Logs", "crash_reported.txt");
            // Only ticks are stored, so DateTimeKind is not kept; a missing or unparsable file
            // yields MinValue, meaning nothing reported yet.
            if (File.Exists(p) && long.TryParse(File.ReadAllText(p).Trim(), out var t)) return new DateTime(t);
        }
        catch (Exception) { }
        return DateTime.MinValue;
    }

    public static void MarkReported(string installDir, DateTime upTo)
    {
        // A failed write is ignored and the previous mark stays.
        try { Directory.CreateDirectory(Path.Combine(installDir, "Logs")); File.WriteAllText(Path.Combine(installDir, "Logs", "crash_reported.txt"), upTo.Ticks.ToString()); }
        catch (Exception) { }
    }
}
