using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Góp ý từ Launcher: FormFeedback → FeedbackClient → hub loopback, gói log FeedbackBundle, dấu crash.</summary>
public class FeedbackTests
{
    /// <summary>
    /// The private field is read by name, so renaming a form field breaks these tests only when
    /// they run.
    /// </summary>
    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    // Options như FormLauncher.OpenFeedback dựng
    private static FormFeedback.Options Options(string api, string installDir) => new()
    {
        Source = "launcher", ClientInfo = "{\"launcher\":\"1.0.0\"}", Token = "tok", ApiUrl = api, LogLabel = "Kèm launcher.log",
        LogsAt = (pid, name, at) => new List<FeedbackClient.Attachment>
        {
            new("log", "launcher.zip", FeedbackBundle.Build(null!, null!, DateTime.Now, "Gửi lúc …\n", out _, null, at, null, installDir, Path.Combine(installDir, "Logs"))),
        },
    };

    /// <summary>Mở hộp, gõ nội dung, tick kèm log, chọn lúc lỗi, bấm Gửi; xem form sau khi hub đã trả lời.</summary>
    private static void Send(TestHub hub, TempDir dir, int when, Action<FormFeedback> check) => Ui.Run(async () =>
    {
        using var form = new FormFeedback(Options(hub.Url, dir.Path));
        form.Show();
        F<TextBox>(form, "_text").Text = "Bấm cài bot thì báo lỗi giải nén";
        F<CheckBox>(form, "_log").Checked = true;
        F<ComboBox>(form, "_when").SelectedIndex = when;
        F<UiButton>(form, "_send").PerformClick();
        // The wait needs both conditions. The button leaves its sending text only after the hub
        // has answered, and the request list proves that the call reached the hub.
        await Ui.Until(() => !F<UiButton>(form, "_send").Text.StartsWith("Đang gửi") && hub.Requests.Count > 0);
        check(form);
    });

    /// <summary>Các phần multipart: tên field → (tên file, dữ liệu).</summary>
    private static Dictionary<string, (string? File, byte[] Data)> Parts(HubRequest r)
    {
        // Latin-1 maps every byte to exactly one char and back, so binary zip data survives the
        // string split and GetBytes unchanged.
        var latin = Encoding.GetEncoding(28591);
        // The boundary may be quoted in Content-Type; the leading "--" is what separates parts in
        // the body.
        var boundary = "--" + Regex.Match(r.Headers["Content-Type"]!, "boundary=\"?([^\";]+)").Groups[1].Value;
        var parts = new Dictionary<string, (string?, byte[])>();
        // Skip(1) drops the preamble before the first boundary. TakeWhile stops at the closing
        // "--" marker.
        foreach (var p in latin.GetString(r.Body).Split(new[] { boundary }, StringSplitOptions.None).Skip(1).TakeWhile(p => !p.StartsWith("--")))
        {
            int h = p.IndexOf("\r\n\r\n");
            var head = p.Substring(0, h);
            var file = Regex.Match(head, "filename=\"?([^\";\r]+)");
            // "[; ]name" keeps the match off "filename". The length drops the 4-character blank
            // line before the data and the 2-character CRLF before the next boundary, so a
            // 100-char part with its header ending at 40 gives 100 − 40 − 6 = 54 data bytes.
            parts[Regex.Match(head, "[; ]name=\"?([^\";\r]+)").Groups[1].Value] =
                (file.Success ? file.Groups[1].Value : null, latin.GetBytes(p.Substring(h + 4, p.Length - h - 6)));
        }
        return parts;
    }

