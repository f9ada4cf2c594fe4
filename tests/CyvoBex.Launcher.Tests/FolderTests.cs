using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static Folder;

/// <summary>Thư mục cài: lần chạy đầu, TargetFor, Validate, chuyển (Move + CleanupMoved), quên; hộp thoại dưới Xvfb.
/// Đụng HKCU\Software\CyvoBex của máy — lưu trước, trả lại sau (SavedKey), chạy tuần tự trong một collection.</summary>
[Collection("HKCU CyvoBex")]
public class InstallLocationTests
{
    [Fact]
    public void FirstRunRemembersChosenFolderUntilForgotten()
    {
        // SavedKey starts the test with no remembered folder and restores the machine's values
        // after it.
        using var reg = new SavedKey();
        using var tmp = new TempDir();
        string dir = tmp["D/CyvoBex"];
        Assert.Null(InstallLocation.Remembered());

        // Null means success. The folder is created and the probe file written into it is removed
        // again.
        Assert.Null(InstallLocation.ChooseFresh(dir));
        Assert.Empty(Directory.GetFileSystemEntries(dir)); // tạo rồi, file thử ghi đã xoá
        Assert.Equal(dir, InstallLocation.Remembered());

        InstallLocation.Forget();
        Assert.Null(InstallLocation.Remembered()); // lần mở sau là lần chạy đầu
    }

    [Fact]
    public void ChooseFreshRefusesFolderItCannotWriteAndRemembersNothing()
    {
        using var reg = new SavedKey();
        using var tmp = new TempDir();
        Write(tmp["file.txt"]);

        // A path under an existing file cannot be created, so the check fails before anything is
        // remembered.
        Assert.StartsWith("không ghi được: ", InstallLocation.ChooseFresh(tmp["file.txt/CyvoBex"]));
        Assert.Null(InstallLocation.Remembered());
    }

    /// <summary>
    /// Spaces and trailing separators are trimmed and ".." is resolved. An existing last segment
    /// that matches CyvoBex, in any letter case, is not nested again.
    /// </summary>
    [Theory]
    [InlineData("/srv/games", "/srv/games/CyvoBex")]
    [InlineData("  /srv/games/  ", "/srv/games/CyvoBex")]
    [InlineData("/srv/games/CyvoBex/", "/srv/games/CyvoBex")]
    [InlineData("/srv/games/cyvobex", "/srv/games/cyvobex")]
    [InlineData("/srv/x/../games", "/srv/games/CyvoBex")]
    [InlineData("/", "/CyvoBex")]
    public void TargetForAddsSubFolderOnceAndIsIdempotent(string text, string expected)
    {
        Assert.Equal(expected, InstallLocation.TargetFor(text));
        Assert.Equal(expected, InstallLocation.TargetFor(expected));
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("games/CyvoBex")]
    [InlineData("CyvoBex")]
    public void TargetForThrowsOnEmptyOrRelativePath(string text) =>
        Assert.Throws<ArgumentException>(() => InstallLocation.TargetFor(text));

    [Theory]
    [InlineData("A/CyvoBex", "đang cài ở chính thư mục này")]
    [InlineData("A/CyvoBex/", "đang cài ở chính thư mục này")]
    [InlineData("A/CyvoBex/Bots/CyvoBex", "thư mục mới nằm trong thư mục đang cài")]
    [InlineData("A", "thư mục đang cài nằm trong thư mục mới")]
    [InlineData("A/file.txt/CyvoBex", "không ghi được: ")]
    [InlineData("A/CyvoBex2", null)] // cùng tiền tố nhưng không lồng nhau
    public void ValidateRefusesSameNestedOrUnwritableTarget(string to, string? reason)
    {
        using var tmp = new TempDir();
        string from = Install(tmp["A/CyvoBex"]);
        Write(tmp["A/file.txt"]);

        string? got = InstallLocation.Validate(from, tmp[to], out long need);

        // On success the needed space equals the size of the current install.
        if (reason is null) { Assert.Null(got); Assert.Equal(InstallLocation.Size(from), need); }
        else Assert.StartsWith(reason, got);
    }

    [Fact]
    public void ValidateRefusesTargetWithoutRoomForTheInstall()
    {
        using var tmp = new TempDir();
        string from = tmp["A/CyvoBex"];
        Directory.CreateDirectory(from);
        // File thưa: lớn hơn chỗ trống của ổ mà không chiếm chỗ thật
        using (var fs = File.Create(Path.Combine(from, "big.bin"))) fs.SetLength(InstallLocation.FreeSpace(tmp.Path) + (1L << 30));

        Assert.StartsWith("không đủ chỗ trống: cần ", InstallLocation.Validate(from, tmp["B/CyvoBex"], out _));
    }

