/*
 * Checks how AddTwitterHelper builds TwitterOption in each registration form: from a registered
 * IConfiguration, from a settings service reached over HTTP for an environment, and with no
 * configuration at all. ResolveAll confirms the three helpers resolve, then returns the bound
 * options, which each test compares against the values it planted. A missing required value shows
 * up as an exception when the options' Value is read. The last test covers the extension methods
 * for pair hashing, the list helpers and ToListAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NET.Extensions;
using NET.Extensions.Enum;
using Twitter.Helper.Extensions;
using Twitter.Helper.Options;

namespace Twitter.Helper.Tests;

public class RegistrationTests
{
    /// <summary>
    /// Resolving each helper checks that the registration is complete before the options are
    /// inspected.
    /// </summary>
    private static TwitterOption ResolveAll(IServiceProvider provider)
    {
        Assert.NotNull(provider.GetRequiredService<ITwitterHelper>());
        Assert.NotNull(provider.GetRequiredService<ITwitterNotifyHelper>());
        Assert.NotNull(provider.GetRequiredService<ITwitterRecordHelper>());
        return provider.GetRequiredService<IOptions<TwitterOption>>().Value;
    }

    [Fact]
    public async Task ConfigurationRegistration_ConfiguredValuesWin_SettingsFillTheRest_EnvironmentOverrides()
    {
        using var host = new TestHost();
        var settings = host.Settings;
        // The connection string moves to ConnectionStrings:TWITTER, so the option has to take it
        // from there.
        settings["ConnectionStrings:TWITTER"] = settings["Twitter:ConnectionString"];
        settings.Remove("Twitter:ConnectionString");
        // Both webhook sources are set, and the assertion below shows the value in the Twitter
        // section wins.
        settings["Twitter:SynologyChatWebhook"] = "http://127.0.0.1:1/configured";
        settings["Urls:TWITTER_CHAT"] = "http://127.0.0.1:1/settings";
        settings["Twitter:LoginUsername"] = "configured-user";
        settings["Twitter:LoginPassword"] = "configured-password";
        // The environment variable overrides the configured username, while the password keeps its
        // configured value. The variable is cleared in finally because it belongs to the whole
        // process and would leak into other tests.
        Environment.SetEnvironmentVariable("LOGIN_USERNAME", "environment-user");

        try
        {
            var provider = host.Provider(settings);
            var option = ResolveAll(provider);

            Assert.Equal("http://127.0.0.1:1/configured", option.SynologyChatWebhook);
            Assert.Equal(settings["ConnectionStrings:TWITTER"], option.ConnectionString);
            Assert.Equal("environment-user", option.LoginUsername);
            Assert.Equal("configured-password", option.LoginPassword);
            // A query against the database shows that the moved connection string really reaches
            // the SQLite file.
            Assert.False(await provider.GetRequiredService<ITwitterRecordHelper>().ExistsAsync("alice"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOGIN_USERNAME", null);
        }

        settings.Remove("ConnectionStrings:TWITTER");
        // Without either source for the connection string, reading Value throws an exception that
        // names TWITTER.
        var exception = Assert.Throws<Exception>(() => host.Provider(settings).GetRequiredService<IOptions<TwitterOption>>().Value);
        Assert.Equal("無法從網頁設定取得連線名稱為 TWITTER 的字串", exception.Message);

        settings.Remove("Twitter:SynologyChatWebhook");
        settings.Remove("Urls:TWITTER_CHAT");
        // Now both the webhook and the connection string are missing, and the exception names
        // TWITTER_CHAT, so the webhook is checked first.
        exception = Assert.Throws<Exception>(() => host.Provider(settings).GetRequiredService<IOptions<TwitterOption>>().Value);
        Assert.Equal("無法從網頁設定取得連結名稱為 TWITTER_CHAT 的字串", exception.Message);
    }

    [Fact]
    public async Task SettingsServiceRegistration_TakesBothValuesFromTheService()
    {
        using var host = new TestHost();
        var connectionString = host.Settings["Twitter:ConnectionString"]!;
        using var listener = TestHost.Listen(async context =>
        {
            // Answers like the settings service for the Staging environment: connections/name and
            // urls/name give a value, and any other path gets 404 with an empty body.
            var body = context.Request.Url!.AbsolutePath switch
            {
                "/Staging/connections/TWITTER" => connectionString,
                "/Staging/urls/TWITTER_CHAT" => "http://127.0.0.1:1/chat",
                _ => null
            };
            context.Response.StatusCode = body is null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body ?? string.Empty));
        }, out var url);

        // Only the service URL and the environment are given, so both the connection string and
        // the webhook must come from the listener.
        var provider = new ServiceCollection().AddTwitterHelper(url, EnvironmentName.Staging).BuildServiceProvider().CreateScope().ServiceProvider;
        var option = ResolveAll(provider);

        Assert.Equal(connectionString, option.ConnectionString);
        Assert.Equal("http://127.0.0.1:1/chat", option.SynologyChatWebhook);
        Assert.False(await provider.GetRequiredService<ITwitterRecordHelper>().ExistsAsync("alice"));

        // A connection name the service does not know gets a 404, and reading the options throws
        // an exception that names OTHER.
        var missing = new ServiceCollection().AddTwitterHelper(url, EnvironmentName.Staging, settingConnectionName: "OTHER").BuildServiceProvider();
        Assert.Equal("無法從網頁設定取得連線名稱為 OTHER 的字串", Assert.Throws<Exception>(() => missing.GetRequiredService<IOptions<TwitterOption>>().Value).Message);
    }

    [Fact]
    public async Task RootRegistration_DefaultsWithoutConfiguration_SectionWithIt()
    {
        // With nothing registered, the options keep their built-in defaults.
        var defaults = new ServiceCollection().AddTwitterHelper().BuildServiceProvider().GetRequiredService<IOptions<TwitterOption>>().Value;

        Assert.Equal("downloads", defaults.DownloadFolder);
        Assert.Equal(60, defaults.DownloadTimeout);
        Assert.Equal(30, defaults.LoginInterval);
        Assert.Equal("monitor_account", defaults.LoginName);
        Assert.Equal(10, defaults.CheckCount);

        using var host = new TestHost();
        // Once an IConfiguration is registered, the Twitter section replaces those defaults.
        // LoginName, absent from the settings, becomes null instead of its default.
        var provider = new ServiceCollection().AddSingleton(TestHost.Configuration(host.Settings)).AddTwitterHelper().BuildServiceProvider().CreateScope().ServiceProvider;
        var option = ResolveAll(provider);

        Assert.Equal(host.DownloadFolder, option.DownloadFolder);
        Assert.Null(option.LoginName);
        Assert.True(await provider.GetRequiredService<ITwitterRecordHelper>().InsertAsync(new Models.TwitterPostModel { User = "alice", Url = "https://pbs.twimg.com/media/a" }));
        Assert.True(await provider.GetRequiredService<ITwitterRecordHelper>().ExistsAsync("alice"));
    }

    [Fact]
    public async Task Extensions_PairHash_ListHelpers_ToListAsync()
    {
        // A pair hashes the same as its two parts joined by a colon.
        Assert.Equal("alice:bob".EncryptSHA(), ("alice", "bob").EncryptSHA());
        Assert.Equal("2bd806c97f0e00af1a1fc3328fa763a9269723c8db8fac4f93af71db186d6e90", "alice".EncryptSHA());
        // A blank or null part gives null instead of a hash.
        Assert.Null(((string?)"alice", (string?)" ").EncryptSHA());
        Assert.Null(((string?)null, (string?)"bob").EncryptSHA());

        var list = new List<int> { 1, 2, 3 };
        // GetAndClear returns the items and leaves the list empty.
        var taken = list.GetAndClear();
        Assert.Empty(list);
        Assert.Equal([1, 2, 3], taken);

        list.AddRange([1, 2]);
        // RemoveContains drops an item that is present and ignores one that is absent.
        list.RemoveContains(2);
        list.RemoveContains(5);
        Assert.Equal([1], list);

        Assert.Equal([4, 5], await Task.FromResult<IEnumerable<int>>([4, 5]).ToListAsync());
    }
}