    [Fact]
    public void FeedbackSendsLauncherZipWithDatedLinesAroundIncident()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["Logs"]);
        var now = DateTime.Now;
        string L(TimeSpan ago, string msg) => (now - ago).ToString("yyyy-MM-dd HH:mm:ss") + " [launcher] " + msg + "\n";
        // Chọn "2 giờ trước": cửa sổ 2 giờ lấy lúc lỗi làm giữa → từ 3 giờ trước tới 1 giờ trước
        var inside = L(TimeSpan.FromHours(2), "giải nén lỗi") + "   tại Installer.Install\n";
        File.WriteAllText(dir["Logs/launcher.log"], L(TimeSpan.FromHours(4), "cũ quá") + inside + L(TimeSpan.FromMinutes(30), "mới quá"));
        using var hub = new TestHub(r => HubReply.Json(new FeedbackCreated(42)));

        // Index 5 is the "2 giờ trước" choice the window above relies on.
        Send(hub, dir, 5, form =>
        {
            Assert.Equal(FeedbackStrings.Sent(42), F<Label>(form, "_status").Text);
            Assert.Equal("Đóng", F<UiButton>(form, "_send").Text);
        });

        var req = hub.Seen("api/license/feedback").Single();
        Assert.Equal("POST", req.Method);
        Assert.Equal("Bearer tok", req.Headers["Authorization"]);
        Assert.Equal(Hwid.Compute(), req.Headers["X-Hwid"]);
        var parts = Parts(req);
        Assert.Equal("launcher", Encoding.UTF8.GetString(parts["source"].Data));
        var data = JsonSerializer.Deserialize<FeedbackSubmit>(parts["data"].Data, SignedEnvelope.Json)!;
        // The category is "bug" although the form never sets one in this test.
        Assert.Equal(("bug", "Bấm cài bot thì báo lỗi giải nén", "{\"launcher\":\"1.0.0\"}"), (data.Category, data.Message, data.ClientInfo));
        Assert.Equal("launcher.zip", parts["log"].File);
        using var zip = new ZipArchive(new MemoryStream(parts["log"].Data));
        using var log = new StreamReader(zip.GetEntry("logs/launcher.log")!.Open());
        Assert.Equal(inside, log.ReadToEnd());
    }

    [Theory]
    [InlineData(401, null, "Phiên đăng nhập đã hết — đăng nhập lại rồi gửi.")]
    [InlineData(403, "Tài khoản bị chặn góp ý", "Tài khoản bị chặn góp ý")]
    public void RefusedFeedbackShowsReasonAndKeepsText(int status, string? message, string shown)
    {
        using var dir = new TempDir();
        // 401 arrives with no body, so the form must use its own re-login text. 403 carries a hub
        // message, which must be shown as is.
        using var hub = new TestHub(r => message == null ? HubReply.Empty(status) : HubReply.Error(status, "refused", message));

        // Index 0 picks no incident time.
        Send(hub, dir, 0, form =>
        {
            Assert.Equal(shown, F<Label>(form, "_status").Text);
            Assert.Equal("Gửi", F<UiButton>(form, "_send").Text);
            Assert.True(F<UiButton>(form, "_send").Enabled);
            Assert.Equal("Bấm cài bot thì báo lỗi giải nén", F<TextBox>(form, "_text").Text);
        });
    }

    [Theory]
    [InlineData(200)]
    [InlineData(413)]
    [InlineData(0)]   // không ai nghe
    public async Task TicketLogsArePostedAndStatusReturned(int status)
    {
        using var hub = new TestHub(r => HubReply.Empty(status));
        // SendLogsAsync returns the HTTP status rather than throwing: 413 comes back as 413, and
        // no listener gives 0.
        var sent = await new FeedbackClient(status == 0 ? TestHub.DeadUrl() : hub.Url).SendLogsAsync("tok", 5, [new("log", "bot.zip", [1, 2, 3])]);
        Assert.Equal(status, sent);
        if (status == 0) return;
        var req = hub.Seen("api/license/feedback/5/logs").Single();
        Assert.Equal(("POST", "Bearer tok"), (req.Method, req.Headers["Authorization"]));
        var log = Parts(req)["log"];
        Assert.Equal("bot.zip", log.File);
        Assert.Equal(new byte[] { 1, 2, 3 }, log.Data);
    }

    [Fact]
    public void BundleSettingsHideSecretValuesInIniAndJson()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["Settings"]);
        File.WriteAllText(dir["Settings/General.ini"], "[Acc]\r\nProxyPass=abc\r\nMap=3\r\n");
        File.WriteAllText(dir["Settings/char.json"], "{\n  \"name\": \"An\",\n  \"password\": \"p@ss\",\n  \"captchaApiKey\": \"k-1\", \"level\": 9\n}");

        // The Logs folder does not exist here; Build must still produce a zip from the settings
        // alone.
        var zip = new ZipArchive(new MemoryStream(FeedbackBundle.Build(dir["Logs"], dir["Settings"], DateTime.Now, "", out _)));
        string Text(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();

        // CRLF is written back as LF, and each file gains one trailing newline. Only the secret
        // values are replaced; keys and the other values stay.
        Assert.Equal("[Acc]\nProxyPass=<ẩn>\nMap=3\n\n", Text("settings/General.ini"));
        Assert.Equal("{\n  \"name\": \"An\",\n  \"password\": \"<ẩn>\",\n  \"captchaApiKey\": \"<ẩn>\", \"level\": 9\n}\n", Text("settings/char.json"));
    }

    [Theory]
    [InlineData(10d, 13d, 9d, 11d)]     // lỗi đã qua nửa cửa sổ → lấy lỗi làm giữa
    [InlineData(10d, 10.5, 8.5, 10.5)]  // chưa qua nửa → kết thúc ở hiện tại
    [InlineData(null, 13d, 11d, 13d)]   // không chọn lúc lỗi → 2 giờ gần nhất
    public void BundleWindowCentresOnPastIncident(double? incident, double now, double from, double to)
    {
        var day = new DateTime(2026, 1, 2);
        // Windows[0] is a 2-hour window. With the incident at 10 and now at 13 it gives 9–11. At
        // now 10.5 the end would pass now, so it gives 8.5–10.5. With no incident it gives 11–13.
        var span = FeedbackBundle.Span(day.AddHours(now), FeedbackBundle.Windows[0], incident is { } i ? day.AddHours(i) : null);
        Assert.Equal((day.AddHours(from), day.AddHours(to)), span);
    }

    [Fact]
    public void FeedbackLogRangeIsWrittenWithoutFractionOrOffset()
    {
        var s = new FeedbackSubmit("bug", "m", null, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), new DateTime(2026, 1, 2, 5, 4, 5, DateTimeKind.Utc));
        var json = JsonSerializer.Serialize(s, SignedEnvelope.Json);
        Assert.Contains("\"logFrom\":\"2026-01-02T03:04:05\",\"logTo\":\"2026-01-02T05:04:05\"", json);
        Assert.Equal(s, JsonSerializer.Deserialize<FeedbackSubmit>(json, SignedEnvelope.Json));
    }

    [Theory]
    [InlineData("2026-01-02T03:04:05")]        // không offset = UTC
    [InlineData("2026-01-02T10:04:05+07:00")]
    [InlineData("2026-01-02T03:04:05.000Z")]
    public void LogRequestDatesReadAsUtc(string from)
    {
        // A date without an offset is read as UTC. +07:00 is converted, so 10:04:05+07:00 becomes
        // 03:04:05 UTC.
        var r = JsonSerializer.Deserialize<FeedbackLogRequest>("{\"id\":1,\"from\":\"" + from + "\",\"to\":\"2026-01-02T04:00:00\"}", SignedEnvelope.Json)!;
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), r.From);
        Assert.Equal(DateTimeKind.Utc, r.From.Kind);
    }

    [Fact]
    public void CrashSummaryPairsManagedCrashWithNativeRecordOfSameExe()
    {
        var t = new DateTime(2026, 1, 2, 3, 4, 5);
        CrashEvidence.Item I(int id, int sec, params string[] props) => new() { Id = id, Time = t.AddSeconds(sec), Props = [.. props] };
        // The 1000 record for CyvoBex1.0.exe, 2 seconds after the 1026 record, must merge with it
        // into one line. That line takes the version from the 1000 record and the exception from
        // the 1026 record, at the 1026 time. Newest lines come first.
        var lines = CrashEvidence.Summary(
        [
            I(1000, 0, "Game.exe", "9.9", "", "d3d9.dll", "", "", "c0000005", "0x10"),
            I(1026, 3, "Application: CyvoBex1.0.exe\nException Info: System.NullReferenceException"),
            I(1000, 5, "CyvoBex1.0.exe", "1.2.3", "", "clr.dll"),
        ]);
        Assert.Equal(new[]
        {
            $"{t.AddSeconds(3):dd/MM HH:mm:ss} · CyvoBex1.0.exe · bản 1.2.3 · lỗi C# · System.NullReferenceException",
            $"{t:dd/MM HH:mm:ss} · Game.exe · bản 9.9 · lỗi native · module d3d9.dll · mã c0000005 · offset 0x10",
        }, lines);
    }

    [Fact]
    public void TakeCrashWithoutEventLogReportsNothingAndKeepsMark()
    {
        // Mono không có Windows Event Log: không thấy crash nào → không gửi, mốc đã gửi giữ nguyên
        using var dir = new TempDir();
        var now = DateTime.Now;
        // With no crash found, nothing is returned and no mark file is written.
        Assert.Null(CrashEvidence.TakeCrash(dir.Path, now.AddMinutes(-10), now));
        Assert.False(File.Exists(dir["Logs/crash_reported.txt"]));
        CrashEvidence.MarkReported(dir.Path, now.AddMinutes(-40));
        Assert.Null(CrashEvidence.TakeCrash(dir.Path, now.AddMinutes(-10), now));
        // An existing mark must survive a check that finds nothing.
        Assert.Equal(now.AddMinutes(-40), CrashEvidence.Reported(dir.Path));
    }
}