    [Fact]
    public void MoveCopiesWithProgressRemembersNewFolderAndNextStartClearsOldOne()
    {
        using var reg = new SavedKey();
        using var tmp = new TempDir();
        string from = Install(tmp["A/CyvoBex"]);
        Assert.Null(InstallLocation.ChooseFresh(from));
        string to = InstallLocation.TargetFor(tmp["B"]);
        Assert.Null(InstallLocation.Validate(from, to, out _));
        var seen = new List<(int, int)>();

        // Progress reports (copied, total) once per file: with 5 files, (1,5) through (5,5).
        Assert.Equal(0, InstallLocation.Move(from, to, new Sync<(int, int)>(seen.Add), CancellationToken.None));

        Assert.Equal(Enumerable.Range(1, Files.Length).Select(i => (i, Files.Length)), seen);
        foreach (var f in Files) Assert.Equal(Path.GetFileName(f), File.ReadAllText(Path.Combine(to, f)));
        Assert.False(Directory.Exists(from));
        Assert.Equal(to, InstallLocation.Remembered());

        // Launcher cũ còn ghi log vào chỗ cũ tới lúc thoát — lần mở sau dọn, hết sạch thì thôi nhớ chỗ cũ
        Write(Path.Combine(from, "Logs/launcher.log"));
        // The first cleanup removes the leftover log and forgets the old folder. A log written
        // after that stays, because nothing points at the folder any more.
        Assert.Equal(0, InstallLocation.CleanupMoved());
        Assert.False(Directory.Exists(from));
        Write(Path.Combine(from, "Logs/launcher.log"));
        Assert.Equal(0, InstallLocation.CleanupMoved());
        Assert.True(File.Exists(Path.Combine(from, "Logs/launcher.log")));
    }

    [Fact]
    public void CancelledMoveRemovesCopyAndKeepsOldFolder()
    {
        using var reg = new SavedKey();
        using var tmp = new TempDir();
        string from = Install(tmp["A/CyvoBex"]);
        Assert.Null(InstallLocation.ChooseFresh(from));
        string to = InstallLocation.TargetFor(tmp["B"]);
        Assert.Null(InstallLocation.Validate(from, to, out _));
        using var cts = new CancellationTokenSource();

        // Hủy sau file đầu tiên
        Assert.Throws<OperationCanceledException>(() => InstallLocation.Move(from, to, new Sync<(int, int)>(_ => cts.Cancel()), cts.Token));

        Assert.False(Directory.Exists(to));
        foreach (var f in Files) Assert.True(File.Exists(Path.Combine(from, f)), f);
        Assert.Equal(from, InstallLocation.Remembered());
        Assert.Equal(0, InstallLocation.CleanupMoved()); // không có chỗ cũ nào để dọn
        Assert.True(Directory.Exists(from));
    }

