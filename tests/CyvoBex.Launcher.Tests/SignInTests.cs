/// <summary>Đăng nhập qua HubSession + LicenseClient như Program nối.</summary>
public class SignInTests
{
    /// <summary>
    /// Same wiring as SessionTests, using the real delay and clock.
    /// </summary>
    private static HubSession Session(string url, TempDir dir, out SessionStore store)
    {
        store = new SessionStore(dir["Settings/license.dat"], "hw-1");
        return new HubSession(new LicenseClient(url), store, new ServerListCache(dir["Settings"]), "hw-1", () => "1.0.0", () => false);
    }

    [Fact]
    public async Task LoginStoresSessionInLicenseDat()
    {
        using var key = TestKeys.NewKey();
        var issued = TestKeys.Session(key);
        using var hub = new TestHub(r => r.Path == "api/license/activate" ? HubReply.Json(issued) : HubReply.Empty(404));
        using var dir = new TempDir();
        var s = Session(hub.Url, dir, out var store);

        // Padding around the login is trimmed before it is sent and stored.
        Assert.Null(await s.LoginAsync(" an@x.vn ", "pw", remember: true));

        var sent = hub.Seen("api/license/activate").Single().Json<ActivateRequest>()!;
        Assert.Equal("an@x.vn", sent.Login);
        var saved = store.Load()!;
        Assert.Equal(issued.Token, saved.Token);
        Assert.Equal("an@x.vn", saved.Email);
        Assert.True(File.Exists(dir["Settings/license.dat"]));
    }
}
