/*
 * Drives LoginAsync of ITwitterHelper with TestHost's site settings. It covers password login, OTP
 * login, a session restored from a cookie file, and the failures when that session belongs to
 * another account or the password is wrong. Each helper is resolved from a new provider built from
 * a settings dictionary, so a test changes one key and resolves again.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Twitter.Helper.Tests;

public class LoginTests : IDisposable
{
    private readonly TestHost host = new();

    /// <summary>
    /// Builds a new provider on each call. The host disposes all of them, so one test can resolve
    /// several helpers with different settings.
    /// </summary>
    private ITwitterHelper Twitter(Dictionary<string, string?> settings) => this.host.Provider(settings).GetRequiredService<ITwitterHelper>();

    [Fact]
    public async Task LoginWithPassword_ThenScreenshot()
    {
        var twitter = this.Twitter(this.host.SiteSettings);

        await twitter.LoginAsync();
        await twitter.ScreenshotAsync("alice");

        var screenshot = Assert.Single(Directory.GetFiles(Path.Combine(this.host.DownloadFolder, "alice"), "*.png"));
        // The first four bytes must be the PNG signature, so a real image was written.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(screenshot)[..4]);
    }

    [Fact]
    public async Task LoginWithOtp()
    {
        var settings = this.host.SiteSettings;
        settings["Twitter:LoginUsername"] = "otp@example.com";
        settings["Twitter:LoginName"] = "otp_account";
        settings["Twitter:LoginOTP"] = "JBSWY3DPEHPK3PXP";

        await this.Twitter(settings).LoginAsync();
    }

    /// <summary>
    /// A run that signs in and reads a page leaves its session in CookieFile.
    /// </summary>
    private async Task<Dictionary<string, string?>> SavedSessionAsync()
    {
        var settings = this.host.SiteSettings;
        settings["Twitter:CookieFile"] = Path.Combine(this.host.Folder, "cookies.json");
        var twitter = this.Twitter(settings);
        await twitter.LoginAsync();
        // Reading a page after signing in is what writes the session to the cookie file. The wrong
        // password set afterwards means a later LoginAsync can only succeed by using that saved
        // session.
        await twitter.GetMediaAsync("alice");
        settings["Twitter:LoginPassword"] = "wrong";
        return settings;
    }

    [Fact]
    public async Task LoginWithSavedSession()
    {
        var settings = await this.SavedSessionAsync();

        await this.Twitter(settings).LoginAsync();
    }

    [Fact]
    public async Task LoginFailures_WrongPassword_SessionOfAnotherAccount()
    {
        var settings = await this.SavedSessionAsync();

        // The saved session is kept, but the configured account name no longer matches it. Cookie
        // login fails and leaves exactly one screenshot in the download folder.
        settings["Twitter:LoginName"] = "otp_account";
        var exception = await Assert.ThrowsAsync<Exception>(() => this.Twitter(settings).LoginAsync());
        Assert.Equal("執行 Cookie 登入失敗，使用者與設定 otp_account 不同", exception.Message);
        Assert.Single(Directory.GetFiles(this.host.DownloadFolder, "*.png"));

        // Without the cookie file the helper falls back to the password, which is now wrong, so no
        // profile is found.
        settings.Remove("Twitter:CookieFile");
        exception = await Assert.ThrowsAsync<Exception>(() => this.Twitter(settings).LoginAsync());
        Assert.Equal("執行登入失敗，找不到個人資料", exception.Message);
    }

    public void Dispose() => this.host.Dispose();
}