    [Theory]
    [InlineData(false, new string[0])]
    [InlineData(true, new[] { "Data/accounts.json", "Settings/General.ini", "Settings/sub/license.dat" })]
    public void UninstallRemovesAllButUserDataWhenKept(bool keep, string[] left)
    {
        using var tmp = new TempDir();
        string dir = Install(tmp["CyvoBex"]), temp = tmp["Temp"];
        // The "Settings/sub" file checks that kept user data is found below the top level of its
        // folder.
        foreach (var f in new[] { "Settings/license.lock", "Settings/sub/license.dat", "Data/accounts.json", "Data/license.dat.tmp" })
            Write(Path.Combine(dir, f));
        // In Temp only entries starting with "soltevo_", files and folders alike, belong to the
        // install.
        foreach (var f in new[] { "soltevo_1.tmp", "soltevo_route_1/r.bin", "other.tmp" }) Write(Path.Combine(temp, f));

        Assert.Equal(0, Uninstaller.Remove(dir, temp, keep));

        var rest = Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : [];
        // Paths are compared with "/" and in ordinal order, so the result does not depend on the
        // platform or on listing order.
        Assert.Equal(left, rest.Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal(keep, Directory.Exists(dir));
        // With keep, folders left empty after removal must be deleted too.
        if (keep) Assert.All(Directory.GetDirectories(dir, "*", SearchOption.AllDirectories), d => Assert.NotEmpty(Directory.GetFileSystemEntries(d)));
        Assert.Equal([Path.Combine(temp, "other.tmp")], Directory.GetFileSystemEntries(temp));
    }

    /// <summary>Báo tiến độ ngay trên luồng đang chép (Progress&lt;T&gt; thì đẩy sang luồng khác).</summary>
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

[Collection("HKCU CyvoBex")]
public class InstallDirDialogTests
{
    [Fact]
    public void FirstRunInstallsIntoTypedFolder()
    {
        using var reg = new SavedKey();
        using var tmp = new TempDir();
        DialogResult result = default;
        string? chosen = null;

        Ui.Run(() =>
        {
            using var d = new InstallDirDialog(InstallLocation.Default, () => null, null, firstRun: true);
            // The field is set after Shown because the dialog fills its controls when it opens.
            d.Shown += (_, _) => { Get<TextBox>(d, "_target").Text = tmp["games"]; Get<Button>(d, "_move").PerformClick(); };
            result = d.ShowDialog();
            chosen = d.ChosenDir;
        });

        string dir = Path.Combine(tmp["games"], "CyvoBex");
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(dir, chosen);
        Assert.True(Directory.Exists(dir));
        Assert.Equal(dir, InstallLocation.Remembered()); // lần mở sau vào thẳng đăng nhập
    }

    [Fact]
    public void MoveBlockedShowsReasonAndCopiesNothing()
    {
        using var tmp = new TempDir();
        string from = Install(tmp["A/CyvoBex"]);
        string? status = null;

        Ui.Run(() =>
        {
            // A non-null text from the blocker stops the move before any copy starts. That text is
            // read straight after the click, so it must be set synchronously.
            using var d = new InstallDirDialog(from, () => "Đóng bot trước khi chuyển", null);
            d.Shown += (_, _) =>
            {
                Get<TextBox>(d, "_target").Text = tmp["B"];
                Get<Button>(d, "_move").PerformClick();
                status = Get<Label>(d, "_status").Text;
                d.Close();
            };
            d.ShowDialog();
        });

        Assert.Equal("Đóng bot trước khi chuyển", status);
        Assert.False(Directory.Exists(tmp["B"]));
        foreach (var f in Files) Assert.True(File.Exists(Path.Combine(from, f)), f);
    }

    [Fact]
    public void CancelWhileTargetIsCheckedKeepsDialogOpenAndMovesNothing()
    {
        using var reg = new SavedKey();
        using var tmp = new TempDir();
        string from = Install(tmp["A/CyvoBex"]);
        bool open = false;
        string? moved = "?";
        // Validate ghi thử ".write-test" ở chỗ mới: một FIFO ở đó giữ lần kiểm tra đến khi test đọc nó
        Directory.CreateDirectory(tmp["B/CyvoBex"]);
        string probe = tmp["B/CyvoBex/.write-test"];
        // 0x180 is mode 0600. Opening a FIFO for writing waits until a reader opens it, which
        // holds Validate at its write probe.
        Assert.Equal(0, mkfifo(probe, 0x180));

        Ui.Run(() =>
        {
            using var d = new InstallDirDialog(from, () => null, null);
            d.Shown += async (_, _) =>
            {
                Get<TextBox>(d, "_target").Text = tmp["B"];
                Get<Button>(d, "_move").PerformClick();   // Validate chạy nền, chờ ở FIFO
                Get<Button>(d, "_cancel").PerformClick(); // bấm Hủy trước khi kiểm tra xong
                // Reading one byte opens the FIFO from the other end and releases the waiting
                // write probe.
                await Task.Run(() => { using var f = new FileStream(probe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); f.ReadByte(); });
                // The dialog must finish the check it started and then stay open, with Pick
                // enabled again, instead of moving.
                await Ui.Until(() => Get<Button>(d, "_pick").Enabled || d.MovedTo != null);
                open = d.Visible;
                d.Close();
            };
            d.ShowDialog();
            moved = d.MovedTo;
        });

        Assert.True(open);
        Assert.Null(moved);
        Assert.Empty(Directory.GetFiles(tmp["B"], "*", SearchOption.AllDirectories)); // Validate chỉ tạo thư mục rỗng
        foreach (var f in Files) Assert.True(File.Exists(Path.Combine(from, f)), f);
    }

    private static T Get<T>(Form f, string name) =>
        (T)typeof(InstallDirDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;

    /// <summary>
    /// libc mkfifo exists only on Unix-like systems; it returns 0 on success.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);
}

file static class Folder
{
    // Một bản cài nhỏ: cài đặt, log và bot giả
    public static readonly string[] Files = ["Settings/license.dat", "Settings/General.ini", "Logs/launcher.log", "CyvoBex1.0.exe", "bin/core.dll"];

    public static string Install(string dir)
    {
        // Each file holds its own name, which is what the move test compares after copying.
        foreach (var f in Files) Write(Path.Combine(dir, f));
        return dir;
    }

    public static void Write(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, Path.GetFileName(file));
    }
}

/// <summary>Lưu các giá trị HKCU\Software\CyvoBex của máy rồi xoá (test bắt đầu như lần chạy đầu); Dispose trả lại.</summary>
file sealed class SavedKey : IDisposable
{
    private const string Key = @"Software\CyvoBex";
    private readonly Dictionary<string, object>? _values;

    public SavedKey()
    {
        // Only the key's values are saved, not its subkeys. A missing key leaves the saved values
        // null.
        using (var k = Registry.CurrentUser.OpenSubKey(Key))
            _values = k?.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);
        // With false, deleting a missing key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    public void Dispose()
    {
        // The state the test left is cleared first. If the key did not exist before, none is
        // recreated.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        if (_values is null) return;
        using var k = Registry.CurrentUser.CreateSubKey(Key);
        foreach (var v in _values) k.SetValue(v.Key, v.Value);
    }
}
