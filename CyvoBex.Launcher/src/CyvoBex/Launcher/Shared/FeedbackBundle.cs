/*
 * Gathers recent logs, crash evidence, optional state text and filtered settings from several
 * folders into an in-memory zip for a problem report, keeping only lines whose timestamps fall
 * inside a time window. Build tries each entry of Windows from largest to smallest, rebuilding the
 * zip until it fits MaxZipBytes, then adds game dumps one at a time while the result still fits.
 * BuildTopic makes a separate bundle for one chosen topic, where a caller-supplied byte budget
 * decides which large files go in. Span fixes the window for every path, LogFiles finds dated log
 * files, Window and DatedWindow cut their text, and Redact hides secret values in settings.
 */
namespace CyvoBex.Launcher.Shared;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

internal static class FeedbackBundle
{
    /// <summary>
    /// File-name prefixes of daily logs read from logsDir by Zip; each one matches files like
    /// cat_yyyy_MM_dd.log through LogFiles.
    /// </summary>
    public static readonly string[] LogCats =
        ["auto", "farm", "login", "license", "crash", "pilot", "team", "session", "captcha", "inject", "follow", "info", "phuluc", "perf", "watchdog", "soi", "radius"];

    /// <summary>Giới hạn dung lượng zip 4MB.</summary>
    public const long MaxZipBytes = 4L * 1024 * 1024;

    // Thử cửa sổ lớn trước, thu nhỏ dần tới khi zip vừa giới hạn
    public static readonly TimeSpan[] Windows = { TimeSpan.FromHours(2), TimeSpan.FromHours(1), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Matched anywhere inside a key name and case-insensitively, so "userPassword" or "proxy_host"
    /// both count as secret.
    /// </summary>
    private static readonly Regex SecretKey = new(@"pass|pwd|token|secret|captcha\w*key|api_?key|webhook|proxy", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Cặp "key": giá trị trong file .json (chuỗi, số, true/false/null)
    private static readonly Regex JsonPair = new(@"(""([^""\\]*)""\s*:\s*)(""(?:[^""\\]|\\.)*""|[^,{}\[\]\s]+)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Holds only a time of day, so Window must be given the calendar day that the file belongs to.
    /// </summary>
    private static readonly Regex Stamp = new(@"^(\d{2}):(\d{2}):(\d{2})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only these categories are read from each per-server folder under allServerLogs, while the
    /// launcher's own logsDir uses the full LogCats list.
    /// </summary>
    private static readonly string[] CrashCats = { "crash", "watchdog" };

    // Log của launcher mở đầu dòng bằng yyyy-MM-dd HH:mm:ss
    private static readonly Regex DatedStamp = new(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", RegexOptions.CultureInvariant);

    // Dump game kèm tối đa 2 file, mỗi file không quá 6MB
    private const long DumpMaxBytes = 6L * 1024 * 1024;
    /// <summary>
    /// Files above DumpMaxBytes are filtered out before this count is applied; they are never
    /// truncated.
    /// </summary>
    private const int DumpMax = 2;
    /// <summary>
    /// Used both as the subfolder searched for dumps and as the folder name of dump entries inside
    /// the zip.
    /// </summary>
    internal const string GameDumpDir = "gamedump";

    /// <summary>
    /// If even the smallest window gives a zip over the limit, the loop ends with window set to
    /// that last entry and that oversized zip is kept. Example: the 2-hour zip is 5 MB and the
    /// 1-hour zip is 3 MB, so window becomes 1 hour.
    /// </summary>
    public static byte[] Build(string logsDir, string settingsDir, DateTime now, string header,
        out TimeSpan window, string? dllLogDir = null, DateTime? incident = null, string? state = null,
        string? launcherDir = null, string? allServerLogs = null)
    {
        byte[]? zip = null;
        window = Windows[0];
        foreach (var w in Windows)
        {
            window = w;
            zip = Zip(logsDir, settingsDir, now, w, header, dllLogDir, incident, state, launcherDir, allServerLogs);
            if (zip.Length <= MaxZipBytes) break;
        }
        // Recomputed from the chosen window so that dumps are picked from the same span as the
        // logs already zipped.
        var (from, to) = Span(now, window, incident);

        var keep = new List<FileInfo>();
        // Starts as the log-only zip, so it is returned unchanged when no dump fits.
        var result = zip!;
        foreach (var f in Dumps(logsDir, allServerLogs, from, to))
        {
            // Each try rebuilds from the log-only zip plus every dump kept so far plus this one. A
            // dump that makes it too large is skipped, but the next candidate is still tried.
            var next = WithDumps(zip!, keep.Append(f));
            if (next.Length <= MaxZipBytes) { keep.Add(f); result = next; }
        }
        return result;
    }

    /// <summary>Dump trong các thư mục gamedump/ thuộc cửa sổ, .dmp trước, mới nhất trước.</summary>
    private static List<FileInfo> Dumps(string? logsDir, string? allServerLogs, DateTime from, DateTime to)
    {
        // Searches the gamedump folder under logsDir and one under each server subfolder of
        // allServerLogs.
        var dirs = new List<string>();
        if (logsDir != null) dirs.Add(Path.Combine(logsDir, GameDumpDir));
        if (allServerLogs != null && Directory.Exists(allServerLogs))
            foreach (var sv in Directory.GetDirectories(allServerLogs))
                dirs.Add(Path.Combine(sv, GameDumpDir));
        // The end bound is widened by one minute. Ordering on a bool puts false first, so .dmp
        // files come before others, and newest first within each group.
        return dirs.Where(Directory.Exists).SelectMany(d => new DirectoryInfo(d).GetFiles())
            .Where(x => x.LastWriteTime >= from && x.LastWriteTime <= to.AddMinutes(1) && x.Length <= DumpMaxBytes)
            .OrderBy(x => !x.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)).ThenByDescending(x => x.LastWriteTime)
            .Take(DumpMax).ToList();
    }

    /// <summary>
    /// Copies the existing zip bytes into a new stream and opens it in Update mode, so entries are
    /// appended without touching the passed-in array.
    /// </summary>
    private static byte[] WithDumps(byte[] zip, IEnumerable<FileInfo> files)
    {
        using var ms = new MemoryStream();
        ms.Write(zip, 0, zip.Length);
        using (var z = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
            foreach (var f in files)
            {
                // Opened with shared read, write and delete so that a dump still held open by
                // another process can be read.
                using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = z.CreateEntry(GameDumpDir + "/" + f.Name, CompressionLevel.Optimal).Open();
                src.CopyTo(dst);
            }
        // Runs after the archive is disposed, which is when the zip's central directory is
        // written; reading the stream earlier would give an incomplete zip.
        return ms.ToArray();
    }

    // Có thời điểm lỗi thì cửa sổ lấy lỗi làm giữa (nếu đã qua), không thì kết thúc ở hiện tại
    internal static (DateTime from, DateTime to) Span(DateTime now, TimeSpan w, DateTime? incident)
    {
        // With an incident, the window is centred on it unless incident plus half the window is
        // not before now. Example: w = 2 h, incident 10:00, now 13:00 gives 09:00 to 11:00; at now
        // 10:30 it gives 08:30 to 10:30. Without an incident it is now minus w up to now.
        var to = incident is { } c && c + TimeSpan.FromTicks(w.Ticks / 2) < now ? c + TimeSpan.FromTicks(w.Ticks / 2) : now;
        return (to - w, to);
    }

    private static byte[] Zip(string? logsDir, string? settingsDir, DateTime now, TimeSpan w, string header,
        string? dllLogDir, DateTime? incident, string? state, string? launcherDir, string? allServerLogs)
    {
        var (from, to) = Span(now, w, incident);
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray at the end, for the same reason as in
        // WithDumps.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var evidence = CrashEvidence.Events(from, to);
            var causes = CrashEvidence.Summary(evidence);
            // README is the first entry: the header as passed, the incident time if any, the span,
            // and the CrashEvidence summary lines when there are any.
            Add(zip, "README.txt", header + (incident is { } c ? "Lỗi xảy ra khoảng " + c.ToString("dd/MM HH:mm") + Environment.NewLine : "")
                + Environment.NewLine
                + "Log từ " + from.ToString("dd/MM HH:mm") + " đến " + to.ToString("dd/MM HH:mm") + Environment.NewLine
                + (causes.Count > 0 ? Environment.NewLine + "Văng trong khoảng này (Windows Event Log):" + Environment.NewLine
                    + string.Join(Environment.NewLine, causes.Select(c => "  " + c)) + Environment.NewLine : ""));
            if (evidence.Count > 0) Add(zip, "logs/windows_events.txt", CrashEvidence.Full(evidence));
            var errorLog = launcherDir == null ? null : Path.Combine(launcherDir, "error.txt");
            // A file last written before the window start cannot hold lines inside it, so it is
            // skipped. error.txt lines carry a full date, so DatedWindow is used.
            if (errorLog != null && File.Exists(errorLog) && File.GetLastWriteTime(errorLog) >= from)
            {
                var text = DatedWindow(Read(errorLog), from, to);
                if (text.Length > 0) Add(zip, "logs/error.txt", text);
            }
            if (!string.IsNullOrEmpty(state)) Add(zip, "state.txt", state);
            // Log crash/watchdog của từng server
            if (allServerLogs != null && Directory.Exists(allServerLogs))
                foreach (var s in Directory.GetDirectories(allServerLogs))
                    foreach (var cat in CrashCats)
                        foreach (var (file, day) in LogFiles(s, cat, from, to))
                        {
                            // Entries go under logs/<server folder name>/ so that files with the
                            // same name from different servers do not collide.
                            var text = Window(Read(file), day, from, to);
                            if (text.Length > 0) Add(zip, "logs/" + Path.GetFileName(s) + "/" + Path.GetFileName(file), text);
                        }
            if (logsDir != null && Directory.Exists(logsDir))
            {
                foreach (var cat in LogCats)
                    foreach (var (file, day) in LogFiles(logsDir, cat, from, to))
                    {
                        var text = Window(Read(file), day, from, to);
                        if (text.Length > 0) Add(zip, "logs/" + Path.GetFileName(file), text);
                    }
            }
            var luaLog = dllLogDir == null ? null : Path.Combine(dllLogDir, "soltevo_lua.log");
            if (luaLog != null && File.Exists(luaLog) && File.GetLastWriteTime(luaLog) >= from)
            {
                // This file's name has no date, so its last-write date is used as the day for
                // every HH:mm:ss line in it.
                var text = Window(Read(luaLog), File.GetLastWriteTime(luaLog).Date, from, to);
                if (text.Length > 0) Add(zip, "logs/soltevo_lua.log", text);
            }
            if (dllLogDir != null && Directory.Exists(dllLogDir))
                foreach (var report in Directory.GetFiles(dllLogDir, "soltevo_tcphide_*.log"))
                {
                    // Per-report logs are handled the same way as the lua log: skipped if older
                    // than the window, and dated by their last write.
                    if (File.GetLastWriteTime(report) < from) continue;
                    var text = Window(Read(report), File.GetLastWriteTime(report).Date, from, to);
                    if (text.Length > 0) Add(zip, "logs/" + Path.GetFileName(report), text);
                }
            // Settings đã lọc, giá trị bí mật được ẩn
            if (settingsDir != null && Directory.Exists(settingsDir))
                foreach (var p in Directory.GetFiles(settingsDir).Where(p => SettingAllowed(Path.GetFileName(p))))
                    Add(zip, "settings/" + Path.GetFileName(p), Redact(Read(p)));
            if (launcherDir != null)
            {
                var launcherLog = Path.Combine(launcherDir, "Logs", "launcher.log");
                if (File.Exists(launcherLog) && File.GetLastWriteTime(launcherLog) >= from)
                {
                    // launcher.log lines start with a full date and time, so DatedWindow is used
                    // rather than Window.
                    var text = DatedWindow(Read(launcherLog), from, to);
                    if (text.Length > 0) Add(zip, "logs/launcher.log", text);
                }
                var conf = Path.Combine(launcherDir, "Settings", "launcher.json");
                if (File.Exists(conf)) Add(zip, "settings/launcher.json", Read(conf));
            }
        }
        return ms.ToArray();
    }

    /// <summary>Bundle theo loại lỗi được chọn.</summary>
    public static byte[] BuildTopic(string topic, string? logsDir, string? imagesDir, string? gameDir, string[] gateFiles,
        DateTime now, DateTime? incident, long budget)
    {
        // Always uses the largest window; size is controlled by budget instead of by shrinking the
        // window.
        var (from, to) = Span(now, Windows[0], incident);
        var report = new StringBuilder("Loại lỗi: " + topic + Environment.NewLine + "Từ " + from.ToString("dd/MM HH:mm") + " đến " + to.ToString("dd/MM HH:mm") + Environment.NewLine);
        var small = new List<(string name, string text)>();
        var bigs = new List<(string name, string path)>();
        // "vuotlog" and "fakemac" read macspoof logs, "proxy" reads proxy logs, and any other
        // topic reads none.
        var cat = topic == "vuotlog" || topic == "fakemac" ? "macspoof" : topic == "proxy" ? "proxy" : null;
        if (cat != null && Directory.Exists(logsDir))
            foreach (var (file, day) in LogFiles(logsDir, cat, from, to))
            {
                var text = Window(Read(file), day, from, to);
                if (text.Length > 0) small.Add(("logs/" + Path.GetFileName(file), text));
            }
        if (topic == "vuotlog")
        {
            report.Append("Thư mục game: ").Append(gameDir ?? "(chưa đặt)").Append(Environment.NewLine);
            // A null gateFiles is treated as empty. Missing files are only noted in README, and
            // each present file is queued whole, with its size and modified time in README.
            foreach (var name in gateFiles ?? [])
            {
                var p = gameDir == null ? null : Path.Combine(gameDir, name);
                if (p == null || !File.Exists(p)) { report.Append(name).Append(": không thấy").Append(Environment.NewLine); continue; }
                bigs.Add(("game/" + name, p));
                report.Append(name).Append(": ").Append(new FileInfo(p).Length).Append(" byte, sửa ").Append(File.GetLastWriteTime(p).ToString("dd/MM/yyyy HH:mm")).Append(Environment.NewLine);
            }
        }
        if (topic == "captcha")
        {
            // Ảnh captcha lỗi trong cửa sổ, mới nhất trước
            var antirobot = logsDir == null ? null : Path.Combine(logsDir, "antirobot");
            var shots = new List<(string prefix, FileInfo file)>();
            foreach (var (dir, prefix) in new[] { (imagesDir, "captcha_failed/"), (antirobot, "antirobot/") })
                if (dir != null && Directory.Exists(dir))
                    shots.AddRange(new DirectoryInfo(dir).GetFiles().Where(x => x.LastWriteTime >= from && x.LastWriteTime <= to)
                        .Select(x => (prefix + x.Name, x)));
            // The tuple field named prefix already holds the prefix plus the file name, so it is
            // the entry name.
            bigs.AddRange(shots.OrderByDescending(x => x.file.LastWriteTime).Select(x => (x.prefix, x.file.FullName)));
            report.Append("Ảnh captcha trong cửa sổ: ").Append(shots.Count).Append(Environment.NewLine);
        }
        // Estimated size: a fixed 64 KB plus a quarter of the character count of the text entries.
        // Example: 400,000 characters gives 65,536 + 100,000 = 165,536. Large files count at their
        // full size on disk.
        long used = 64 * 1024 + small.Sum(f => (long)f.text.Length) / 4;
        var kept = new List<(string name, string path)>();
        var dropped = 0;
        foreach (var f in bigs)
        {
            var n = new FileInfo(f.path).Length;
            // Greedy in list order: a file that does not fit is dropped, but a later, smaller one
            // can still fit. For captcha shots this favours the newest images.
            if (used + n <= budget) { kept.Add(f); used += n; }
            else dropped++;
        }
        if (dropped > 0) report.Append("Bỏ ").Append(dropped).Append(" file vì quá dung lượng gửi").Append(Environment.NewLine);
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // README is written after the budget pass so that it can report the dropped count.
            Add(zip, "README.txt", report.ToString());
            foreach (var (name, text) in small) Add(zip, name, text);
            foreach (var (name, path) in kept)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = entry.Open();
                src.CopyTo(dst);
            }
        }
        return ms.ToArray();
    }

    // Log theo ngày: <cat>_yyyy_MM_dd.log hoặc <cat>_yyyy_MM_dd_<số>.log, xếp theo lần ghi cuối
    internal static List<(string file, DateTime day)> LogFiles(string dir, string cat, DateTime from, DateTime to)
    {
        // The last-write time is kept only for sorting and is dropped from the returned list.
        var hits = new List<(string file, DateTime day, DateTime last)>();
        // The loop walks each calendar day in the span, and that day is passed on so Window can
        // turn HH:mm:ss into a full time.
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
        {
            var stamp = d.ToString("yyyy_MM_dd");
            foreach (var f in Directory.GetFiles(dir, cat + "_" + stamp + "*.log"))
            {
                // Strips "cat_" and the date, leaving "" for the plain file or "_<digits>" for
                // numbered parts; any other tail is skipped.
                var tag = Path.GetFileNameWithoutExtension(f).Substring(cat.Length + 1 + stamp.Length);
                if (tag.Length > 0 && !Regex.IsMatch(tag, @"^_\d+$")) continue;
                var last = File.GetLastWriteTime(f);
                if (last >= from) hits.Add((f, d, last));
            }
        }
        // Oldest-written first, so the parts of one log enter the zip in the order they were
        // written.
        return hits.OrderBy(x => x.last).Select(x => (x.file, x.day)).ToList();
    }

    // Lọc dòng có ngày giờ đầy đủ ở đầu dòng theo cửa sổ
    internal static string DatedWindow(string text, DateTime from, DateTime to)
    {
        var sb = new StringBuilder();
        // A line without a stamp inherits the decision made for the last stamped line, so
        // continuation lines such as stack traces stay with their head. Lines before the first
        // stamp are dropped.
        var keep = false;
        foreach (var line in text.Split('\n'))
        {
            var m = DatedStamp.Match(line);
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                keep = t >= from && t <= to;
            if (keep) sb.Append(line).Append('\n');
        }
        return sb.ToString();
    }

    // Log nào cũng mở đầu dòng bằng HH:mm:ss
    internal static string Window(string text, DateTime day, DateTime from, DateTime? to = null)
    {
        // Uses the same carry-over rule as DatedWindow; a null to means there is no upper bound.
        var sb = new StringBuilder();
        var keep = false;
        foreach (var line in text.Split('\n'))
        {
            var m = Stamp.Match(line);
            if (m.Success)
            {
                // Example: "12:30:05 ..." with day D becomes D at 12:30:05, which is then compared
                // with from and to.
                var t = day.Date.AddHours(int.Parse(m.Groups[1].Value)).AddMinutes(int.Parse(m.Groups[2].Value))
                    .AddSeconds(int.Parse(m.Groups[3].Value));
                keep = t >= from && (to == null || t <= to.Value);
            }
            if (keep) sb.Append(line).Append('\n');
        }
        return sb.ToString();
    }

    internal static bool SettingAllowed(string name)
    {
        var n = name.ToLowerInvariant();
        // Exclusions are checked before the extension allowlist. Example: "accounts.json" and
        // "ui.ini.bak" are rejected, while "ui.ini" is kept.
        if (n.StartsWith("accounts") || n.StartsWith("license") || n.Contains(".bak") || n.EndsWith(".tmp")) return false;
        return n.EndsWith(".ini") || n.EndsWith(".dat") || n.EndsWith(".json");
    }

    // Ẩn giá trị của mọi key mang giá trị bí mật
    internal static string Redact(string ini)
    {
        var sb = new StringBuilder();
        foreach (var line in ini.Split('\n'))
        {
            // Removing '\r' lets the value be replaced cleanly, and every output line ends with
            // '\n' only, so CRLF files come out with LF.
            var l = line.TrimEnd('\r');
            // Both rules run on every line. For the JSON rule, the key is the quoted text before
            // the colon, and the value is either a quoted string with escapes or a run up to a
            // comma, brace, bracket or whitespace; a secret value becomes the quoted placeholder
            // and other pairs are left as matched.
            var eq = l.IndexOf('=');
            // Only the part before the first '=' is tested, and any substring match hides the
            // value, so a key like "proxy_enabled" is hidden too. Lines with no '=' or a leading
            // '=' skip this rule.
            if (eq > 0 && SecretKey.IsMatch(l.Substring(0, eq))) l = l.Substring(0, eq + 1) + "<ẩn>";
            // JSON: mọi cặp "key": giá trị trên dòng, key bí mật thì giá trị thành "<ẩn>".
            l = JsonPair.Replace(l, m => SecretKey.IsMatch(m.Groups[2].Value) ? m.Groups[1].Value + "\"<ẩn>\"" : m.Value);
            sb.Append(l).Append('\n');
        }
        return sb.ToString();
    }

    // Log có thể đang được ghi, phải mở chia sẻ
    private static string Read(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // UTF-8 is the default, but a byte order mark switches decoding to the encoding it names.
        using var r = new StreamReader(s, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return r.ReadToEnd();
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // Disposing the writer flushes it and closes the entry stream; in Create mode a ZipArchive
        // can have only one entry open at a time, so this must finish before the next entry is
        // created.
        using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        w.Write(text);
    }
}
